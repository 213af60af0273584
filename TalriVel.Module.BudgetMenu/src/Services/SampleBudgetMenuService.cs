/*
 * Records for budget menu selection statistics: each row pairs a name with a decimal quantity and
 * its source list, and the result groups rows with a menu count and the largest source count of
 * any row.
 */
namespace TalriVel.Module.BudgetMenu.Services;

/// <summary>
/// Whole quantities print without decimals, others with at most two, so 3 shows "3" and 1.234 shows
/// "1.23".
/// </summary>
public sealed record BudgetSelectionStatisticsRow(
    string Name,
    decimal Quantity,
    IReadOnlyList<string> Sources)
{
    /// <summary>
    /// 用于中间预览列表显示数量，优先保持食材数量“完整不四舍五入”。
    /// </summary>
    public string QuantityDisplay =>
        Quantity == decimal.Truncate(Quantity)
            ? Quantity.ToString("0")
            : Quantity.ToString("0.##");

    /// <summary>
    /// 来源合并为单行文本，避免中间预览列表体积过大。
    /// </summary>
    public string SourceDisplay => string.Join("；", Sources);
}

/// <summary>
/// The empty check returns 0 because Max throws on an empty sequence.
/// </summary>
public sealed record BudgetSelectionStatisticsResult(
    int MenuCount,
    IReadOnlyList<BudgetSelectionStatisticsRow> Rows)
{
    /// <summary>
    /// 当前结果集中最多被几个菜单使用，用于 UI 动态决定是否出现“来源1、来源2、来源3”分列。
    /// </summary>
    public int MaximumSourceCount => Rows.Count == 0
        ? 0
        : Rows.Max(row => row.Sources.Count);
}

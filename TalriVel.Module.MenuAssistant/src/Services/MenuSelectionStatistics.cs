using System.Collections.Generic;
using System.Linq;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>
/// 菜单勾选统计明细行。
/// </summary>
/// <param name="Name">菜名。</param>
/// <param name="Quantity">勾选总份数。</param>
/// <param name="Sources">被哪些菜单选择过。</param>
public sealed record MenuSelectionStatisticsRow(
    string Name,
    decimal Quantity,
    IReadOnlyList<string> Sources)
{
    /// <summary>
    /// 获取适合表格显示的份数文本。
    /// </summary>
    public string QuantityDisplay => Quantity == decimal.Truncate(Quantity)
        ? Quantity.ToString("0")
        : Quantity.ToString("0.##");

    /// <summary>
    /// 获取来源菜单文本。
    /// </summary>
    public string SourceDisplay => string.Join("；", Sources);
}

/// <summary>
/// 菜单勾选统计结果。
/// </summary>
/// <param name="MenuCount">本次统计的菜单数量。</param>
/// <param name="Rows">菜名明细。</param>
public sealed record MenuSelectionStatisticsResult(
    int MenuCount,
    IReadOnlyList<MenuSelectionStatisticsRow> Rows)
{
    /// <summary>
    /// 获取最大来源菜单数量。
    /// </summary>
    public int MaximumSourceCount => Rows.Count == 0
        ? 0
        : Rows.Max(row => row.Sources.Count);
}

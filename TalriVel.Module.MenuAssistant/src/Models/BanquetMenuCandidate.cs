/*
 * Describes one menu block found in a sheet: its title parts, the cell rectangle it covers, table,
 * guest and amount figures, its dishes, a selection flag and a status with problem text. Sheet
 * name, title, start row and start column are fixed at construction, while the end bounds and
 * parsed fields can still be set later. CellRange writes the rectangle in A1 form through
 * ColumnName, and PreviewText builds multi-line text from the title and dish names.
 */
namespace TalriVel.Module.MenuAssistant.Models;

/// <summary>
/// 一个候选宴会菜单。
/// 一个候选表 Sheet 中可能包含多个连续排列的菜单，每一个候选菜单就是这里的一项。
/// </summary>
public sealed class BanquetMenuCandidate
{
    public bool IsSelected { get; set; }

    public string SheetName { get; init; } = string.Empty;

    /// <summary>
    /// 原始标题，例如“婚宴 1月1号中午推荐菜单”。
    /// </summary>
    public string RawTitle { get; init; } = string.Empty;

    /// <summary>
    /// 菜单编号，例如 001、002、017。
    /// </summary>
    public string MenuNumber { get; set; } = string.Empty;

    /// <summary>
    /// 日期或时间文字，例如“1月1号中午”。
    /// </summary>
    public string DateText { get; set; } = string.Empty;

    /// <summary>
    /// 婚宴、宴会、签约、政企会议、酒水、自助、未识别等。
    /// </summary>
    public string MealType { get; set; } = "未识别";

    public int StartRow { get; init; }

    public int EndRow { get; set; }

    public int StartColumn { get; init; }

    public int EndColumn { get; set; }

    /// <summary>
    /// Columns are zero-based here while rows are written unchanged, so StartColumn 0, StartRow 3,
    /// EndColumn 2, EndRow 10 gives "A3:C10".
    /// </summary>
    public string CellRange =>
        $"{ColumnName(StartColumn)}{StartRow}:{ColumnName(EndColumn)}{EndRow}";

    /// <summary>
    /// 菜单对应桌数。
    /// </summary>
    public int? TableCount { get; set; }

    /// <summary>
    /// 菜单对应人数。
    /// </summary>
    public int? GuestCount { get; set; }

    /// <summary>
    /// 菜单金额。
    /// </summary>
    public decimal? Amount { get; set; }

    /// <summary>
    /// 用户为这一个候选菜单取的名称。
    /// </summary>
    public string DraftName { get; set; } = string.Empty;

    public List<MenuDish> Dishes { get; init; } = new();

    public BanquetMenuStatus Status { get; set; }

    public string Problem { get; set; } = string.Empty;

    public string Features { get; set; } = string.Empty;

    /// <summary>
    /// The title line always comes first, even when empty, and dishes with blank names are dropped.
    /// </summary>
    public string PreviewText =>
        string.Join(
            Environment.NewLine,
            new[] { RawTitle }.Concat(
                Dishes
                    .Where(x => !string.IsNullOrWhiteSpace(x.DishName))
                    .Select(x => x.DishName)));

    private static string ColumnName(int index)
    {
        var result = "";

        // Shifts to one-based for the base-26 letter scheme, which has no zero digit: 27 becomes
        // 28, which gives 'B' and then 'A', so "AB"; a negative index gives an empty name.
        index++;

        while (index > 0)
        {
            result = (char)('A' + (index - 1) % 26) + result;
            index = (index - 1) / 26;
        }

        return result;
    }
}

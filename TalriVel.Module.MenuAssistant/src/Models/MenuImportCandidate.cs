using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.Models;

/// <summary>
/// A sheet read from an Excel workbook (or a Word page flattened to one-cell rows). Rows may be
/// ragged.
/// </summary>
public sealed record ExcelSheetInfo(string Name, IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>
/// One dish row of an imported dish list, with its check result.
/// </summary>
public sealed partial class MenuImportPreviewRow : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;
    public int RowNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Price { get; set; } = string.Empty;
    public string Quantity { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public ImportRowStatus Status { get; set; }
    public string Problem { get; set; } = string.Empty;
    public MenuDish Dish { get; set; } = new();
}

/// <summary>
/// A menu recognised in an imported Word page or Excel block, editable before it becomes a
/// draft. For Word, SourceRow is the page number; for Excel it is the title row (1-based) and
/// SourceColumn the zero-based column.
/// </summary>
public sealed partial class MenuImportCandidate : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private MenuType _menuType = MenuType.Individual;
    [ObservableProperty] private string _room = string.Empty;
    [ObservableProperty] private int? _guestCount;
    [ObservableProperty] private int? _tableCount;
    [ObservableProperty] private DateTime? _useDate;
    [ObservableProperty] private string _mealPeriod = string.Empty;
    [ObservableProperty] private PriceMode _priceMode = PriceMode.Total;
    [ObservableProperty] private decimal? _mealPrice;
    [ObservableProperty] private string _warnings = string.Empty;
    [ObservableProperty] private bool _wasCorrected;
    [ObservableProperty] private bool _hasLearningMatch;

    public string RawTitle { get; init; } = string.Empty;
    public string RawText { get; init; } = string.Empty;
    public string SourceFileName { get; init; } = string.Empty;
    public string SourceKind { get; init; } = string.Empty;
    public string SourceSheetName { get; init; } = string.Empty;
    public int SourceRow { get; init; }
    public int SourceColumn { get; init; }
    public string Problem { get; init; } = string.Empty;
    public List<MenuDish> Dishes { get; init; } = [];

    public int DishCount => Dishes.Count(dish => !string.IsNullOrWhiteSpace(dish.DishName));

    public string SourceLocation => SourceKind == "Word"
        ? $"第{Math.Max(1, SourceRow)}页"
        : $"{SourceSheetName} {ColumnName(SourceColumn)}{SourceRow}";

    /// <summary>
    /// Builds a candidate from a recognised block. The title is parsed once more for the date and
    /// for a per-person price ("元/位"); otherwise the amount counts as a total.
    /// </summary>
    public static MenuImportCandidate From(BanquetMenuCandidate menu, string file, string kind, string rawText, int page = 0)
    {
        var parsed = MenuTextParser.Parse(menu.RawTitle);
        var perPerson = parsed.IsPerPersonAmount && parsed.PerPersonAmount.HasValue;
        var candidate = new MenuImportCandidate
        {
            RawTitle = menu.RawTitle,
            RawText = rawText,
            SourceFileName = file,
            SourceKind = kind,
            SourceSheetName = menu.SheetName,
            SourceRow = kind == "Word" ? page : menu.StartRow,
            SourceColumn = menu.StartColumn,
            Problem = menu.Problem,
            Dishes = menu.Dishes,
            IsSelected = menu.IsSelected,
            Name = menu.DraftName,
            MenuType = menu.RawTitle.Contains("婚宴") ? MenuType.Wedding
                : menu.RawTitle.Contains("自助") ? MenuType.Buffet
                : menu.RawTitle.Contains("早餐") ? MenuType.Breakfast
                : MenuType.Individual,
            Room = menu.MenuNumber,
            GuestCount = menu.GuestCount,
            TableCount = menu.TableCount,
            UseDate = parsed.UseDate ?? ParseMonthDay(menu.DateText, null),
            MealPeriod = menu.MealType == "未识别" ? string.Empty : menu.MealType,
            PriceMode = perPerson ? PriceMode.PerPerson : PriceMode.Total,
            MealPrice = perPerson ? parsed.PerPersonAmount : menu.Amount,
        };
        candidate.RefreshWarnings();
        return candidate;
    }

    /// <summary>
    /// Reads a saved corrected header (the lines MenuDocumentCorrectionService.BuildCorrectedHeader
    /// writes) back onto this candidate. Without overrideCurrent only empty fields are filled.
    /// </summary>
    public void ApplyLearning(MenuFormatLearningEntry entry, bool overrideCurrent)
    {
        foreach (var line in entry.CorrectedHeader.Replace("\r", string.Empty).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf('：');
            if (separator <= 0) continue;
            var label = line[..separator];
            var value = line[(separator + 1)..].Trim();
            switch (label)
            {
                case "包厢" when overrideCurrent || string.IsNullOrWhiteSpace(Room):
                    Room = value;
                    break;
                case "餐标" when overrideCurrent || MealPrice is null:
                    if (decimal.TryParse(Regex.Match(value, @"\d+(?:\.\d+)?").Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
                    {
                        MealPrice = price;
                        PriceMode = value.Contains("/位") ? PriceMode.PerPerson : PriceMode.Total;
                    }
                    break;
                case "日期" when overrideCurrent || UseDate is null:
                    UseDate = ParseMonthDay(value, UseDate) ?? UseDate;
                    break;
                case "餐别" when overrideCurrent || string.IsNullOrWhiteSpace(MealPeriod):
                    MealPeriod = value;
                    break;
                case "人数" when overrideCurrent || GuestCount is null:
                    if (int.TryParse(Regex.Match(value, @"\d+").Value, out var guests)) GuestCount = guests;
                    break;
                case "桌数" when overrideCurrent || TableCount is null:
                    if (int.TryParse(Regex.Match(value, @"\d+").Value, out var tables)) TableCount = tables;
                    break;
            }
        }
        if (overrideCurrent && Enum.TryParse<MenuType>(entry.MenuType, out var type)) MenuType = type;
        RefreshWarnings();
    }

    /// <summary>
    /// The recogniser's problem plus each header field that is still missing; empty means the
    /// candidate is normal.
    /// </summary>
    private void RefreshWarnings()
    {
        var warnings = new List<string>();
        if (!string.IsNullOrWhiteSpace(Problem)) warnings.Add(Problem);
        if (DishCount == 0 && string.IsNullOrWhiteSpace(Problem)) warnings.Add("未识别到有效菜品");
        if (UseDate is null) warnings.Add("未识别日期");
        if (string.IsNullOrWhiteSpace(MealPeriod)) warnings.Add("未识别餐别");
        if (string.IsNullOrWhiteSpace(Room)) warnings.Add("未识别包厢");
        Warnings = string.Join("；", warnings);
    }

    /// <summary>
    /// "3.5", "3月5日", "3/5" or "3-5" in the year of the current value (or this year).
    /// </summary>
    private static DateTime? ParseMonthDay(string text, DateTime? current)
    {
        var match = Regex.Match(text ?? string.Empty, @"(\d{1,2})\s*(?:月|[./-])\s*(\d{1,2})");
        if (!match.Success) return null;
        var year = current?.Year ?? DateTime.Today.Year;
        var month = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var day = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        return month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month) ? new DateTime(year, month, day) : null;
    }

    private static string ColumnName(int index)
    {
        var result = string.Empty;
        for (index++; index > 0; index = (index - 1) / 26) result = (char)('A' + (index - 1) % 26) + result;
        return result;
    }
}

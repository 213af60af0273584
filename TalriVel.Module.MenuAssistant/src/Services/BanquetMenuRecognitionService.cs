/*
 * Scans each column of a sheet for cells that look like banquet menu headers and collects the dish
 * cells beneath each one into a candidate menu. Recognize finds headers with IsHeader, walks down
 * each column until the next header, the end of the sheet or a run of blank cells, and keeps the
 * rows that pass IsDish. Parse reads the header's number, tables, guests, amount, date and meal,
 * preferring MenuTextParser's values and falling back to local regexes. It also sets the status
 * from the dish count.
 */
using System.Text.RegularExpressions;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class BanquetMenuRecognitionService
{
    /// <summary>
    /// Two blank cells in a row end a menu's dish block; a single blank is skipped.
    /// </summary>
    public const int BlankRowThreshold = 2;

    public static IReadOnlyList<BanquetMenuCandidate> Recognize(ExcelSheetInfo sheet, Action<string>? diagnostic = null)
    {
        var candidates = new List<BanquetMenuCandidate>();
        // The widest row sets the column count; Cell returns empty for positions past the end of a
        // shorter row.
        var columns = sheet.Rows.Count == 0 ? 0 : sheet.Rows.Max(row => row.Count);
        for (var column = 0; column < columns; column++)
        {
            // Headers are gathered per column in ascending row order, which the next-header lookup
            // below relies on.
            var headers = Enumerable.Range(0, sheet.Rows.Count)
                .Select(row => (row, text: Cell(sheet, row, column).Trim()))
                .Where(x => IsHeader(x.text, out _))
                .ToList();
            foreach (var header in headers)
            {
                // IsHeader runs again only to recover the features string, which the Where filter
                // threw away.
                IsHeader(header.text, out var features);
                // The next header below in the same column bounds this block; when there is none,
                // FirstOrDefault gives null and the block runs to the sheet end.
                var nextHeader = headers
                    .SkipWhile(x => x.row != header.row)
                    .Skip(1)
                    .Select(x => (int?)x.row)
                    .FirstOrDefault();
                var endRow = nextHeader ?? sheet.Rows.Count;
                var dishes = new List<MenuDish>();
                var blankRun = 0;
                var lastRow = header.row;
                for (var row = header.row + 1; row < endRow; row++)
                {
                    var value = Cell(sheet, row, column).Trim();
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        // For example, dish, blank, dish keeps going, but dish, blank, blank stops
                        // here.
                        if (++blankRun >= BlankRowThreshold) break;
                        continue;
                    }

                    blankRun = 0;
                    // Non-dish text such as totals or notes resets the blank run but does not move
                    // lastRow.
                    if (!IsDish(value)) continue;
                    dishes.Add(new MenuDish { DishName = value, SortOrder = dishes.Count });
                    // EndRow is the last accepted dish, so trailing notes are left out; with no
                    // dishes it stays on the header row.
                    lastRow = row;
                }

                var candidate = Parse(sheet.Name, header.row, column, header.text, features, dishes, lastRow);
                candidates.Add(candidate);
                diagnostic?.Invoke($"{sheet.Name} {candidate.CellRange}: {candidate.Dishes.Count} dishes, {candidate.Status}");
            }
        }

        return candidates.OrderBy(x => x.StartRow).ThenBy(x => x.StartColumn).ToList();
    }

    public static bool IsHeader(string text, out string features)
    {
        text = text.Trim();
        // Bare numbers and clock times are rejected first, so "18.30" never counts as a date.
        if (IsCostOrTimeValue(text))
        {
            features = string.Empty;
            return false;
        }

        var list = new List<string>();
        if (Regex.IsMatch(text, @"^\s*\d{3,}(?=\s|包厢|包间|厅|房|$)")) list.Add("number");
        if (Regex.IsMatch(text, @"[\p{IsCJKUnifiedIdeographs}A-Za-z0-9]{1,20}(?:包厢|包间|宴会厅|大厅|厅|房)")) list.Add("room");
        if (Regex.IsMatch(text, @"\d+\s*桌")) list.Add("tables");
        if (Regex.IsMatch(text, @"\d+\s*(人|位)")) list.Add("guests");
        if (Regex.IsMatch(text, @"\d+(\.\d+)?\s*(元|圆)")) list.Add("amount");
        if (Regex.IsMatch(text, @"\d+(月|[./-])\d+")) list.Add("date");
        if (text.Contains("午") || text.Contains("晚") || text.Contains("餐")) list.Add("meal");
        features = string.Join(",", list);

        var hasApproximateDate = list.Contains("date") || list.Contains("meal");
        var hasMenuIdentity = list.Contains("number") || list.Contains("room") || list.Contains("guests");
        // A header needs an identity feature plus a date, meal, amount or table feature. "808包厢
        // 10桌" yields number, room and tables, so it is accepted.
        return list.Count >= 2
            && hasMenuIdentity
            && (hasApproximateDate || list.Contains("amount") || list.Contains("tables"));
    }

    /// <summary>
    /// Header-like text is excluded, so a second menu's title is never taken as a dish.
    /// </summary>
    public static bool IsDish(string text) =>
        !string.IsNullOrWhiteSpace(text)
        && !Regex.IsMatch(text, @"^(合计|总计|说明|备注|制单|审核|上菜时间|厅号|桌号|页\s*\d+|\d+)$")
        && !Regex.IsMatch(text, @"^\d+(\.\d+)?\s*(元|圆)$")
        && !IsCostOrTimeValue(text)
        && !IsHeader(text, out _);

    private static BanquetMenuCandidate Parse(string sheetName, int row, int column, string title, string features, List<MenuDish> dishes, int endRow)
    {
        var parsed = MenuTextParser.Parse(title);
        var named = Regex.Match(title, @"^\s*(\d{3,})(?=\s|包厢|包间|厅|房|$)").Groups[1].Value;
        // In a range such as "8-10桌", the optional prefix consumes the lower bound, so group 1
        // captures 10.
        var tables = MatchInt(title, @"(?:\d+\s*[-~至]\s*)?(\d+)\s*桌");
        var guests = MatchInt(title, @"(\d+)\s*(人|位)");
        var amountMatch = Regex.Match(title, @"(\d+(\.\d+)?)\s*(元|圆)");
        // The lookarounds reject prices: in "5.20元" the full match is followed by 元, and the
        // shorter match "5.2" is followed by a digit.
        var date = Regex.Match(title, @"(?<!\d)\d{1,2}(月|[./-])\d{1,2}(?!\d)(?!\s*(元|圆))(日)?").Value;
        // Breakfast is checked before lunch, and lunch before dinner, so the first matching period
        // wins.
        var meal = title.Contains("早餐") || title.Contains("早饭") ? "早餐"
            : title.Contains("中餐") || title.Contains("午") ? "中餐"
            : title.Contains("晚餐") || title.Contains("晚饭") || title.Contains("晚上") ? "晚餐"
            : string.Empty;
        // Two or more dishes are Valid and preselected; exactly one is Suspicious; none is Invalid.
        var status = dishes.Count >= 2 ? BanquetMenuStatus.Valid : dishes.Count == 1 ? BanquetMenuStatus.Suspicious : BanquetMenuStatus.Invalid;
        // Non-blank parts are joined with hyphens; when all are empty, the fallback name uses the
        // current time and the 1-based header row.
        var name = string.Join('-', new[] { named, date, meal }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (string.IsNullOrWhiteSpace(name)) name = $"导入菜单-{DateTime.Now:yyyyMMdd-HHmm}-{row + 1}";

        // Rows are stored 1-based, and the candidate spans a single column.
        return new BanquetMenuCandidate
        {
            SheetName = sheetName,
            StartRow = row + 1,
            EndRow = endRow + 1,
            StartColumn = column,
            EndColumn = column,
            RawTitle = title,
            MenuNumber = string.IsNullOrWhiteSpace(parsed.MenuNumber) ? named : parsed.MenuNumber,
            TableCount = parsed.TableCount ?? tables,
            GuestCount = parsed.GuestCount ?? guests,
            Amount = parsed.Amount ?? (amountMatch.Success ? decimal.Parse(amountMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null),
            DateText = parsed.UseDate?.ToString("M.d") ?? date,
            MealType = string.IsNullOrWhiteSpace(parsed.MealPeriod) ? meal : MenuMealPeriod.Normalize(parsed.MealPeriod),
            DraftName = name,
            Dishes = dishes,
            Status = status,
            IsSelected = status == BanquetMenuStatus.Valid,
            Problem = status switch
            {
                BanquetMenuStatus.Invalid => "未识别到有效菜品",
                BanquetMenuStatus.Suspicious => "仅识别到 1 道菜，请确认",
                _ => string.Empty
            },
            Features = features
        };
    }

    private static int? MatchInt(string text, string pattern)
    {
        var match = Regex.Match(text, pattern);
        // Group 1 holds only digits, so parsing succeeds for values within int range.
        return match.Success ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    private static bool IsCostOrTimeValue(string text)
    {
        // Matches plain numbers such as "120" or "3.5", and times such as "17:30" with an optional
        // serving-status suffix.
        return Regex.IsMatch(text, @"^\d+(?:\.\d+)?$")
            || Regex.IsMatch(text, @"^\d{1,2}[.:]\d{2}\s*(?:烧好|上齐|送到|出餐)?$");
    }

    /// <summary>
    /// Positions past the last row or the row's last cell read as empty.
    /// </summary>
    private static string Cell(ExcelSheetInfo sheet, int row, int column)
        => row < sheet.Rows.Count && column < sheet.Rows[row].Count ? sheet.Rows[row][column] : string.Empty;
}

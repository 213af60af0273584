/*
 * Handles menu text made of a body plus an optional footer, which follows the last run of three
 * newlines and holds only lines starting with the escort or remark prefix. Build and
 * BuildMultiMeal write that footer from a record's escort fields and notes, and GetMenuText and
 * GetFooterLines split it off again. ApplyTextMetadata copies parsed header values and footer
 * escort data and remarks back onto a record. BuildFormalText stacks header lines (date and
 * period, room, guests and price, tables) above dish lines. AddEditorNumbers and
 * RemoveEditorNumber add or strip "1." numbering, and BuildDisplayText rebuilds formal text from
 * stored fields and the text's first line.
 */
using System.Text.RegularExpressions;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuTextPresentation
{
    /// <summary>
    /// Three newlines before the prefix form the same separator that GetMenuText and GetFooterLines
    /// find with LastIndexOf.
    /// </summary>
    private const string RemarkMarker = "\n\n\n备注：";
    private const string EscortPrefix = "司陪：";
    private const string RemarkPrefix = "备注：";

    /// <summary>
    /// A line equal to one of these titles is never numbered; in AddEditorNumbers it sets the
    /// current category.
    /// </summary>
    private static readonly HashSet<string> DishCategoryTitles = new(StringComparer.Ordinal)
    {
        "冷菜",
        "餐前水果",
        "冷饮",
        "热菜",
        "汤羹",
        "点心",
        "主食",
        "水果",
        "餐后水果",
        "饮品",
        "其他"
    };

    /// <summary>
    /// Any footer already in the text is dropped first, so the remark replaces it rather than
    /// stacking. A blank remark returns the body without trimming.
    /// </summary>
    public static string Build(string text, string remark)
    {
        var menu = GetMenuText(text);
        if (string.IsNullOrWhiteSpace(remark))
        {
            return menu;
        }

        return menu.TrimEnd() + RemarkMarker + remark.Trim();
    }

    /// <summary>
    /// An escort line is written when the flag is set or the count is positive. A location of "A厅"
    /// with 8 guests gives "司陪：A厅 8人"; with no location it gives "司陪：8人".
    /// </summary>
    public static string Build(MenuRecord menu, string? text = null)
    {
        var footer = new List<string>();
        if (menu.HasEscortMeal || menu.EscortGuestCount > 0)
        {
            var location = string.IsNullOrWhiteSpace(menu.EscortLocation)
                ? string.Empty
                : menu.EscortLocation.Trim() + " ";
            footer.Add($"{EscortPrefix}{location}{menu.EscortGuestCount}人".TrimEnd());
        }

        // Notes are taken in the order unified, public, internal. Lines that are identical after
        // prefixing are kept once under ordinal comparison.
        footer.AddRange(new[] { menu.UnifiedNotes, menu.Notes, menu.InternalNotes }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => RemarkPrefix + value.Trim())
            .Distinct(StringComparer.Ordinal));

        // The text argument overrides the record's raw text. Its old footer is stripped so the new
        // one replaces it.
        return AppendFooter(GetMenuText(text ?? menu.RawMenuText), footer);
    }

    /// <summary>
    /// Works like the single-meal Build, except that the escort line comes from
    /// MultiMealSchedulingRules.BuildEscortFooter.
    /// </summary>
    public static string BuildMultiMeal(MenuRecord menu, string? text = null)
    {
        var footer = new List<string>();
        if (menu.HasEscortMeal || menu.EscortGuestCount > 0)
        {
            footer.Add(MultiMealSchedulingRules.BuildEscortFooter(menu.EscortLocation, menu.EscortGuestCount));
        }

        footer.AddRange(new[] { menu.UnifiedNotes, menu.Notes, menu.InternalNotes }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => RemarkPrefix + value.Trim())
            .Distinct(StringComparer.Ordinal));

        return AppendFooter(GetMenuText(text ?? menu.RawMenuText), footer);
    }

    /// <summary>
    /// Values from the meal override the menu's where present. The meal's guest count is used only
    /// when it is above zero.
    /// </summary>
    public static string BuildMultiMealDisplayText(MenuRecord menu, MenuMealPlan? meal = null)
    {
        var mealIndex = meal?.MealIndex ?? menu.LibraryMealIndex;
        var useDate = meal?.UseDate ?? menu.UseDate;
        var mealPeriod = meal?.MealPeriod ?? menu.MealPeriod;
        var guestCount = meal is { GuestCount: > 0 } ? meal.GuestCount : menu.GuestCount;
        var hasEscortMeal = meal?.HasEscortMeal ?? false;
        // The temporary record carries only the fields BuildMultiMeal reads. Escort location and
        // count come from the meal only when the meal has an escort meal; the flag is set if
        // either the meal or the menu has one.
        var menuText = BuildMultiMeal(new MenuRecord
        {
            RawMenuText = meal?.RawMenuText ?? menu.RawMenuText,
            HasEscortMeal = hasEscortMeal || menu.HasEscortMeal,
            EscortLocation = hasEscortMeal ? meal!.EscortLocation : menu.EscortLocation,
            EscortGuestCount = hasEscortMeal ? meal!.EscortGuestCount : menu.EscortGuestCount,
            UnifiedNotes = menu.UnifiedNotes,
            Notes = menu.Notes,
            InternalNotes = menu.InternalNotes
        });
        // In per-person mode the menu's price is used even for a single meal. In total mode the
        // meal's total wins when it is set.
        var standard = menu.PriceMode == PriceMode.PerPerson
            ? menu.PricePerPerson
            : meal?.TotalPrice ?? menu.TotalPrice;

        // Ten guests at 128.5 per person gives "10位  128.5元/位". The "0.##" format drops trailing
        // zeros, so 200.00 prints as "200". Blank parts are filtered out, so a lone part has no
        // separator.
        var guestStandard = string.Join("  ", new[]
        {
            guestCount > 0 ? $"{guestCount}位" : string.Empty,
            menu.LibraryShowMealStandard && standard is not null
                ? $"{standard:0.##}{(menu.PriceMode == PriceMode.PerPerson ? "元/位" : "元")}"
                : string.Empty
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var dateAndPeriod = string.Join("  ", new[]
        {
            useDate?.ToString("M月d日") ?? string.Empty,
            mealPeriod?.Trim() ?? string.Empty
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var teamName = string.IsNullOrWhiteSpace(menu.TeamName)
            ? menu.CustomerName
            : menu.TeamName;

        // Blank entries are dropped when joined. The meal sequence reads "第2/3餐" for meal 2 of 3,
        // and the table count appears only above one.
        var lines = new[]
        {
            menu.LibraryShowTeam ? teamName.Trim() : string.Empty,
            menu.LibraryShowMealSequence && mealIndex is not null
                ? $"第{mealIndex}/{menu.MealCount}餐"
                : string.Empty,
            dateAndPeriod,
            menu.Location.Trim(),
            guestStandard,
            menu.TableCount > 1 ? $"{menu.TableCount}桌" : string.Empty,
            menuText
        };

        return string.Join(
            Environment.NewLine,
            lines.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Only fields the parser actually found are overwritten; every other field of the record keeps
    /// its value.
    /// </summary>
    public static void ApplyTextMetadata(MenuRecord menu, string text)
    {
        var parsed = MenuTextParser.Parse(text);
        // A parsed menu number is accepted only when the header starts with three or more digits
        // or names a room, as HasExplicitRoomMetadata checks.
        if (!string.IsNullOrWhiteSpace(parsed.MenuNumber) &&
            HasExplicitRoomMetadata(parsed.RawHeader))
        {
            menu.MenuNumber = parsed.MenuNumber;
        }
        if (parsed.TableCount is { } tableCount)
        {
            // Table count is clamped to at least 1 and guest count to at least 0.
            menu.TableCount = Math.Max(1, tableCount);
        }
        if (parsed.GuestCount is { } guestCount)
        {
            menu.GuestCount = Math.Max(0, guestCount);
        }
        if (parsed.UseDate is not null)
        {
            menu.UseDate = parsed.UseDate;
        }
        if (!string.IsNullOrWhiteSpace(parsed.MealPeriod))
        {
            menu.MealPeriod = parsed.MealPeriod;
        }
        // Per-person branch: the total takes the parsed amount even when that is null. When
        // neither branch applies, all price fields stay unchanged.
        if (parsed.IsPerPersonAmount && parsed.PerPersonAmount is not null)
        {
            menu.PriceMode = PriceMode.PerPerson;
            menu.PricePerPerson = parsed.PerPersonAmount;
            menu.TotalPrice = parsed.Amount;
        }
        else if (parsed.Amount is not null)
        {
            menu.PriceMode = PriceMode.Total;
            menu.TotalPrice = parsed.Amount;
            menu.PricePerPerson = parsed.PerPersonAmount;
        }

        var footerLines = GetFooterLines(text);
        if (footerLines.Count == 0)
        {
            return;
        }

        // Only the first escort line is read.
        var escortLine = footerLines.FirstOrDefault(line => line.StartsWith(EscortPrefix, StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(escortLine))
        {
            var content = escortLine[EscortPrefix.Length..].Trim();
            // The location is the shortest leading text, followed by an optional "--" or
            // whitespace, the digits, and "人" or "位", with an optional fixed suffix. "A厅--8人"
            // gives location "A厅" and 8 guests. The TrimEnd('-') below handles "A厅-8人", where the
            // lazy group keeps the single dash.
            var match = Regex.Match(content, @"^(?<location>.*?)(?:--|\s+)?(?<guests>\d+)(?:人|位)(?:带☆的菜)?$");
            if (match.Success && int.TryParse(match.Groups["guests"].Value, out var escortGuestCount))
            {
                // A count of 0 clears the escort flag but is still stored.
                menu.HasEscortMeal = escortGuestCount > 0;
                menu.EscortGuestCount = escortGuestCount;
                menu.EscortLocation = match.Groups["location"].Value.Trim().TrimEnd('-');
            }
        }

        var remarks = footerLines
            .Where(line => line.StartsWith(RemarkPrefix, StringComparison.Ordinal))
            .Select(line => line[RemarkPrefix.Length..].Trim())
            .Where(line => line.Length > 0)
            .ToList();
        // All remarks go into Notes, one per line. The other two note fields are cleared so a
        // later Build emits only these remarks once.
        if (remarks.Count > 0)
        {
            menu.Notes = string.Join(Environment.NewLine, remarks);
            menu.InternalNotes = string.Empty;
            menu.UnifiedNotes = string.Empty;
        }
    }

    /// <summary>
    /// True when the header starts with three or more digits or contains one of the room or hall
    /// words.
    /// </summary>
    private static bool HasExplicitRoomMetadata(string header) =>
        Regex.IsMatch(header, @"^\s*\d{3,}") ||
        Regex.IsMatch(header, @"(?:包厢|包间|餐厅|大厅|宴会厅|厅\d*)");

    /// <summary>
    /// Line endings are normalised to "\n", even when no footer is found. The body before the last
    /// triple newline is returned only when the tail has at least one non-blank line and every such
    /// line starts with a prefix. Otherwise the whole normalised text is returned.
    /// </summary>
    public static string GetMenuText(string? text)
    {
        var value = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var index = value.LastIndexOf("\n\n\n", StringComparison.Ordinal);
        if (index < 0)
        {
            return value;
        }

        var footer = value[(index + 3)..]
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

        // A tail made only of blank lines yields an empty footer list, so the whole text is kept.
        return footer.Count > 0 &&
            footer.All(line => line.StartsWith(EscortPrefix, StringComparison.Ordinal) ||
                line.StartsWith(RemarkPrefix, StringComparison.Ordinal))
            ? value[..index]
            : value;
    }

    /// <summary>
    /// Uses the same split rule as GetMenuText and returns the trimmed footer lines. If any line
    /// lacks a prefix the result is empty.
    /// </summary>
    public static IReadOnlyList<string> GetFooterLines(string? text)
    {
        var value = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var index = value.LastIndexOf("\n\n\n", StringComparison.Ordinal);
        if (index < 0)
        {
            return Array.Empty<string>();
        }

        var lines = value[(index + 3)..]
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
        return lines.All(line => line.StartsWith(EscortPrefix, StringComparison.Ordinal) ||
            line.StartsWith(RemarkPrefix, StringComparison.Ordinal))
            ? lines
            : new List<string>();
    }

    /// <summary>
    /// Footer lines are trimmed and deduplicated. They are joined with Environment.NewLine after a
    /// "\n\n\n" separator, the form GetMenuText expects. A null body is treated as empty, and
    /// trailing whitespace is always removed from it.
    /// </summary>
    private static string AppendFooter(string menuText, IEnumerable<string> footerLines)
    {
        var lines = footerLines
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return lines.Count == 0
            ? (menuText ?? string.Empty).TrimEnd()
            : (menuText ?? string.Empty).TrimEnd() + "\n\n\n" + string.Join(Environment.NewLine, lines);
    }

    public static string BuildFormalText(MenuRecord menu, IEnumerable<string> dishLines)
    {
        var lines = new List<string>();
        if (menu.UseDate.HasValue || !string.IsNullOrWhiteSpace(menu.MealPeriod))
        {
            var date = menu.UseDate.HasValue
                ? $"{menu.UseDate.Value:M月d日}"
                : string.Empty;
            lines.Add(string.Join("  ", new[] { date, menu.MealPeriod.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x))));
        }

        // The menu number, when set, is used as the title instead of the location.
        var titleLocation = !string.IsNullOrWhiteSpace(menu.MenuNumber)
            ? menu.MenuNumber.Trim()
            : menu.Location.Trim();
        if (!string.IsNullOrWhiteSpace(titleLocation))
        {
            lines.Add(titleLocation);
        }

        var standard = menu.PriceMode == PriceMode.PerPerson ? menu.PricePerPerson : menu.TotalPrice;
        if (menu.GuestCount > 0 || standard.HasValue)
        {
            var parts = new List<string>();
            if (menu.GuestCount > 0)
            {
                parts.Add($"{menu.GuestCount}位");
            }

            if (standard.HasValue)
            {
                // The price is rounded half away from zero to whole yuan, so 128.5 per person
                // prints "129元/位". In total mode there is no "/位" suffix.
                parts.Add($"{Math.Round(standard.Value, 0, MidpointRounding.AwayFromZero):0}元{(menu.PriceMode == PriceMode.PerPerson ? "/位" : string.Empty)}");
            }
            if (parts.Count > 0)
            {
                lines.Add(string.Join("  ", parts));
            }
        }

        if (menu.TableCount > 1)
        {
            lines.Add($"{menu.TableCount}桌");
        }

        // Existing numbers are stripped so formal text carries none; BuildEditorText adds them
        // back.
        lines.AddRange(dishLines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(RemoveEditorNumber));
        return string.Join(Environment.NewLine, lines).Trim();
    }

    public static string BuildEditorText(MenuRecord menu, IEnumerable<string> dishLines) =>
        AddEditorNumbers(BuildFormalText(menu, dishLines));

    /// <summary>
    /// Lines holding only a number and a dot or "、" are removed first. The parser's dish count N
    /// then marks the last N non-blank lines as dish lines, so header lines above them are left
    /// unnumbered.
    /// </summary>
    public static string AddEditorNumbers(string? text)
    {
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Where(line => !Regex.IsMatch(line, @"^\s*\d+\s*[\.、]\s*$"))
            .ToArray();
        var parsed = MenuTextParser.Parse(string.Join("\n", lines));
        var dishLineIndexes = lines
            .Select((line, index) => (line, index))
            .Where(item => !string.IsNullOrWhiteSpace(item.line))
            .Select(item => item.index)
            .TakeLast(parsed.Dishes.Count)
            .ToHashSet();
        // When a "热菜" title is among the dish lines, numbering starts only at it, and every line
        // before it is skipped.
        var hasHotSection = dishLineIndexes.Any(index => lines[index].Trim() == "热菜");
        var numberingStarted = false;
        var number = 1;
        string? currentCategory = null;
        for (var i = 0; i < lines.Length; i++)
        {
            if (!dishLineIndexes.Contains(i))
            {
                continue;
            }
            var line = lines[i].Trim();
            if (DishCategoryTitles.Contains(line))
            {
                currentCategory = line;
                if (line == "热菜")
                {
                    numberingStarted = true;
                }
                continue;
            }
            // A remark line ends numbering; it and all later lines are left as they are.
            if (line.StartsWith(RemarkPrefix, StringComparison.Ordinal))
            {
                break;
            }
            if (TalriVel.Core.EditorDishNumberingPolicy.IsExcluded(line))
            {
                continue;
            }
            // Without a hot-dish section, numbering starts at the first line that is not under a
            // cold-type title and is not classified as cold dish, fruit or drink. After that every
            // dish line is numbered, whatever its category.
            if (!numberingStarted)
            {
                if (hasHotSection || currentCategory is "冷菜" or "餐前水果" or "冷饮")
                {
                    continue;
                }
                var autoCategory = MenuEditingAssistantService.ClassifyDish(line);
                if (autoCategory is "冷菜" or "水果" or "饮品")
                {
                    continue;
                }
                numberingStarted = true;
            }
            // Any old number is replaced, so "3、X" becomes "1. X". The counter runs on across
            // categories.
            lines[i] = $"{number++}. {RemoveEditorNumber(lines[i]).Trim()}";
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Strips a leading "12." or "12、" with surrounding spaces, plus trailing whitespace. Null
    /// gives an empty string.
    /// </summary>
    public static string RemoveEditorNumber(string? line) =>
        Regex.Replace(line ?? string.Empty, @"^\s*\d+\s*[\.、]\s*", string.Empty).TrimEnd();

    /// <summary>
    /// Numbers are stripped from the body only; the footer is reattached as it was.
    /// </summary>
    public static string RemoveEditorNumbers(string? text) =>
        AppendFooter(string.Join(Environment.NewLine,
            GetMenuText(text).Replace("\r", string.Empty).Split('\n').Select(RemoveEditorNumber)),
            GetFooterLines(text));

    /// <summary>
    /// The source is the stored text's body, or the header followed by the dish names when no text
    /// is stored.
    /// </summary>
    public static string BuildDisplayText(MenuRecord menu)
    {
        var raw = string.IsNullOrWhiteSpace(menu.RawMenuText)
            ? string.Join(Environment.NewLine, new[] { menu.RawHeader }
                .Concat(menu.Dishes.Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
                    .Select(dish => dish.DishName)))
            : GetMenuText(menu.RawMenuText);
        var parsed = MenuTextParser.Parse(raw);
        // A menu with neither text nor header has only its dish list, whose first dish the parser
        // would take for the header; the stored dishes are used as they are.
        var dishNames = string.IsNullOrWhiteSpace(menu.RawMenuText) && string.IsNullOrWhiteSpace(menu.RawHeader)
            ? menu.Dishes.Where(dish => !string.IsNullOrWhiteSpace(dish.DishName)).Select(dish => dish.DishName).ToList()
            : parsed.Dishes.Select(dish => dish.DishName).ToList();
        // Header values are read only from the first line.
        var first = raw.Replace("\r", string.Empty).Split('\n').FirstOrDefault() ?? string.Empty;
        var menuNumber = Regex.Match(first, @"^\s*(\d{3,})").Groups[1].Value;
        var guests = TryInt(first, @"(\d+)\s*(?:位|人)");
        var parsedTotal = TryDecimal(first, @"([\d,]+(?:\.\d+)?)\s*元");
        var tables = TryInt(first, @"(\d+)\s*桌");
        var date = TryDate(first);
        var period = Regex.Match(first, @"(?:早|中|午|晚)(?:餐|宴)|晚餐").Value;
        // hasMenuMetadata reflects the stored fields, and hasMetadata reflects the first line.
        var hasMenuMetadata = !string.IsNullOrWhiteSpace(menu.MenuNumber) ||
            menu.GuestCount > 0 ||
            menu.TotalPrice is not null ||
            menu.PricePerPerson is not null ||
            menu.UseDate is not null ||
            menu.TableCount > 1;
        var hasMetadata = !string.IsNullOrWhiteSpace(menuNumber) ||
            guests is not null ||
            parsedTotal is not null ||
            tables is not null ||
            date is not null ||
            !string.IsNullOrWhiteSpace(period);

        // With no metadata from either source, or no dishes, the trimmed body is returned without
        // its footer.
        if ((!hasMenuMetadata && !hasMetadata) ||
            dishNames.Count == 0)
        {
            return raw.Trim();
        }

        // The per-person marker is searched for in the whole body, not just the first line.
        var isPerPerson = raw.Contains("元/位", StringComparison.Ordinal);
        var guestCount = menu.GuestCount > 0 ? menu.GuestCount : guests ?? 0;
        var parsedPerPerson = TryDecimal(first, @"([\d,]+(?:\.\d+)?)\s*元/位");
        // A stored total wins. Otherwise a first-line per-person price is multiplied by the
        // guests, so 100元/位 for 12 guests gives 1200. Failing that, the first-line total is used.
        var total = menu.TotalPrice ?? (parsedPerPerson is null
            ? parsedTotal
            : guestCount > 0 ? parsedPerPerson * guestCount : null);
        // When "元/位" appears and there is no stored or first-line per-person price, it is derived
        // from the total: 1,200元 for 12 guests gives 100 per person.
        var perPerson = menu.PricePerPerson ?? parsedPerPerson ?? (isPerPerson && total is not null && guestCount > 0
            ? total.Value / guestCount
            : null);

        // Stored values mostly win. The first line's table count and meal period override the
        // stored ones, and the stored period is used only when stored metadata exists.
        var metadata = new MenuRecord
        {
            MenuNumber = !string.IsNullOrWhiteSpace(menu.MenuNumber) ? menu.MenuNumber : menuNumber,
            Location = menu.Location,
            GuestCount = guestCount,
            TotalPrice = total,
            PricePerPerson = perPerson,
            PriceMode = isPerPerson ? PriceMode.PerPerson : PriceMode.Total,
            UseDate = menu.UseDate ?? date,
            MealPeriod = !string.IsNullOrWhiteSpace(period) ? period : hasMenuMetadata ? menu.MealPeriod : string.Empty,
            TableCount = tables ?? menu.TableCount
        };
        // The footer from the stored raw text is carried over unchanged.
        return AppendFooter(BuildFormalText(metadata, dishNames),
            GetFooterLines(menu.RawMenuText));
    }

    /// <summary>
    /// A failed match leaves group 1 empty, so parsing fails and the result is null.
    /// </summary>
    private static int? TryInt(string input, string pattern) =>
        int.TryParse(Regex.Match(input, pattern).Groups[1].Value, out var parsed) ? parsed : null;

    /// <summary>
    /// Commas are removed before parsing, so "1,200" becomes 1200.
    /// </summary>
    private static decimal? TryDecimal(string input, string pattern) =>
        decimal.TryParse(Regex.Match(input, pattern).Groups[1].Value.Replace(",", string.Empty), out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Month and day come from the parser's date pattern and are placed in the current year. An
    /// impossible date such as month 2, day 30 gives null, and day 29 of month 2 passes only in a
    /// leap year.
    /// </summary>
    private static DateTime? TryDate(string input)
    {
        var match = MenuTextParser.DatePattern().Match(input);
        return match.Success &&
            int.TryParse(match.Groups[1].Value, out var month) &&
            int.TryParse(match.Groups[2].Value, out var day) &&
            month is >= 1 and <= 12 &&
            day >= 1 && day <= DateTime.DaysInMonth(DateTime.Today.Year, month)
                ? new DateTime(DateTime.Today.Year, month, day)
                : null;
    }
}

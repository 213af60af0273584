/*
 * Turns pasted menu text into a ParsedMenuText: the trimmed, non-blank lines are split into a
 * header block and dish lines, and the header lines, joined into one string, supply the date, meal
 * period, table count, price fields and room. Header lines are pulled off the front in several
 * passes, using the standalone and labelled-field regexes plus MenuRuleEngine's configured header
 * lines; the greedy front passes stop at eight header lines. The remaining lines, minus those
 * repeating a combined date-plus-metadata header, become the dishes in their original order.
 */
using System.Text.RegularExpressions;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static partial class MenuTextParser
{
    public static ParsedMenuText Parse(string text, DateTime? today = null, IReadOnlyList<MenuRule>? supplementalRules = null)
    {
        var normalized = MenuTextPresentation.GetMenuText(text)
            .Replace("\r", string.Empty)
            .Split('\n')
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        // Text with no non-blank lines yields empty strings, null numbers and date, false for
        // per-person, and no dishes.
        if (normalized.Count == 0)
        {
            return new ParsedMenuText(string.Empty, string.Empty, null, null, null, null, false, null, string.Empty, Array.Empty<MenuDish>());
        }

        var header = new List<string>();
        // A room-like first line is taken only when the next line is metadata, so a lone
        // room-suffixed line followed by dishes stays a dish.
        if (normalized.Count > 1 &&
            (IsNamedRoomLine(normalized[0]) || IsNamedRoomHeaderLine(normalized[0]) || MenuRuleEngine.IsConfiguredHeaderLine(normalized[0], supplementalRules)) &&
            IsHeaderMetadataLine(normalized[1]))
        {
            header.Add(normalized[0]);
            normalized.RemoveAt(0);
        }

        // This pass takes consecutive metadata or room-header lines from the top and stops at the
        // first other line or once the header holds eight lines.
        while (normalized.Count > 0 &&
            (IsHeaderMetadataLine(normalized[0]) || IsNamedRoomHeaderLine(normalized[0]) || MenuRuleEngine.IsConfiguredHeaderLine(normalized[0], supplementalRules)) &&
            header.Count < 8)
        {
            header.Add(normalized[0]);
            normalized.RemoveAt(0);
        }

        // Some menus put the room name below the first metadata lines,
        // so when the header block started with a date / number instead of a room we still want to pull the room name in.
        if (header.Count > 0 && normalized.Count > 1 &&
            (IsNamedRoomLine(normalized[0]) || IsNamedRoomHeaderLine(normalized[0]) || MenuRuleEngine.IsConfiguredHeaderLine(normalized[0], supplementalRules)) &&
            IsHeaderMetadataLine(normalized[1]))
        {
            // The same room-then-metadata rule as the first pass, after which the greedy pass
            // resumes under the same eight-line cap.
            header.Add(normalized[0]);
            normalized.RemoveAt(0);
            while (normalized.Count > 0 &&
                (IsHeaderMetadataLine(normalized[0]) || IsNamedRoomHeaderLine(normalized[0]) || MenuRuleEngine.IsConfiguredHeaderLine(normalized[0], supplementalRules)) &&
                header.Count < 8)
            {
                header.Add(normalized[0]);
                normalized.RemoveAt(0);
            }
        }

        // This pass lifts scattered non-room metadata out of the first six remaining lines; on
        // removal i stays put, so the next line slides into that slot and the recomputed bound
        // lets one more later line into the window. Lines starting with a 3+ digit number are not
        // lifted here, because IsNonRoomMetadataLine leaves out HeaderNumber.
        for (var i = 0; i < Math.Min(6, normalized.Count);)
        {
            if (!IsNonRoomMetadataLine(normalized[i]) && !MenuRuleEngine.IsConfiguredHeaderLine(normalized[i], supplementalRules))
            {
                i++;
                continue;
            }
            header.Add(normalized[i]);
            normalized.RemoveAt(i);
        }

        // When no header was found, nothing has been removed yet, so normalized still has a first
        // line to use as the header.
        if (header.Count == 0)
        {
            header.Add(normalized[0]);
            normalized.RemoveAt(0);
        }

        // The space join lets LabeledRoom's lookahead stop a room value at a label carried on the
        // next line.
        var headerText = string.Join("  ", header);
        var date = ParseDate(headerText, today ?? DateTime.Today);
        // Single characters are checked in order: any 晚 wins, then 中 or 午, then 早, so a header
        // with 午餐 gives 中, and one holding both 中 and 晚 gives 晚.
        var period = headerText.Contains('晚') ? "晚" :
            headerText.Contains('中') || headerText.Contains('午') ? "中" :
            headerText.Contains('早') ? "早" : string.Empty;
        // SortOrder is taken after filtering, so dishes are numbered 0 to n-1 without gaps.
        var dishes = normalized
            // Paired-row menus start every row with header metadata such as 厅房类型 and 530元/1桌.
            // Keeping those rows made the dish selection dialog show only the last row.
            .Where(line => !IsRepeatedCombinedHeaderLine(line))
            .Select((name, index) => new MenuDish { DishName = name, SortOrder = index })
            .ToList();

        // Normalise to an explicit per-person price when the notice prints total/people.
        var isPerPerson = PerPersonAmount().IsMatch(headerText);
        // The first guest count and first amount anywhere in the joined header are passed in, and
        // the three returned items go straight into the result.
        var normalizedPrice = MenuFilterParser.NormalizePrice(
            MatchInt(GuestCount(), headerText),
            MatchDecimal(Amount(), headerText),
            isPerPerson);

        // The room is taken, in order, from a leading 3+ digit number on the first header line that is
        // not an amount, date, count or meal line, a labelled 包厢/包间/餐厅 field, a name ending in a
        // room suffix, and finally the first non-metadata header line.
        var room = Match(HeaderNumber(), header.FirstOrDefault(line => !IsNonRoomMetadataLine(line)) ?? string.Empty);
        if (string.IsNullOrWhiteSpace(room))
        {
            // The lazy capture ends at whitespace before the next labelled field or at the end, so
            // "包厢：牡丹  人数：10" gives "牡丹".
            room = LabeledRoom().Match(headerText).Groups[1].Value.Trim();
        }

        if (string.IsNullOrWhiteSpace(room))
        {
            room = NamedRoomInHeader().Match(headerText).Groups[1].Value;
        }

        if (string.IsNullOrWhiteSpace(room))
        {
            // Unlike the first step, this step also skips lines starting with a 3+ digit number;
            // if every header line is metadata, the room stays empty.
            room = header.FirstOrDefault(line => !IsHeaderMetadataLine(line)) ?? string.Empty;
        }

        return new ParsedMenuText(headerText, room, MatchInt(TableCount(), headerText), normalizedPrice.Item1, normalizedPrice.Item2, normalizedPrice.Item3, isPerPerson, date, period, dishes);
    }

    /// <summary>
    /// Used by the front passes; it differs from IsNonRoomMetadataLine only in also accepting a
    /// line that starts with a 3+ digit room number.
    /// </summary>
    private static bool IsHeaderMetadataLine(string line)
    {
        var text = line.Trim();
        return HeaderNumber().IsMatch(text) ||
               StandaloneAmount().IsMatch(text) ||
               StandaloneDate().IsMatch(text) ||
               StandaloneTableCount().IsMatch(text) ||
               StandaloneGuestCount().IsMatch(text) ||
               GuestAndAmount().IsMatch(text) ||
               StandaloneMealPeriod().IsMatch(text) ||
               LabeledMetadata().IsMatch(text);
    }

    private static bool IsNamedRoomLine(string line)
    {
        var text = line.Trim();
        return text.Length <= 20 && NamedRoom().IsMatch(text);
    }

    /// <summary>
    /// Recognises a one-line header of up to 80 characters that names a room and also carries a
    /// date, count, amount or meal label.
    /// </summary>
    private static bool IsNamedRoomHeaderLine(string line)
    {
        var text = line.Trim();
        return text.Length <= 80 &&
            NamedRoomInHeader().IsMatch(text) &&
            (DatePattern().IsMatch(text) || GuestCount().IsMatch(text) || Amount().IsMatch(text) || TableCount().IsMatch(text) || StandaloneMealPeriod().IsMatch(text));
    }

    private static bool IsNonRoomMetadataLine(string line)
    {
        var text = line.Trim();
        return StandaloneAmount().IsMatch(text) ||
               StandaloneDate().IsMatch(text) ||
               StandaloneTableCount().IsMatch(text) ||
               StandaloneGuestCount().IsMatch(text) ||
               GuestAndAmount().IsMatch(text) ||
               StandaloneMealPeriod().IsMatch(text) ||
               LabeledMetadata().IsMatch(text);
    }

    /// <summary>
    /// True only when a line has both a date or meal word and a room number, table, guest or amount
    /// marker; a dish line with just one of these is kept.
    /// </summary>
    private static bool IsRepeatedCombinedHeaderLine(string line)
    {
        var text = line.Trim();
        var hasDateOrMeal = DatePattern().IsMatch(text) || text.Contains("早餐", StringComparison.Ordinal) ||
            text.Contains("午餐", StringComparison.Ordinal) || text.Contains("中餐", StringComparison.Ordinal) ||
            text.Contains("晚餐", StringComparison.Ordinal) || text.Contains("夜宵", StringComparison.Ordinal);
        var hasCategoryMetadata = HeaderNumber().IsMatch(text) || TableCount().IsMatch(text) ||
            GuestCount().IsMatch(text) || Amount().IsMatch(text);
        return hasDateOrMeal && hasCategoryMetadata;
    }

    /// <summary>
    /// Relative words are checked before explicit dates, and an explicit month and day always takes
    /// today's year, even when that date has already passed.
    /// </summary>
    private static DateTime? ParseDate(string value, DateTime today)
    {
        if (value.Contains("今晚", StringComparison.Ordinal) || value.Contains("今天", StringComparison.Ordinal))
        {
            return today.Date;
        }

        if (value.Contains("明晚", StringComparison.Ordinal) || value.Contains("明天", StringComparison.Ordinal))
        {
            return today.Date.AddDays(1);
        }

        if (value.Contains("后天", StringComparison.Ordinal))
        {
            return today.Date.AddDays(2);
        }

        var match = DatePattern().Match(value);
        if (!match.Success)
        {
            return null;
        }

        var month = int.Parse(match.Groups[1].Value);
        var day = int.Parse(match.Groups[2].Value);
        // Impossible dates such as 2/30 or 13/1 make the constructor throw, and are reported as no
        // date.
        try
        {
            return new DateTime(today.Year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static string Match(Regex regex, string input)
    {
        // A failed match has empty group values, so callers get an empty string rather than an
        // exception, which MatchInt and MatchDecimal turn into null.
        return regex.Match(input).Groups[1].Value;
    }

    private static int? MatchInt(Regex regex, string input)
    {
        return int.TryParse(Match(regex, input), out var value) ? value : null;
    }

    private static decimal? MatchDecimal(Regex regex, string input)
    {
        // Thousands separators are stripped first, so "1,280元" gives 1280.
        return decimal.TryParse(Match(regex, input).Replace(",", string.Empty), out var value) ? value : null;
    }

    [GeneratedRegex(@"^\s*(\d{3,})")]
    private static partial Regex HeaderNumber();

    [GeneratedRegex(@"(\d+)\s*(?:桌|台)")]
    private static partial Regex TableCount();

    [GeneratedRegex(@"(\d+)\s*(?:位|人)")]
    private static partial Regex GuestCount();

    [GeneratedRegex(@"([\d,]+(?:\.\d+)?)\s*元")]
    private static partial Regex Amount();

    [GeneratedRegex(@"[\d,]+(?:\.\d+)?\s*元\s*/\s*位")]
    private static partial Regex PerPersonAmount();

    /// <summary>
    /// The digit lookarounds stop dates from being cut out of longer numbers, and the 元 lookahead
    /// rejects a price like 5.30元 that would otherwise read as May 30.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d{1,2})\s*(?:月|[./-])\s*(\d{1,2})(?!\d)(?!\s*元)(?:日)?")]
    internal static partial Regex DatePattern();

    [GeneratedRegex(@"^\s*[\d,]+(?:\.\d+)?\s*元(?:\s*/\s*位)?\s*$")]
    private static partial Regex StandaloneAmount();

    [GeneratedRegex(@"^\s*\d{1,2}\s*(?:月|[./-])\s*\d{1,2}\s*(?:日|号)?(?:\s*(?:早|中|晚|早餐|中餐|午餐|晚餐|晚宴))?\s*$")]
    private static partial Regex StandaloneDate();

    [GeneratedRegex(@"^\s*\d+\s*(?:桌|台)\s*$")]
    private static partial Regex StandaloneTableCount();

    [GeneratedRegex(@"^\s*\d+\s*(?:位|人)\s*$")]
    private static partial Regex StandaloneGuestCount();

    [GeneratedRegex(@"^\s*\d+\s*(?:位|人)\s*[，,、 ]*\s*[\d,]+(?:\.\d+)?\s*元(?:\s*/\s*位)?\s*$")]
    private static partial Regex GuestAndAmount();

    // Some platforms place a standalone meal label above the room name.
    [GeneratedRegex(@"^\s*(?:早|中|晚|早餐|中餐|午餐|晚餐|晚宴)\s*$")]
    private static partial Regex StandaloneMealPeriod();

    [GeneratedRegex(@"(?:包厢|包间|餐厅|大厅|宴会厅|厅|房)\s*\d*\s*$")]
    private static partial Regex NamedRoom();

    [GeneratedRegex(@"([\p{IsCJKUnifiedIdeographs}A-Za-z0-9]{1,20}(?:包厢|包间|宴会厅|大厅|厅|房)\d*)")]
    private static partial Regex NamedRoomInHeader();

    [GeneratedRegex(@"(?:包厢|包间|餐厅)\s*[:：]\s*(.+?)(?=\s+(?:餐标|日期|餐别|人数|桌数)\s*[:：]|$)")]
    private static partial Regex LabeledRoom();

    [GeneratedRegex(@"(?:包厢|包间|餐厅|日期|餐别|人数|桌数|餐标)\s*[:：]")]
    private static partial Regex LabeledMetadata();
}

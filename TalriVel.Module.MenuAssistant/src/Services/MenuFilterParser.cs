/*
 * Turns loosely formatted menu text into numeric ranges, guest counts, money amounts and dates. A
 * range is one number or two joined by a dash, with the bounds put in order. NormalizePrice
 * derives the total or per-person price from the other when the guest count is positive. The
 * import helpers read the first number in a string, drop thousands commas and reject negatives.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static partial class MenuFilterParser
{
    public static NumericRange? ParseRange(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Em and en dashes become hyphens so the pattern sees one separator.
        var trimmed = text.Trim().Replace('—', '-').Replace('–', '-');
        var valueMatch = RangePattern().Match(trimmed);
        if (!valueMatch.Success) return null;
        var minimum = decimal.Parse(valueMatch.Groups[1].Value, CultureInfo.InvariantCulture);
        if (!valueMatch.Groups[2].Success) return new NumericRange(minimum, minimum);
        var maximum = decimal.Parse(valueMatch.Groups[2].Value, CultureInfo.InvariantCulture);
        // Reversed bounds are swapped, so "30-10" gives 10 to 30.
        return minimum <= maximum ? new NumericRange(minimum, maximum) : new NumericRange(maximum, minimum);
    }

    public static (int? Guests, decimal? Amount, decimal? PricePerPerson) NormalizePrice(int? guests, decimal? amount, bool perPerson)
    {
        if (guests is null or <= 0) return perPerson ? (guests, null, amount) : (guests, amount, null);
        // Example: 4 guests and a total of 100 gives 25 per person; a per-person 25 gives a total
        // of 100.
        return perPerson ? (guests, amount * guests.Value, amount) : (guests, amount, amount is null ? null : Math.Round(amount.Value / guests.Value, 2));
    }

    [GeneratedRegex(@"^\s*(\d+(?:\.\d+)?)\s*(?:-\s*(\d+(?:\.\d+)?))?\s*$")]
    private static partial Regex RangePattern();
}

public static class MenuImportParsingService
{
    /// <summary>
    /// The lookahead stops the grouped alternative taking only "123" of "12345", so the plain
    /// alternative matches it whole.
    /// </summary>
    private static readonly Regex Number = new(@"[-+]?\d{1,3}(?:,\d{3})*(?:\.\d+)?(?!\d)|[-+]?\d+(?:\.\d+)?", RegexOptions.Compiled);

    public static bool TryParseGuestCount(string? value, out int guests)
    {
        guests = 0;
        var match = Number.Match(value ?? string.Empty);
        // A match such as "2.5" fails integer parsing, so this returns false rather than rounding.
        return match.Success && int.TryParse(match.Value.Replace(",", string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out guests) && guests >= 0;
    }

    public static bool TryParseMoney(string? value, out decimal amount)
    {
        amount = 0m;
        var match = Number.Match(value ?? string.Empty);
        return match.Success && decimal.TryParse(match.Value.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount >= 0m;
    }

    public static bool TryParseDate(string? value, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var cleaned = value.Trim().Replace('年', '-').Replace('月', '-').Replace("日", string.Empty).Replace('/', '-');
        if (DateTime.TryParse(cleaned, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date)) return true;
        // The fallback reads the untouched value, and only serials between 0 and 100000 are tried
        // as spreadsheet dates.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial > 0 && serial < 100000 && TryExcelDate(serial, out date);
    }

    private static bool TryExcelDate(double serial, out DateTime date)
    {
        // FromOADate throws on out-of-range values, and the catch turns that into false.
        try { date = DateTime.FromOADate(serial); return true; }
        catch { date = default; return false; }
    }
}

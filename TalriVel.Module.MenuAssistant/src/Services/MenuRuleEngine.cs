/*
 * Applies enabled menu rules to a parsed header, overriding room, meal period, guest count, price
 * and table count with values found in the source text. ApplyWithAudit does the work and records a
 * hit for each rule it applies, and Apply returns only the corrected text. IsConfiguredHeaderLine
 * uses the same matching to tell header lines from dish lines. Numbering exclusion rules are left
 * out of both.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>执行确定性的菜单文本复核规则。</summary>
public static class MenuRuleEngine
{
    /// <summary>判断一行是否命中已启用的表头识别规则，禁菜编号豁免不归入菜名解析。</summary>
    public static bool IsConfiguredHeaderLine(string line, IReadOnlyList<MenuRule> rules)
        => rules != null && rules.Any(rule => rule.IsEnabled && rule.Action != MenuRuleAction.ExcludeNumbering && Matches(rule, line));

    public static ParsedMenuText Apply(ParsedMenuText parsed, string sourceText, IReadOnlyList<MenuRule>? rules)
        => ApplyWithAudit(parsed, sourceText, rules).Parsed;

    public static MenuRuleTestResult ApplyWithAudit(ParsedMenuText parsed, string sourceText, IReadOnlyList<MenuRule>? rules)
    {
        // Rules run in ascending Priority, with ties broken by ordinal Name, so the order does not
        // depend on input order; with none active, the input comes back unchanged with no hits.
        var active = rules?.Where(rule => rule.IsEnabled && rule.Action != MenuRuleAction.ExcludeNumbering)
            .OrderBy(rule => rule.Priority).ThenBy(rule => rule.Name, StringComparer.Ordinal).ToList() ?? [];
        if (active.Count == 0) return new MenuRuleTestResult(parsed, []);
        // Only the first eight non-blank trimmed lines are searched, as the header. CR characters
        // are dropped so CRLF text splits cleanly.
        var lines = (sourceText ?? string.Empty).Replace("\r", string.Empty).Split('\n')
            .Select(line => line.Trim()).Where(line => !string.IsNullOrWhiteSpace(line)).Take(8).ToList();
        // Each field starts from the parser's value and keeps it unless a rule changes it.
        string? room = parsed.MenuNumber; string? period = parsed.MealPeriod;
        int? guests = parsed.GuestCount; decimal? amount = parsed.Amount; decimal? perPersonAmount = parsed.PerPersonAmount;
        bool isPerPerson = parsed.IsPerPersonAmount; int? tables = parsed.TableCount;
        var appliedActions = new HashSet<MenuRuleAction>();
        var hits = new List<MenuRuleHit>();

        foreach (var rule in active)
        {
            // The first rule for each action that matches a line claims that action. A rule with
            // no matching line releases it, so the next rule of the same action is tried. A
            // matching rule keeps the claim even if it extracts nothing or is skipped below.
            if (!appliedActions.Add(rule.Action)) continue;
            var match = lines.FirstOrDefault(line => Matches(rule, line));
            if (match == null) { appliedActions.Remove(rule.Action); continue; }
            switch (rule.Action)
            {
                case MenuRuleAction.WriteRoom:
                    room = match;
                    hits.Add(CreateHit(rule, match, $"包厢={room}")); break;
                case MenuRuleAction.WriteMealPeriod:
                    period = NormalizeMealPeriod(match, rule.MatchContent);
                    hits.Add(CreateHit(rule, match, $"餐别={period}")); break;
                case MenuRuleAction.ExtractGuestCount:
                    // Built-in rules only fill values the parser left empty; custom rules
                    // overwrite them.
                    if (MenuRuleDefaults.IsBuiltIn(rule) && parsed.GuestCount != null) break;
                    guests = ExtractNumberNearKeyword(match, rule.MatchContent) ?? guests;
                    if (guests != null) hits.Add(CreateHit(rule, match, $"人数={guests}")); break;
                case MenuRuleAction.ExtractMealPrice:
                    if (MenuRuleDefaults.IsBuiltIn(rule) && (parsed.Amount != null || parsed.PerPersonAmount != null)) break;
                    // Prefers the number directly before 元, falling back to the first number on
                    // the line.
                    var price = ExtractDecimalNearKeyword(match, rule.MatchContent) ?? ExtractDecimal(match);
                    if (price == null) break;
                    // Uses the guest count set so far. For example, 300元/位 with 10 guests gives
                    // 300 per person and 3000 in total. A 3000 total with 10 guests gives 300 per
                    // person, while zero or unknown guests leave the per-person value empty.
                    if (match.Contains("/位", StringComparison.Ordinal) || rule.MatchContent.Contains("/位", StringComparison.Ordinal))
                    { isPerPerson = true; perPersonAmount = price; amount = guests == null ? null : price * guests.Value; }
                    else
                    { isPerPerson = false; amount = price; perPersonAmount = guests is > 0 ? price / guests.Value : null; }
                    hits.Add(CreateHit(rule, match, isPerPerson ? $"餐标={perPersonAmount}元/位" : $"餐标={amount}元")); break;
                case MenuRuleAction.ExtractTableCount:
                    if (MenuRuleDefaults.IsBuiltIn(rule) && parsed.TableCount != null) break;
                    tables = ExtractNumberNearKeyword(match, rule.MatchContent) ?? tables;
                    if (tables != null) hits.Add(CreateHit(rule, match, $"桌数={tables}")); break;
            }
        }

        return new MenuRuleTestResult(new ParsedMenuText(parsed.RawHeader, room, tables, guests, amount,
            perPersonAmount, isPerPerson, parsed.UseDate, period, parsed.Dishes), hits);
    }

    private static MenuRuleHit CreateHit(MenuRule rule, string input, string result)
        => new(Guid.NewGuid(), rule.Id, rule.Name, input, result, DateTime.Now);

    private static bool Matches(MenuRule rule, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(rule.MatchContent)) return false;
        var input = value.Trim();
        // Any mode other than Exact is a case-insensitive substring test, with both sides trimmed.
        return rule.MatchMode != MenuRuleMatchMode.Exact
            ? input.Contains(rule.MatchContent.Trim(), StringComparison.OrdinalIgnoreCase)
            : string.Equals(input, rule.MatchContent.Trim(), StringComparison.OrdinalIgnoreCase);
    }
    private static int? ExtractNumber(string value) => Regex.Match(value, @"\d+") is { Success: true } match
        && int.TryParse(match.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// Commas are stripped, so "1,280.50" parses as 1280.50.
    /// </summary>
    private static decimal? ExtractDecimal(string value) => Regex.Match(value, @"[\d,]+(?:\.\d+)?") is { Success: true } match
        && decimal.TryParse(match.Value.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : null;

    private static int? ExtractNumberNearKeyword(string value, string keyword)
    {
        // For 位 or 人 keywords, the number must sit right before either unit character, with
        // whitespace allowed, so "共12人" gives 12. 桌 keywords need 桌, and other keywords take the
        // first number. Digit strings too long for int yield null.
        var unit = keyword.Contains('位') || keyword.Contains('人') ? @"[\u4f4d\u4eba]" : keyword.Contains('桌') ? @"\u684c" : null;
        if (unit == null) return ExtractNumber(value);
        return Regex.Match(value, @"(\d+)\s*(?=" + unit + ")") is { Success: true } match
            && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    private static decimal? ExtractDecimalNearKeyword(string value, string keyword)
    {
        if (!keyword.Contains('元')) return ExtractDecimal(value);
        return Regex.Match(value, @"([\d,]+(?:\.\d+)?)\s*(?=元)") is { Success: true } match
            && decimal.TryParse(match.Groups[1].Value.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    private static string NormalizeMealPeriod(string line, string fallback)
        => MenuMealPeriod.Normalize(line.Contains('晚') ? "晚" : line.Contains('中') || line.Contains('午') ? "中" : line.Contains('早') ? "早" : fallback);
}

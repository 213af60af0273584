/*
 * Holds rule-match records, a parse result paired with its hits, and enum values with display
 * names.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record MenuRuleHit(Guid Id, Guid RuleId, string RuleName, string Input, string Result, DateTime MatchedAt);

public sealed record MenuRuleTestResult(ParsedMenuText Parsed, IReadOnlyList<MenuRuleHit> Hits);

public sealed record MenuRuleOption<T>(T Value, string Name) where T : struct, Enum;

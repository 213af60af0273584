/*
 * Supplies the built-in menu rules: two name lists of dishes exempt from numbering, and ten
 * recognition rules that read room, meal period, price and guest count from header lines. Each
 * built-in id is an MD5 hash of a fixed prefix, the action or match mode, and the match text. The
 * same rule therefore gets the same Guid on every run, and IsBuiltIn recognizes built-ins by
 * recomputing those ids.
 */
using System.Text;
using System.Security.Cryptography;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>菜单规则内置基线。</summary>
public static class MenuRuleDefaults
{
    public static readonly IReadOnlyList<string> BuiltInNumberingExclusions = ["精美六味碟", "餐前时令水果盘"];
    public static readonly IReadOnlyList<string> AdditionalBuiltInNumberingExclusions = ["精美二味冷菜", "精美三味冷菜", "精美四味冷菜", "精美六味冷菜", "餐前时令整果", "餐前时令水果（位上）", "餐前时令水果盘"];
    /// <summary>
    /// The enum is concatenated by its member name, so renaming a MenuRuleMatchMode member changes
    /// every id derived from it.
    /// </summary>
    public static Guid LegacyNumberingRuleId(MenuRuleMatchMode mode, string matchContent)
        => new(MD5.HashData(Encoding.UTF8.GetBytes("menu-rule:number-exclusion:" + mode + ":" + matchContent)));

    /// <summary>
    /// A new list is built on each read. Lower Priority is tried first within an action, so "元/位"
    /// (10) is tried before "元" (20).
    /// </summary>
    public static IReadOnlyList<MenuRule> BuiltInRecognitionRules => [
        Recognition("包厢-外出", "外出", MenuRuleAction.WriteRoom, 10),
        Recognition("包厢-大厅", "大厅", MenuRuleAction.WriteRoom, 20),
        Recognition("包厢-会议室", "会议室", MenuRuleAction.WriteRoom, 30),
        Recognition("餐别-早餐", "早餐", MenuRuleAction.WriteMealPeriod, 10),
        Recognition("餐别-午餐", "午餐", MenuRuleAction.WriteMealPeriod, 20),
        Recognition("餐别-晚餐", "晚餐", MenuRuleAction.WriteMealPeriod, 30),
        Recognition("餐标-元位", "元/位", MenuRuleAction.ExtractMealPrice, 10),
        Recognition("餐标-元", "元", MenuRuleAction.ExtractMealPrice, 20),
        Recognition("人数-位", "位", MenuRuleAction.ExtractGuestCount, 10),
        Recognition("人数-人", "人", MenuRuleAction.ExtractGuestCount, 20),
    ];

    public static Guid BuiltInRecognitionRuleId(MenuRuleAction action, string matchContent)
        => new(MD5.HashData(Encoding.UTF8.GetBytes("menu-rule:recognition:" + action + ":" + matchContent)));

    /// <summary>创建内置识别规则。</summary>
    private static MenuRule Recognition(string name, string match, MenuRuleAction action, int priority)
        => new() { Id = BuiltInRecognitionRuleId(action, match), Name = name, Category = MenuRuleCategory.SingleMeal, IsEnabled = true, MatchContent = match, MatchMode = MenuRuleMatchMode.Contains, Action = action, Priority = priority };

    /// <summary>
    /// An exclusion counts as built-in only when it is Exact, its text is in either list ignoring
    /// case, and its id equals the hash of its stored text. A recognition rule counts when its id
    /// equals any built-in id.
    /// </summary>
    public static bool IsBuiltIn(MenuRule rule) => rule.Action == MenuRuleAction.ExcludeNumbering && rule.MatchMode == MenuRuleMatchMode.Exact && (BuiltInNumberingExclusions.Contains(rule.MatchContent, StringComparer.OrdinalIgnoreCase) || AdditionalBuiltInNumberingExclusions.Contains(rule.MatchContent, StringComparer.OrdinalIgnoreCase)) && rule.Id == LegacyNumberingRuleId(rule.MatchMode, rule.MatchContent)
        || BuiltInRecognitionRules.Any(item => item.Id == rule.Id);
}

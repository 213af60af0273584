/*
 * Maps shorthand meal-period labels onto the canonical constants and passes any other trimmed text
 * through unchanged.
 */
namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuMealPeriod
{
    public const string Lunch = "中餐";
    public const string Dinner = "晚餐";
    public const string Breakfast = "早餐";
    public const string Supper = "夜宵";

    public static string Normalize(string value)
    {
        return value?.Trim() switch
        {
            "中" or "午" or "午宴" or "午餐" => Lunch,
            "晚" or "晚宴" => Dinner,
            "早" => Breakfast,
            "无" => string.Empty,
            var text => text ?? string.Empty,
        };
    }
}

/*
 * Compares two menu records. Header fields are rendered to strings and checked for exact equality,
 * and dishes are matched by a normalized name and classed as added, removed, unchanged or
 * modified. CompareAll bundles both lists into one result.
 */
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuComparisonService
{
    public static MenuComparisonResult CompareAll(MenuRecord left, MenuRecord right) => new(CompareFields(left, right), Compare(left, right));
    public static IReadOnlyList<MenuDishDifference> Compare(MenuRecord left, MenuRecord right)
    {
        // When several dishes normalize to the same key, only the first is kept and later
        // duplicates drop out of the comparison.
        var leftMap = left.Dishes.GroupBy(x => Key(x.DishName)).ToDictionary(x => x.Key, x => x.First());
        var rightMap = right.Dishes.GroupBy(x => Key(x.DishName)).ToDictionary(x => x.Key, x => x.First());
        // The union of keys from both menus is sorted, so the result follows key order rather than
        // the order of either menu.
        return leftMap.Keys.Union(rightMap.Keys).OrderBy(x => x).Select(key =>
        {
            leftMap.TryGetValue(key, out var a);
            rightMap.TryGetValue(key, out var b);
            // A dish found only in the right menu is Added and one found only in the left menu is
            // Removed.
            var state = a is null ? MenuDifferenceState.Added : b is null ? MenuDifferenceState.Removed : Same(a, b) ? MenuDifferenceState.Unchanged : MenuDifferenceState.Modified;
            // When a is null the key can only have come from rightMap, so b is set here.
            return new MenuDishDifference((a?.DishName ?? b!.DishName).Trim(), state, a, b);
        }).ToList();
    }
    private static IReadOnlyList<MenuFieldDifference> CompareFields(MenuRecord left, MenuRecord right)
    {
        (string Name, string? L, string? R)[] values =
        {
            ("菜单名称", left.Name, right.Name),
            ("菜单类型", left.MenuType.ToString(), right.MenuType.ToString()),
            ("客户或团队", left.CustomerName, right.CustomerName),
            ("人数", left.GuestCount.ToString(), right.GuestCount.ToString()),
            ("总金额", left.TotalPrice?.ToString(), right.TotalPrice?.ToString()),
            ("人均餐标", left.PricePerPerson?.ToString(), right.PricePerPerson?.ToString()),
            ("餐次数", left.MealCount.ToString(), right.MealCount.ToString()),
            ("日期", left.UseDate?.ToString("yyyy-MM-dd"), right.UseDate?.ToString("yyyy-MM-dd")),
            ("时间", left.UseTime, right.UseTime),
            ("地点", left.Location, right.Location),
            ("备注", left.Notes, right.Notes),
        };
        // Ordinal comparison: two nulls count as Unchanged, but null against an empty string counts as
        // Modified.
        return values.Select(x => new MenuFieldDifference(x.Name, x.L, x.R, string.Equals(x.L, x.R, StringComparison.Ordinal) ? MenuDifferenceState.Unchanged : MenuDifferenceState.Modified)).ToList();
    }
    private static string Key(string value) => string.Join(' ', value.Replace('　', ' ').Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    /// <summary>
    /// DishName is left out because matching keys already paired the dishes; Notes uses ordinal
    /// string equality.
    /// </summary>
    private static bool Same(MenuDish a, MenuDish b) => a.Category == b.Category && a.Quantity == b.Quantity && a.Unit == b.Unit && a.Notes == b.Notes;
}

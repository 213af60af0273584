/*
 * Aggregates dishes across menus into per-dish totals: dish lines are grouped by trimmed name
 * ignoring case and sorted by name, and each row gets a weighted count plus one source label per
 * occurrence, built by FormatSource.
 */
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuSelectionStatisticsService
{
    public static MenuSelectionStatisticsResult Build(IEnumerable<MenuRecord> menus)
    {
        var rows = menus
            .SelectMany(menu => menu.Dishes
                .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
                .Select(dish => new { Menu = menu, Dish = dish }))
            .GroupBy(item => item.Dish.DishName.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new MenuSelectionStatisticsRow(
                group.First().Dish.DishName.Trim(),
                group.Sum(item => (item.Dish.Quantity <= 0 ? 1m : item.Dish.Quantity) * Math.Max(1, item.Menu.TableCount)),
                group.Select(item => FormatSource(item.Menu)).ToList()))
            .ToList();

        return new MenuSelectionStatisticsResult(menus.Count(), rows);
    }

    private static string FormatSource(MenuRecord menu)
    {
        var entry = !string.IsNullOrWhiteSpace(menu.MenuNumber) ? menu.MenuNumber.Trim() : menu.Location.Trim();
        if (string.IsNullOrWhiteSpace(entry))
        {
            entry = "未填写";
        }

        var guests = menu.GuestCount > 0 ? $"{menu.GuestCount}位" : "未填写人数";
        var tables = Math.Max(1, menu.TableCount);
        // A single table leaves off the suffix, giving "A1/10位" against "A1/10位*3桌" for three
        // tables.
        return tables <= 1 ? $"{entry}/{guests}" : $"{entry}/{guests}*{tables}桌";
    }
}

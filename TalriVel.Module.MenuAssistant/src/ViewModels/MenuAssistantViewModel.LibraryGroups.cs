/*
 * Filters the loaded library menus into a visible list and regroups them for display.
 * RefreshVisibleMenuLibrary applies the type, search, date, guest and price filters. It expands
 * each multi-meal menu into one card per meal plan and reapplies the earlier selection. It then
 * fills MenuLibraryRecords and MenuLibraryGroups. BuildUndatedLibraryGroups handles the undated
 * view, while IsMultiMealMenu and GetLibrarySortDate decide expansion and ordering.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows;
using TalriVel.Core.Models;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    private void RefreshVisibleMenuLibrary()
    {
        NumericRange? guestRange = BuildRange(MenuLibraryGuestMinimumText, MenuLibraryGuestMaximumText);
        NumericRange? priceRange = BuildRange(MenuLibraryPriceMinimumText, MenuLibraryPriceMaximumText);
        // The keys are taken from the current records before the list is rebuilt, so selection is
        // restored by source menu and meal index rather than by object identity.
        HashSet<(Guid SourceMenuId, int? MealIndex)> selectedLibraryKeys = MenuLibraryRecords
            .Where(x => x.IsSelected)
            .Select(x => (GetLibrarySourceMenuId(x), x.LibraryMealIndex))
            .ToHashSet();
        // The undated mode keeps only undated menus, and every other mode drops undated and Budget
        // menus. Unknown type strings pass the switch unfiltered. Sorting puts the newest first
        // and undated last, since null sorts as MinValue. Guest and price ranges are checked after
        // expansion, so each meal card is judged on its own counts. When a price range is set, a
        // card without the chosen price is excluded.
        List<MenuRecord> visible = [.. _librarySource
            .Where(x => SelectedLibraryMenuType == "UndatedPreplan" ? IsUndatedMenu(x) : !IsUndatedMenu(x) && x.MenuType != MenuType.Budget)
            .Where(x => SelectedLibraryMenuType switch
            {
                "MultiMeal" => IsMultiMealMenu(x),
                "All" or "UndatedPreplan" => true,
                _ => true
            })
            .Where(x => MatchesLibrarySearch(x, MenuLibrarySearchKeyword))
            .Where(x => MenuLibraryDate is null || GetLibrarySortDate(x)?.Date == MenuLibraryDate.Value.Date)
            .OrderByDescending(x => GetLibrarySortDate(x) ?? DateTime.MinValue)
            .ThenBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .SelectMany(x => IsMultiMealMenu(x)
                ? x.MealPlans.OrderBy(plan => plan.MealIndex).Select(plan => CreateMultiMealLibraryCard(x, plan))
                : [x])
            .Where(x => guestRange is null || guestRange.Matches(x.GuestCount))
            .Where(x => priceRange is null
                || (SelectedMenuLibraryPriceFilterMode.Value == MenuLibraryPriceFilterMode.PerPerson
                    ? x.PricePerPerson.HasValue && priceRange.Matches(x.PricePerPerson.Value)
                    : x.TotalPrice.HasValue && priceRange.Matches(x.TotalPrice.Value)))];
        foreach (MenuRecord menu in visible)
        {
            // For example, if meal 2 of a set was ticked, the new card with the same source id and
            // index 2 comes back ticked. Cards that were filtered out simply drop from the
            // selection.
            menu.IsSelected = selectedLibraryKeys.Contains((GetLibrarySourceMenuId(menu), menu.LibraryMealIndex));
        }

        Replace(MenuLibraryRecords, visible);
        // The team view makes one group per source set, ordered by first date, then earliest
        // creation, then id. The default view groups by calendar day, newest first, then by
        // normalized meal period. Inside each period, a null meal index sorts as 0.
        var groups = IsUndatedLibrarySelected
            ? BuildUndatedLibraryGroups(visible)
            : IsMultiMealLibrarySelected && IsMultiMealLibraryTeamView
            ? [.. visible
                .GroupBy(menu => GetLibrarySourceMenuId(menu))
                .OrderByDescending(team => GetLibraryGroupFirstDate(team))
                .ThenBy(team => team.Min(menu => menu.CreatedAt))
                .ThenBy(team => team.Key)
                .Select(team => new MenuLibraryDateGroup(
                    GetLibraryGroupFirstDate(team),
                    [
                        new MenuLibraryMealGroup(
                            "全部餐次",
                            team.OrderBy(x => x.LibraryMealIndex).ThenBy(x => x.CreatedAt).ToList())
                    ],
                    team.First().LibrarySetName))]
            : visible
                .GroupBy(x => x.UseDate?.Date)
                .OrderByDescending(x => x.Key ?? DateTime.MinValue)
                .Select(date => new MenuLibraryDateGroup(
                    date.Key,
                    [
                        .. date
                            .GroupBy(x => NormalizeMealPeriod(x.MealPeriod))
                            .OrderBy(x => x.Key)
                            .Select(meal => new MenuLibraryMealGroup(
                                meal.Key,
                                meal.OrderBy(x => x.LibraryMealIndex ?? 0).ThenBy(x => x.CreatedAt).ThenBy(x => GetLibrarySourceMenuId(x)).ToList()))
                    ],
                    string.Empty))
                .ToList();
        // Display options are applied only to per-set groups; date groups keep their defaults.
        foreach (MenuLibraryDateGroup group in groups.Where(group => group.IsTeamGroup))
        {
            ApplyLibraryDisplayOptions(group);
        }

        // Card heights are set before the groups are published, so the new collection already
        // carries them.
        UpdateLibraryCardHeights(groups);
        Replace(MenuLibraryGroups, groups);
    }

    private static List<MenuLibraryDateGroup> BuildUndatedLibraryGroups(IReadOnlyList<MenuRecord> menus)
    {
        List<MenuLibraryDateGroup> groups = [];
        List<MenuRecord> singleMenus = [.. menus.Where(menu => !menu.IsMultiMealLibraryCard)];
        // The group is added only when non-empty, so the undated view never shows an empty
        // single-menu block.
        if (singleMenus.Count > 0)
        {
            groups.Add(new MenuLibraryDateGroup(
                null,
                [
                    .. singleMenus
                        .GroupBy(menu => NormalizeMealPeriod(menu.MealPeriod))
                        .OrderBy(group => group.Key)
                        .Select(group => new MenuLibraryMealGroup(group.Key, group.ToList()))
                ],
                string.Empty));
        }

        // Each set falls back to the card's own Id when it has no source id. Sets are ordered by
        // that Guid, and each group is titled with its first card's set name.
        groups.AddRange(menus
            .Where(menu => menu.IsMultiMealLibraryCard)
            .GroupBy(menu => menu.LibrarySourceMenuId ?? menu.Id)
            .OrderBy(group => group.Key)
            .Select(team => new MenuLibraryDateGroup(
                null,
                [
                    new MenuLibraryMealGroup(
                        "全部餐次",
                        [.. team.OrderBy(menu => menu.LibraryMealIndex)])
                ],
                team.First().LibrarySetName)));
        return groups;
    }

    /// <summary>
    /// Both checks are needed: with MealCount above 1 but no plans, expansion would yield no cards
    /// and the menu would vanish.
    /// </summary>
    private static bool IsMultiMealMenu(MenuRecord menu)
        => menu.MealCount > 1 && menu.MealPlans.Count > 0;

    /// <summary>
    /// A multi-meal menu dates by its lowest-index meal plan. If that plan has no date, the menu's
    /// own UseDate is used.
    /// </summary>
    private static DateTime? GetLibrarySortDate(MenuRecord menu)
        => !IsMultiMealMenu(menu)
            ? menu.UseDate
            : menu.MealPlans.OrderBy(plan => plan.MealIndex).FirstOrDefault()?.UseDate ?? menu.UseDate;
}

/*
 * Small immutable records that carry option choices, navigation entries, library menus grouped by
 * meal period, print preview rows and import history.
 */
using System.Text.Json.Serialization;

namespace TalriVel.Module.MenuAssistant.Models;

public sealed record MenuTypeOption(MenuType Value, string Name);
public sealed record MenuAssistantNavigationItem(string Group, string Title, string Key, int TabIndex, string? EmbeddedPage = null, bool ShowGroup = false);
public sealed record MenuLibraryMealGroup(string MealPeriod, IReadOnlyList<MenuRecord> Menus)
{
    /// <summary>
    /// True only when the group has menus and all of them are selected, so an empty group reads as
    /// unselected; JsonIgnore keeps this derived value out of serialized output.
    /// </summary>
    [JsonIgnore] public bool IsSelected => Menus.Count > 0 && Menus.All(x => x.IsSelected);
}
public sealed record MenuLibraryPriceFilterModeOption(MenuLibraryPriceFilterMode Value, string Name);
public sealed record StatisticsPrintPreviewRow(string Name, string Quantity, string Source);
public sealed record MenuImportHistoryEntry(string FileName, DateTime ImportedAt, string MenuType, int Success, int Warnings, bool Corrected);

/*
 * Computes the menu assistant's derived, read-only view state from other view-model data: editor
 * header text and layout width, library and editor mode flags, print preview sizing and paging,
 * import candidate groups, and relative date labels. Most members are getters that recompute on
 * every read from the editor, catalog, import and preview collections. The one stored value is the
 * escort marker meal, which raises its own change notice. The local and cloud data source
 * properties map two radio-style booleans onto the single UseCloudDataSource flag.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;
using TalriVel.Module.MenuAssistant.Views;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    public MenuMealPlan? MultiMealEscortMarkerMeal
    {
        get => _multiMealEscortMarkerMeal;
        // The setter is private and raises the change notice by hand after storing the value.
        private set
        {
            _multiMealEscortMarkerMeal = value;
            OnPropertyChanged(nameof(MultiMealEscortMarkerMeal));
        }
    }

    public string MultiMealEscortDishSelectionSummary =>
        $"已选 {MultiMealEscortDishChoices.Count(choice => choice.IsSelected)} 道";
    public bool IsFixedMenuLibraryCardHeight => MenuLibraryCardHeightMode == "固定";
    public string MenuLibraryCardHeightButtonLabel => IsFixedMenuLibraryCardHeight ? "自适应高度" : "固定高度";
    public bool IsMultiMealLibrarySelected => SelectedLibraryMenuType == "MultiMeal";
    public bool IsUndatedLibrarySelected => SelectedLibraryMenuType == "UndatedPreplan";
    public bool IsLibraryTeamView => IsMultiMealLibrarySelected || IsUndatedLibrarySelected;
    public bool IsMultiMealLibraryTeamView => MultiMealLibraryViewMode == "Team";
    public bool IsMultiMealLibraryDateView => MultiMealLibraryViewMode == "Date";
    public bool IsDishAnnotationReadOnly => !IsDishAnnotationEditingEnabled;
    public string EditorDishNumberDisplay => BuildEditorDishNumberDisplay(MenuText);
    public string EditorHeaderDisplay
    {
        get
        {
            // Drops null or blank parts before joining with two spaces, so a missing date leaves
            // just the trimmed meal period.
            var dateAndMeal = string.Join("  ", new[]
                {
                    Editor.UseDate?.ToString("M月d日"),
                    Editor.MealPeriod?.Trim()
                }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            // A non-blank menu number takes priority, and the trimmed location is used only when
            // it is blank.
            var teamOrPreplan = !string.IsNullOrWhiteSpace(Editor.MenuNumber)
                ? Editor.MenuNumber.Trim()
                : Editor.Location.Trim();
            var priceText = Editor.PriceMode == PriceMode.PerPerson
                ? Editor.PricePerPerson
                : Editor.TotalPrice;

            // The price is rounded to whole yuan with midpoints going away from zero, so 88.5 per
            // person gives "89元/位" and a total of 1200 gives "1200元". A guest count of zero or
            // less is left out.
            var guestAndPrice = string.Join("  ", new[]
                {
                    Editor.GuestCount > 0 ? $"{Editor.GuestCount}位" : string.Empty,
                    priceText.HasValue ? $"{decimal.Round(priceText.Value, 0, MidpointRounding.AwayFromZero):0}元{(Editor.PriceMode == PriceMode.PerPerson ? "/位" : string.Empty)}" : string.Empty
                }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            // The table count appears only when there is more than one table.
            var tables = Editor.TableCount > 1 ? $"{Editor.TableCount}桌" : string.Empty;

            // All four parts are always joined, so an empty part still leaves a blank line and
            // keeps the header at a fixed four lines.
            return string.Join(Environment.NewLine, new[]
            {
                dateAndMeal,
                teamOrPreplan,
                guestAndPrice,
                tables
            });
        }
    }

    public double EditorHeaderSeparatorWidth
    {
        get
        {
            // Uses the longest trimmed dish name, or 12 when no dish has a name. For example, 8
            // characters gives (8+4)*16 = 192, and no names gives 256. Names of 7 characters or
            // fewer clamp up to 180, and names of 33 or more clamp down to 580.
            var longestDishNameLength = EditorDishes
                .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
                .Select(dish => dish.DishName.Trim().Length)
                .DefaultIfEmpty(12)
                .Max();

            return Math.Clamp((longestDishNameLength + 4) * 16d, 180d, 580d);
        }
    }

    /// <summary>
    /// Scales a base page width of 630 by the zoom percentage, so 150% gives 945.
    /// </summary>
    public double PrintPreviewDisplayWidth => 630d * PrintPreviewZoomPercent / 100d;

    public double PrintPreviewDisplayHeight => 891d * PrintPreviewZoomPercent / 100d;

    /// <summary>
    /// Blank and non-blank warnings split the candidates, so each candidate lands in exactly one of
    /// these two lists.
    /// </summary>
    public IEnumerable<MenuImportCandidate> NormalImportCandidates =>
        ImportCandidates.Where(x => string.IsNullOrWhiteSpace(x.Warnings));

    public IEnumerable<MenuImportCandidate> AbnormalImportCandidates =>
        ImportCandidates.Where(x => !string.IsNullOrWhiteSpace(x.Warnings));

    public object? BudgetMenuWorkspaceView => _budgetMenuWorkspace?.View;

    public string TodayDateLabel => DateTime.Today.ToString("M月d日");

    public string TomorrowDateLabel => DateTime.Today.AddDays(1).ToString("M月d日");

    public string DayAfterTomorrowDateLabel => DateTime.Today.AddDays(2).ToString("M月d日");

    public string ThirdDayDateLabel => DateTime.Today.AddDays(3).ToString("M月d日");

    public int PendingIngredientCount => Catalog.Count(x => x.NeedsIngredientReview);

    public bool IsLocalDataSource
    {
        get => !UseCloudDataSource;
        // Only true writes the flag, so a bound radio button that becomes unchecked does not
        // switch the source back.
        set
        {
            if (value)
            {
                UseCloudDataSource = false;
            }
        }
    }

    public bool IsCloudDataSource
    {
        get => UseCloudDataSource;
        set
        {
            if (value)
            {
                UseCloudDataSource = true;
            }
        }
    }

    public bool IsFastFoodMode => SelectedMenuType == MenuType.FastFood;

    public bool IsMultiMealMode => _activeSchedulingMode == MenuSchedulingEditorMode.MultiMeal;

    public string EditorMealPriceUnitLabel =>
        Editor.PriceMode == PriceMode.PerPerson
            ? "元/位"
            : "元";

    public string EditorMealPriceHeaderLabel =>
        $"餐标 - {EditorMealPriceUnitLabel}";

    /// <summary>
    /// The index is clamped to the page range, so a stale index shows the nearest valid page
    /// instead of throwing.
    /// </summary>
    public WorkspacePrintPage? CurrentPrintPreviewPage =>
        PrintPreviewPages.Count == 0
            ? null
            : PrintPreviewPages[Math.Clamp(PrintPreviewPageIndex, 0, PrintPreviewPages.Count - 1)];

    /// <summary>
    /// Shows a one-based page number next to the total page count.
    /// </summary>
    public string PrintPreviewPageLabel => PrintPreviewPages.Count == 0
        ? "暂无预览"
        : $"第 {PrintPreviewPageIndex + 1} 页 / 共 {PrintPreviewPages.Count} 页";

    public bool IsStatisticsPrintPreviewPage => IsStatisticsPage(CurrentPrintPreviewPage);

    /// <summary>
    /// This and the rows property each parse the current page content again on every read.
    /// </summary>
    public string CurrentStatisticsPrintSummary => ParseStatisticsPrintContent(CurrentPrintPreviewPage?.Content).MenuName;

    public IReadOnlyList<StatisticsPrintPreviewRow> CurrentStatisticsPrintRows => ParseStatisticsPrintContent(CurrentPrintPreviewPage?.Content).Rows;


    /// <summary>
    /// Text from the selected previous menu wins, and the pasted reference text is used only when
    /// that is null.
    /// </summary>
    public string? PreviousMenuReferenceText =>
        SelectedPreviousMenu?.StructuredDisplayText
        ?? PastedMenuReferenceText;

    public bool HasPreviousMenuReference => !string.IsNullOrWhiteSpace(PreviousMenuReferenceText);
}

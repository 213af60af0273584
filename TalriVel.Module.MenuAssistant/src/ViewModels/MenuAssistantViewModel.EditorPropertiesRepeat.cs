/*
 * Holds the bindable state of the menu assistant view model: the meal editor inputs, tab and
 * dish/menu selection, search filters, catalog and team editors, rule-test text and customer
 * editing. Each partial property gets its body from the CommunityToolkit.Mvvm source generator,
 * which stores the value in a backing field and raises property-change notifications so bound
 * views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// For each property here, the generator also emits partial OnXxxChanging and OnXxxChanged
    /// hooks that other parts of this class can implement to react to edits.
    /// </summary>
    [ObservableProperty]
    public partial MultiMealTemplateOption? SelectedMultiMealShortcutTemplate { get; set; }

    [ObservableProperty]
    public partial bool IsMultiMealEscortMarkerOpen { get; set; }

    /// <summary>
    /// These editor count and price inputs are strings, so bound text boxes keep exactly what the
    /// user typed.
    /// </summary>
    [ObservableProperty]
    public partial string EditorGuestCountText { get; set; }

    [ObservableProperty]
    public partial string EditorEscortGuestCountText { get; set; }

    [ObservableProperty]
    public partial string EditorMealPriceText { get; set; }

    [ObservableProperty]
    public partial string EditorActualMealPriceText { get; set; }

    [ObservableProperty]
    public partial int SelectedTabIndex { get; set; }

    [ObservableProperty]
    public partial DashboardSummary Summary { get; set; }

    [ObservableProperty]
    public partial MenuRecord Editor { get; set; }

    /// <summary>
    /// Nullable, so the meal price can hold no value at all.
    /// </summary>
    [ObservableProperty]
    public partial decimal? EditorMealPrice { get; set; }

    [ObservableProperty]
    public partial MenuDish? SelectedDish { get; set; }

    /// <summary>
    /// Setting the same value again raises no notification, because the generated setter first
    /// compares against EqualityComparer&lt;T&gt;.Default.
    /// </summary>
    [ObservableProperty]
    public partial MenuRecord? SelectedMenu { get; set; }

    [ObservableProperty]
    public partial string SearchKeyword { get; set; }

    /// <summary>
    /// The numeric, type and scope filters below sit beside the keyword strings; the nullable ones
    /// can be left without a value.
    /// </summary>
    [ObservableProperty]
    public partial int? SearchGuests { get; set; }

    [ObservableProperty]
    public partial decimal? SearchTotal { get; set; }

    [ObservableProperty]
    public partial decimal? SearchPerPerson { get; set; }

    [ObservableProperty]
    public partial int? SearchMeals { get; set; }

    [ObservableProperty]
    public partial MenuType? SearchType { get; set; }

    [ObservableProperty]
    public partial string SearchDish { get; set; }

    [ObservableProperty]
    public partial string SearchLocation { get; set; }

    [ObservableProperty]
    public partial MenuDateScope SearchDateScope { get; set; }

    [ObservableProperty]
    public partial int ReminderDays { get; set; }

    [ObservableProperty]
    public partial DishCatalogItem CatalogEditor { get; set; }

    [ObservableProperty]
    public partial TeamMenuGroup TeamEditor { get; set; }

    [ObservableProperty]
    public partial DateTime? TeamCopyStartDate { get; set; }

    [ObservableProperty]
    public partial string MenuText { get; set; }

    [ObservableProperty]
    public partial string RuleTestInput { get; set; }

    [ObservableProperty]
    public partial string RuleTestResult { get; set; }

    [ObservableProperty]
    public partial string RuleTestHitsDisplay { get; set; }

    [ObservableProperty]
    public partial CustomerPreference? SelectedCustomer { get; set; }

    [ObservableProperty]
    public partial CustomerPreference CustomerEditor { get; set; }

    [ObservableProperty]
    public partial CustomerPreference? SelectedCustomerRecord { get; set; }

    [ObservableProperty]
    public partial string CustomerSearchKeyword { get; set; }
}

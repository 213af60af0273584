/*
 * Holds one editable meal entry of a budget menu as an observable object for data binding. Each
 * source property's generated On...Changed hook also raises change notifications for the computed
 * properties that read it, such as DisplayTitle, EditableContent, HasEscortMeal and the text
 * wrappers. The Generated... properties keep a snapshot that CaptureGeneratedDefaults takes from
 * the current values, and that method also clears all six override flags. The string wrappers
 * parse user input and fall back to 0 or null instead of throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriVel.Module.BudgetMenu.Models;

public sealed partial class BudgetMealEditor : ObservableObject
{
    /// <summary>
    /// Id and DayId each get a fresh random Guid per instance unless assigned, so two meals share a
    /// DayId only if a caller sets it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid DayId { get; set; } = Guid.NewGuid();

    [ObservableProperty]
    private int _sequence;

    [ObservableProperty]
    private DateTime _useDate = DateTime.Today;

    [ObservableProperty]
    private string _mealPeriod = "中餐";

    [ObservableProperty]
    private string _diningLocation = string.Empty;

    [ObservableProperty]
    private int _guestCount;

    [ObservableProperty]
    private int _tableCount = 1;

    [ObservableProperty]
    private decimal? _mealStandard;

    [ObservableProperty]
    private BudgetMealStandardUnit _mealStandardUnit;

    [ObservableProperty]
    private decimal? _actualMealStandard;

    [ObservableProperty]
    private string _menuText = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private string _escortDishLines = string.Empty;

    [ObservableProperty]
    private string _escortLocation = string.Empty;

    [ObservableProperty]
    private int _escortGuestCount;

    [ObservableProperty]
    private bool _useDateOverridden;

    [ObservableProperty]
    private bool _mealPeriodOverridden;

    [ObservableProperty]
    private bool _diningLocationOverridden;

    [ObservableProperty]
    private bool _guestCountOverridden;

    [ObservableProperty]
    private bool _tableCountOverridden;

    [ObservableProperty]
    private bool _mealStandardOverridden;

    /// <summary>
    /// When true, DisplayTitle shows only the sequence part and omits the month-day prefix taken
    /// from UseDate.
    /// </summary>
    [ObservableProperty]
    private bool _suppressUseDate;

    public DateTime GeneratedUseDate { get; set; }

    public string GeneratedMealPeriod { get; set; } = "中餐";

    public string GeneratedDiningLocation { get; set; } = string.Empty;

    public int GeneratedGuestCount { get; set; }

    public int GeneratedTableCount { get; set; } = 1;

    public decimal? GeneratedMealStandard { get; set; }

    /// <summary>
    /// True when any of the six flags is set; each flag's change hook below re-raises this property
    /// so bound views refresh.
    /// </summary>
    public bool HasManualOverrides =>
        UseDateOverridden ||
        MealPeriodOverridden ||
        DiningLocationOverridden ||
        GuestCountOverridden ||
        TableCountOverridden ||
        MealStandardOverridden;

    public string MealStandardUnitLabel => BudgetMealStandardUnits.Label(MealStandardUnit);

    public string DisplayTitle => SuppressUseDate
        ? $"第{Sequence}餐"
        : $"{UseDate:M月d日} 第{Sequence}餐";

    public string GuestCountText
    {
        get => GuestCount > 0 ? GuestCount.ToString() : string.Empty;
        // Blank, non-numeric or negative input stores 0, and the getter shows 0 as empty text, so
        // "-3" and "abc" both end up as an empty box. A null value trims to null, TryParse fails,
        // and the count also becomes 0.
        set => GuestCount = int.TryParse(value?.Trim(), out var n) && n >= 0 ? n : 0;
    }

    public string MealStandardText
    {
        // The "0.##" format drops trailing zeros, so 12.50 shows as "12.5" and 12.00 as "12".
        get => MealStandard?.ToString("0.##") ?? string.Empty;
        // Unlike the count wrappers, invalid or negative input clears the standard to null rather
        // than setting it to 0.
        set => MealStandard = decimal.TryParse(value?.Trim(), out var n) && n >= 0 ? n : null;
    }

    /// <summary>
    /// A location with non-whitespace text is enough on its own, even when the escort guest count
    /// is 0.
    /// </summary>
    public bool HasEscortMeal =>
        EscortGuestCount > 0 || !string.IsNullOrWhiteSpace(EscortLocation);

    public string EscortSummary =>
        !HasEscortMeal
            ? string.Empty
            : BudgetMealText.BuildEscortFooter(EscortLocation, EscortGuestCount);

    public string EscortGuestCountText
    {
        get => EscortGuestCount > 0 ? EscortGuestCount.ToString() : string.Empty;
        set => EscortGuestCount = int.TryParse(value?.Trim(), out var n) && n >= 0 ? n : 0;
    }

    /// <summary>
    /// The getter returns only MenuText, yet the date, period, location, count, table, standard,
    /// unit and suppress hooks all re-raise this property, so bindings re-read it whenever those
    /// fields change.
    /// </summary>
    public string EditableContent
    {
        get => MenuText;
        set => MenuText = value ?? string.Empty;
    }

    /// <summary>
    /// Copies the current values into the Generated... snapshot and resets the override flags. Each
    /// flag that actually changes raises HasManualOverrides, which becomes false afterwards.
    /// </summary>
    public void CaptureGeneratedDefaults()
    {
        GeneratedUseDate = UseDate;
        GeneratedMealPeriod = MealPeriod;
        GeneratedDiningLocation = DiningLocation;
        GeneratedGuestCount = GuestCount;
        GeneratedTableCount = TableCount;
        GeneratedMealStandard = MealStandard;
        // The chained assignment sets all six flags to false in one statement.
        UseDateOverridden =
            MealPeriodOverridden =
            DiningLocationOverridden =
            GuestCountOverridden =
            TableCountOverridden =
            MealStandardOverridden = false;
    }

    partial void OnSequenceChanged(int value) => OnPropertyChanged(nameof(DisplayTitle));

    partial void OnUseDateChanged(DateTime value)
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(EditableContent));
    }

    partial void OnMealPeriodChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(EditableContent));
    }

    partial void OnDiningLocationChanged(string value) => OnPropertyChanged(nameof(EditableContent));

    partial void OnGuestCountChanged(int value)
    {
        OnPropertyChanged(nameof(GuestCountText));
        OnPropertyChanged(nameof(EditableContent));
    }

    partial void OnTableCountChanged(int value) => OnPropertyChanged(nameof(EditableContent));

    partial void OnMealStandardChanged(decimal? value)
    {
        OnPropertyChanged(nameof(MealStandardText));
        OnPropertyChanged(nameof(EditableContent));
    }

    partial void OnMealStandardUnitChanged(BudgetMealStandardUnit value)
    {
        OnPropertyChanged(nameof(MealStandardUnitLabel));
        OnPropertyChanged(nameof(EditableContent));
    }

    partial void OnMenuTextChanged(string value) => OnPropertyChanged(nameof(EditableContent));

    /// <summary>
    /// Escort fields do not re-raise EditableContent. They refresh only the escort-related computed
    /// properties.
    /// </summary>
    partial void OnEscortLocationChanged(string value)
    {
        OnPropertyChanged(nameof(HasEscortMeal));
        OnPropertyChanged(nameof(EscortSummary));
    }

    partial void OnEscortGuestCountChanged(int value)
    {
        OnPropertyChanged(nameof(EscortGuestCountText));
        OnPropertyChanged(nameof(HasEscortMeal));
        OnPropertyChanged(nameof(EscortSummary));
    }

    partial void OnUseDateOverriddenChanged(bool value) => OnPropertyChanged(nameof(HasManualOverrides));

    partial void OnMealPeriodOverriddenChanged(bool value) => OnPropertyChanged(nameof(HasManualOverrides));

    partial void OnDiningLocationOverriddenChanged(bool value) => OnPropertyChanged(nameof(HasManualOverrides));

    partial void OnGuestCountOverriddenChanged(bool value) => OnPropertyChanged(nameof(HasManualOverrides));

    partial void OnTableCountOverriddenChanged(bool value) => OnPropertyChanged(nameof(HasManualOverrides));

    partial void OnMealStandardOverriddenChanged(bool value) => OnPropertyChanged(nameof(HasManualOverrides));

    /// <summary>
    /// Toggling the flag changes DisplayTitle's format, so both the title and the content bindings
    /// are refreshed.
    /// </summary>
    partial void OnSuppressUseDateChanged(bool value)
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(EditableContent));
    }
}

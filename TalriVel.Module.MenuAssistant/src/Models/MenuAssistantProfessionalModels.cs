/*
 * Holds the rules for pricing and the escort section of multi-meal plans, plus a bindable dish
 * choice whose selection state the UI can watch. The static helpers decide whether the escort
 * section applies and build its footer line. They also turn a per-person price into a total, copy
 * header values into a meal plan, resolve stored library prices, and mark selected dish lines with
 * a star.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriVel.Module.MenuAssistant.Models;

public sealed partial class MenuEscortDishChoice : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public IsSelected property that raises PropertyChanged, which is why
    /// the class is partial.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
    public string DishLine { get; init; } = string.Empty;
}

public static class MultiMealSchedulingRules
{
    /// <summary>
    /// Disabled only when guestCount is zero or negative and location is null or blank.
    /// </summary>
    public static bool IsEscortEnabled(string? location, int guestCount)
        => guestCount > 0 || !string.IsNullOrWhiteSpace(location);

    /// <summary>
    /// A blank location becomes fixed text and negative counts clamp to 0; for example, " Hall "
    /// with 3 gives the trimmed "Hall" and 3.
    /// </summary>
    public static string BuildEscortFooter(string? location, int guestCount)
        => $"司陪：{(string.IsNullOrWhiteSpace(location) ? "未填写地点" : location.Trim())}--{Math.Max(0, guestCount)}人带☆的菜";

    /// <summary>
    /// For example, 120 per person with 8 guests gives 960; in any other case displayValue is
    /// returned unchanged, including null.
    /// </summary>
    public static decimal? CalculateTotalPrice(PriceMode priceMode, decimal? displayValue, int guestCount)
        => priceMode == PriceMode.PerPerson && displayValue.HasValue && guestCount > 0
            ? displayValue.Value * guestCount
            : displayValue;

    public static void ApplyHeader(MenuMealPlan plan, MenuRecord header, decimal? displayValue, DateTime? useDate, string mealPeriod)
    {
        // Assigned first because the total on the next line reads plan.GuestCount.
        plan.GuestCount = header.GuestCount;
        plan.TotalPrice = CalculateTotalPrice(header.PriceMode, displayValue, plan.GuestCount);
        plan.UseDate = useDate;
        plan.MealPeriod = mealPeriod;
        plan.EscortLocation = header.EscortLocation;
        plan.EscortGuestCount = header.EscortGuestCount;
    }

    /// <summary>
    /// In per-person mode, the meal's own total wins, then the per-person price times guests, then
    /// the menu's total. Otherwise the per-person price is derived, so 1000 for 3 guests gives
    /// 333.33, and zero guests falls back to menu.PricePerPerson.
    /// </summary>
    public static (decimal? TotalPrice, decimal? PricePerPerson) ResolveLibraryPrices(MenuRecord menu, MenuMealPlan meal, int guestCount)
    {
        if (menu.PriceMode == PriceMode.PerPerson)
        {
            var perPerson = menu.PricePerPerson;
            var total = meal.TotalPrice ?? CalculateTotalPrice(PriceMode.PerPerson, perPerson, guestCount) ?? menu.TotalPrice;
            return (total, perPerson);
        }
        var stored = meal.TotalPrice ?? menu.TotalPrice;
        var derived = stored.HasValue && guestCount > 0 ? Math.Round(stored.Value / guestCount, 2) : menu.PricePerPerson;
        return (stored, derived);
    }

    /// <summary>
    /// Removes \r and splits on \n. Each line loses trailing stars and spaces, then gets one star
    /// back only when enabled and the set contains it. Repeated calls therefore never stack stars,
    /// and disabled clears them all.
    /// </summary>
    public static string ApplyEscortMarkers(string rawMenuText, IReadOnlySet<string> selectedDishes, bool enabled) => string.Join(
        Environment.NewLine,
        (rawMenuText ?? string.Empty).Replace("\r", string.Empty).Split('\n').Select(line =>
        {
            var dishName = line.TrimEnd('☆').TrimEnd();
            return enabled && selectedDishes.Contains(dishName) ? dishName + "☆" : dishName;
        }));
}

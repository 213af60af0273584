/*
 * Immutable data parsed from one menu text block: its header, counts, amounts, use date, meal
 * period and dishes.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record ParsedMenuText(
    string RawHeader,
    string MenuNumber,
    int? TableCount,
    int? GuestCount,
    decimal? Amount,
    decimal? PerPersonAmount,
    bool IsPerPersonAmount,
    DateTime? UseDate,
    string MealPeriod,
    IReadOnlyList<MenuDish> Dishes);

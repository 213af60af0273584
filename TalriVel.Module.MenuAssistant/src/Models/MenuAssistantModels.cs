/*
 * Plain data models for team menu bookings: a group holds meals, each meal holds dishes, and
 * separate types cover a dish catalog, customer preferences, per-dish usage statistics and
 * continuity choices. The models hold data only and add no persistence logic. Each class fills its
 * own defaults at construction. These defaults are new Guid ids, local-time timestamps, empty
 * strings and fixed default category and unit texts. Display properties replace blank text with
 * fixed fallback strings.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed class TeamMenuGroup
{
    /// <summary>
    /// A fresh Guid is generated for every new instance, so code loading existing records must
    /// assign Id to keep their identity.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TeamName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1 and is not kept in step with Meals.Count by this class.
    /// </summary>
    public int TotalMealCount { get; set; } = 1;
    public int GuestCount { get; set; }
    public string Contact { get; set; } = string.Empty;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Both timestamps use local time and are set only at construction; nothing here refreshes
    /// UpdatedAt on later changes.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public List<TeamMeal> Meals { get; set; } = [];
}

public sealed class TeamMeal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TeamMenuGroupId { get; set; }
    public int MealIndex { get; set; }
    public string MealType { get; set; } = "午餐";
    public DateTime? UseDate { get; set; }
    public string UseTime { get; set; } = string.Empty;
    public decimal? TotalPrice { get; set; }
    public decimal? PricePerPerson { get; set; }
    public string Location { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsCompleted { get; set; }
    public List<MenuDish> Dishes { get; set; } = [];
}

public sealed class MenuDish
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MenuId { get; set; }
    public string Category { get; set; } = "热菜";
    public string DishName { get; set; } = string.Empty;
    /// <summary>
    /// Decimal allows fractional portions such as 0.5.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public string Unit { get; set; } = "份";
    public string Notes { get; set; } = string.Empty;
    public string Annotation { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class DishCatalogItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = "热菜";
    public string MainIngredients { get; set; } = string.Empty;
    public string Unit { get; set; } = "份";
    public string Notes { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// True for null, empty or whitespace-only ingredients; IngredientDisplay then shows fixed
    /// fallback text instead of the raw value.
    /// </summary>
    public bool NeedsIngredientReview => string.IsNullOrWhiteSpace(MainIngredients);
    public string IngredientDisplay => NeedsIngredientReview ? "待完善" : MainIngredients;
}

public sealed class CustomerPreference
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Preference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Null, empty and whitespace-only values all map to the same fallback text, and NotesDisplay
    /// follows the same rule.
    /// </summary>
    public string PreferenceDisplay => string.IsNullOrWhiteSpace(Preference) ? "未填写" : Preference;

    public string NotesDisplay => string.IsNullOrWhiteSpace(Notes) ? "未填写" : Notes;
}

public sealed record DishStatistic(
    string Name,
    string Category,
    string MainIngredients,
    string Unit,
    int MenuCount,
    decimal TotalServings,
    DateTime? LastUsedAt)
{
    /// <summary>
    /// Uses the same blank test and fallback text as DishCatalogItem.IngredientDisplay, so both
    /// show ingredients the same way.
    /// </summary>
    public string IngredientDisplay => string.IsNullOrWhiteSpace(MainIngredients) ? "待完善" : MainIngredients;
}

public sealed record ContinuityGroup(
    Guid Id,
    string DisplayName,
    string CustomerName,
    DateTime CreatedAt,
    DateTime LastUsedAt);

/// <summary>
/// ContinuityId defaults to null, and record equality compares Kind, DisplayName and ContinuityId
/// together.
/// </summary>
public sealed record ContinuityChoice(
    ContinuityChoiceKind Kind,
    string DisplayName,
    Guid? ContinuityId = null);

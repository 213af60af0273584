/*
 * A plain, mutable record for one menu: its date, headcount, meal standard, pricing and
 * descriptive text, its list of item models, and version, sync-time, device and deletion fields.
 * There is no logic here, so callers read and set the properties directly.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed class CloudMenuModel
{
    public long Id { get; set; }
    public DateOnly Date { get; set; }
    public int PeopleCount { get; set; }
    public decimal MealStandard { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// MenuType and Items start as an empty string and an empty list, so a new instance can be
    /// compared or enumerated without null checks.
    /// </summary>
    public string MenuType { get; set; } = string.Empty;
    public List<CloudMenuItemModel> Items { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? ClientId { get; set; }
    public string? Name { get; set; }
    public string? CustomerName { get; set; }
    public Guid? CustomerId { get; set; }
    public string? Location { get; set; }
    public string? PriceMode { get; set; }
    public decimal? TotalPrice { get; set; }
    public decimal? PricePerPerson { get; set; }
    public string? UseTime { get; set; }
    public string? Notes { get; set; }
    public string? MenuNumber { get; set; }
    public string? MealPeriod { get; set; }
    public string? RawHeader { get; set; }
    public string? RawMenuText { get; set; }
    public string? InternalNotes { get; set; }
    public string? TeamName { get; set; }
    public string? BookingPerson { get; set; }
    public string? UnifiedNotes { get; set; }
    public bool HasEscortMeal { get; set; }
    public string? EscortLocation { get; set; }
    public int EscortGuestCount { get; set; }
    /// <summary>
    /// MealCount and TableCount start at 1 rather than 0, so an instance that is never set counts
    /// as one meal at one table.
    /// </summary>
    public int MealCount { get; set; } = 1;
    public int TableCount { get; set; } = 1;

    /// <summary>
    /// This defaults to true, so the meal standard is shown unless a caller clears the flag.
    /// </summary>
    public bool ShowMealStandardOnOutput { get; set; } = true;

    public Guid? ContinuityId { get; set; }
    public string? ContinuityName { get; set; }
    /// <summary>
    /// Every new instance starts at version 1.
    /// </summary>
    public long MenuVersion { get; set; } = 1;
    public string? ClientPayload { get; set; }
    public DateTimeOffset? SyncTime { get; set; }
    public string? UpdatedDevice { get; set; }
    public bool IsDeleted { get; set; }
}

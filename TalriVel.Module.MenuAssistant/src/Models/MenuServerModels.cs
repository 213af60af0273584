namespace TalriVel.Module.MenuAssistant.Models;

/// <summary>
/// One dish line of a cloud menu (server → client).
/// </summary>
public sealed class CloudMenuItemModel
{
    public long Id { get; set; }
    public Guid? ClientId { get; set; }
    public string DishName { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? DishCategory { get; set; }
    public int SortOrder { get; set; }
    public decimal Quantity { get; set; } = 1;
    public string? Unit { get; set; }
    public string? Notes { get; set; }
    public string? Annotation { get; set; }
}

/// <summary>
/// Body of POST api/menus and PUT api/menus/{id}; ExpectedVersion guards the update.
/// </summary>
public sealed class CloudMenuWriteModel
{
    public DateOnly Date { get; set; }
    public string MenuType { get; set; } = string.Empty;
    public int PeopleCount { get; set; }
    public decimal MealStandard { get; set; }
    public string? Remark { get; set; }
    public IReadOnlyCollection<CloudMenuItemWriteModel> Items { get; set; } = [];
    public Guid ClientId { get; set; }
    public string? Name { get; set; }
    public string? CustomerName { get; set; }
    public Guid? CustomerId { get; set; }
    public string? Location { get; set; }
    public string? PriceMode { get; set; }
    public decimal? TotalPrice { get; set; }
    public decimal? PricePerPerson { get; set; }
    public int MealCount { get; set; } = 1;
    public string? UseTime { get; set; }
    public string? Notes { get; set; }
    public string? MenuNumber { get; set; }
    public int TableCount { get; set; } = 1;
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
    public bool ShowMealStandardOnOutput { get; set; } = true;
    public Guid? ContinuityId { get; set; }
    public string? ContinuityName { get; set; }
    public string? ClientPayload { get; set; }
    public long? ExpectedVersion { get; set; }
    public string? UpdatedDevice { get; set; }
}

public sealed record CloudMenuItemWriteModel(long DishId, string MealType, decimal Quantity, int SortOrder, Guid ClientId, string? Category, string? Unit, string? Notes, string? Annotation);

/// <summary>
/// A catalogue dish as the server returns it; ClientPayload holds the client's full JSON copy.
/// </summary>
public sealed class CloudDishModel
{
    public long Id { get; set; }
    public Guid? ClientId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? MainIngredients { get; set; }
    public string? Unit { get; set; }
    public string? Remark { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string? ClientPayload { get; set; }
}

public sealed record CloudDishWriteModel(string Name, string? Category, string? Remark, Guid ClientId, string? MainIngredients, string? Unit, bool IsEnabled, string? ClientPayload);

/// <summary>
/// A business record (customers, dishes, templates, notes, rules …) as the server keeps it; a
/// delete stays as a tombstone with IsDeleted.
/// </summary>
public sealed class CloudBusinessSyncRecord
{
    public long Id { get; set; }
    public Guid ClientId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public bool IsDeleted { get; set; }
    public long RecordVersion { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed record CloudBusinessSyncWriteModel(Guid ClientId, string Category, string Payload, int SchemaVersion, bool IsDeleted, long? ExpectedVersion, string? Device);

/// <summary>
/// Sync bookkeeping of one menu, persisted as JSON in the MenuSyncStatesV1 setting.
/// </summary>
public sealed class MenuSyncState
{
    public Guid MenuId { get; set; }
    public long LocalVersion { get; set; }
    public long ServerVersion { get; set; }
    public bool IsDirty { get; set; }
    public bool IsDeleted { get; set; }
    public string UpdatedDevice { get; set; } = string.Empty;
    public DateTime? SyncTime { get; set; }
}

/// <summary>
/// Sync bookkeeping of one business record, persisted in the BusinessSyncStatesV1 setting.
/// PayloadHash is the SHA-256 of the payload last synced.
/// </summary>
public sealed class BusinessSyncState
{
    public string Category { get; set; } = string.Empty;
    public Guid ClientId { get; set; }
    public long ServerVersion { get; set; }
    public string PayloadHash { get; set; } = string.Empty;
    public bool IsDeleted { get; set; }
    public DateTime? SyncTime { get; set; }
}

public sealed record MenuDataSourceSettings(MenuDataSourceMode Mode, string ApiAddress, DateTime? LastSyncAt);

public sealed record MenuServerConnectionResult(bool IsConnected, bool IsDatabaseConnected, string Version, string Message);

/// <summary>
/// One top-level JSON field of a business conflict, local against cloud.
/// </summary>
public sealed record BusinessSyncFieldDifference(string Field, string Local, string Cloud, bool IsDifferent);

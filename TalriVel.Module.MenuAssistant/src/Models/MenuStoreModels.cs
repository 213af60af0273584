namespace TalriVel.Module.MenuAssistant.Models;

/// <summary>
/// One row of WorkspaceSyncItems: a JSON payload filed under a category (reminders, print-history,
/// export-history, recycle-bin, workspace-preferences …). A delete only sets IsDeleted.
/// </summary>
public sealed record WorkspaceSyncItem(
    Guid Id,
    string Category,
    string Payload,
    DateTime UpdatedAt,
    string DeviceId,
    bool IsDeleted = false);

/// <summary>
/// Dashboard figures for one day, in the order GetDashboardAsync builds them.
/// </summary>
public sealed record DashboardSummary(
    int TodayMenuCount,
    int TodayGuestCount,
    decimal TodayAmount,
    int ReminderCount,
    int WeekMenuCount,
    int MonthMenuCount,
    decimal? CommonPricePerPerson,
    int? CommonGuestCount,
    string MostUsedMenuName);

/// <summary>
/// Search conditions; null or blank values add no condition.
/// </summary>
public sealed record MenuSearchQuery(
    MenuType? MenuType,
    string Keyword,
    int? GuestCount,
    decimal? TotalPrice,
    decimal? PricePerPerson,
    int? MealCount,
    DateTime? UseDate,
    string DishName,
    string Location,
    MenuDateScope DateScope);

public sealed record ReminderItem(
    Guid MenuId,
    string Title,
    DateTime UseDate,
    string Customer,
    int GuestCount,
    decimal? PricePerPerson,
    int DaysAhead);

public sealed record MenuRecentAction(
    Guid MenuId,
    string MenuName,
    MenuRecentActionType ActionType,
    DateTime OccurredAt,
    Guid? Id = null);

/// <summary>
/// Keywords (separated by commas, semicolons or line breaks) that give a menu its type. Lower
/// Priority values are tried first.
/// </summary>
public sealed class MenuTypeRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public MenuType MenuType { get; set; } = MenuType.Individual;
    public string Keywords { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public int Priority { get; set; } = 100;
}

/// <summary>
/// A header recognition rule or a numbering exclusion, run by MenuRuleEngine.
/// </summary>
public sealed class MenuRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public MenuRuleCategory Category { get; set; } = MenuRuleCategory.SingleMeal;
    public bool IsEnabled { get; set; } = true;
    public string MatchContent { get; set; } = string.Empty;
    public MenuRuleMatchMode MatchMode { get; set; } = MenuRuleMatchMode.Contains;
    public MenuRuleAction Action { get; set; } = MenuRuleAction.WriteRoom;
    public int Priority { get; set; } = 100;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// A reusable remark; the properties follow the column order of CommonNotes.
/// </summary>
public sealed class CommonNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Content { get; set; } = string.Empty;
    public int UsageCount { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// A closed range; a missing bound leaves that side open.
/// </summary>
public sealed record NumericRange(decimal? Minimum, decimal? Maximum)
{
    public bool Matches(decimal value) => (Minimum is null || value >= Minimum.Value) && (Maximum is null || value <= Maximum.Value);
}

public sealed record MenuFieldDifference(string Name, string? Left, string? Right, MenuDifferenceState State);

public sealed record MenuDishDifference(string DishName, MenuDifferenceState State, MenuDish? Left, MenuDish? Right);

public sealed record MenuComparisonResult(IReadOnlyList<MenuFieldDifference> Fields, IReadOnlyList<MenuDishDifference> Dishes);

/// <summary>
/// One finding of the editor check; the message names the field it concerns (日期, 包厢, 人数, 餐标).
/// </summary>
public sealed record EditorDiagnostic(EditorDiagnosticSeverity Severity, string Message);

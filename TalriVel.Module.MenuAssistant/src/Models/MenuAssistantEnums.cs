/*
 * Declares the value sets for the menu assistant's models: diagnostic severities, sync conflict
 * choices, menu kinds, page layout, date and data-source scopes, import row states, rule
 * categories, actions and match modes, price modes, difference states and export options. No
 * member is given an explicit number, so each one's underlying value is its position counting from
 * zero. Reordering or inserting members therefore changes any integer that was already stored or
 * serialized.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public enum EditorDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

public enum MenuSyncConflictResolution
{
    /// <summary>
    /// Pending is listed first, so it is the zero value and the default for an unset
    /// MenuSyncConflictResolution.
    /// </summary>
    Pending,
    UseLocal,
    UseCloud
}

public enum MenuType
{
    Individual,
    Team,
    FastFood,
    Budget,
    Wedding,
    Buffet,
    Breakfast
}

public enum MenuPageOrientation
{
    Portrait,
    Landscape
}

public enum MenuMarginSize
{
    Narrow,
    Standard,
    Wide
}

public enum MenuDateScope
{
    RecentThreeMonths,
    RecentYear,
    All
}

public enum MenuDataSourceMode
{
    Local,
    Cloud
}

public enum ImportRowStatus
{
    Importable,
    Warning,
    Error,
    Duplicate,
    Imported,
    Skipped
}

public enum RecycleBinItemKind
{
    Menu,
    Draft
}

public enum BanquetMenuStatus
{
    Valid,
    Suspicious,
    Invalid,
    NeedsConfirmation
}

public enum MenuRuleCategory
{
    SingleMeal,
    MultiMeal,
    DishProcessing,
    Other
}

public enum MenuRuleAction
{
    WriteRoom,
    WriteMealPeriod,
    ExtractGuestCount,
    ExtractMealPrice,
    ExtractTableCount,
    ExcludeNumbering
}

public enum MenuRuleMatchMode
{
    Exact,
    Contains
}

public enum ContinuityChoiceKind
{
    /// <summary>
    /// None is listed first, so it is the zero value and the default for an unset
    /// ContinuityChoiceKind.
    /// </summary>
    None,
    Create,
    Existing,
    More
}

public enum MenuRecentActionType
{
    Opened,
    Edited,
    Copied,
    Printed
}

public enum PriceMode
{
    Total,
    PerPerson
}

public enum MenuLibraryPriceFilterMode
{
    Total,
    PerPerson
}

public enum MenuDifferenceState
{
    Unchanged,
    Added,
    Removed,
    Modified
}

public enum MenuLibraryExportScope
{
    Current,
    Meal,
    Day
}

public enum MenuLibraryExportFormat
{
    Word,
    Excel
}

/*
 * Records that nest recycle-bin items into meal-period groups, which in turn sit under one use
 * date.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record RecycleBinMealGroup(
    string MealPeriod,
    IReadOnlyList<RecycleBinItem> Items);

public sealed record RecycleBinDateGroup(
    DateTime UseDate,
    IReadOnlyList<RecycleBinMealGroup> Meals)
{
    /// <summary>
    /// Both labels format with the current culture, and the month and day appear without leading
    /// zeros.
    /// </summary>
    public string YearLabel => UseDate.ToString("yyyy年");
    public string MonthDayLabel => UseDate.ToString("M月d日");
}

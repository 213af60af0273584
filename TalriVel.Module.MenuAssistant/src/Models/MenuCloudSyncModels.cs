/*
 * Builds field-by-field differences between a local and a cloud menu record, plus a cloud snapshot
 * holder and a progress message. Compare renders each field of both records to a string and keeps
 * only those whose strings differ, so the result lists changed fields with their labels and both
 * values. Dish and meal lists are flattened into one sorted, line-per-item text so they can be
 * compared like any other field.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record MenuSyncFieldDifference(string FieldName, string LocalValue, string CloudValue)
{
    /// <summary>
    /// A null record makes every one of its fields render as empty (or "否" for the escort flag), so
    /// comparing against a missing record reports each field that is non-empty on the other side.
    /// </summary>
    public static IReadOnlyList<MenuSyncFieldDifference> Compare(MenuRecord? local, MenuRecord? cloud)
    {
        var fields = new List<MenuSyncFieldDifference>();
        Add(fields, "菜单名称", local?.Name, cloud?.Name);
        Add(fields, "菜单类型", local?.MenuType.ToString(), cloud?.MenuType.ToString());
        Add(fields, "顾客", local?.CustomerName, cloud?.CustomerName);
        Add(fields, "地点/包厢", local?.Location, cloud?.Location);
        Add(fields, "人数", local?.GuestCount.ToString(), cloud?.GuestCount.ToString());
        Add(fields, "计价方式", local?.PriceMode.ToString(), cloud?.PriceMode.ToString());
        // The "0.##" format keeps at most two decimals, so 12.5 and 12.50 both give "12.5" and
        // count as equal, and 1.234 and 1.23 both give "1.23".
        Add(fields, "总金额", local?.TotalPrice?.ToString("0.##"), cloud?.TotalPrice?.ToString("0.##"));
        Add(fields, "人均餐标", local?.PricePerPerson?.ToString("0.##"), cloud?.PricePerPerson?.ToString("0.##"));
        Add(fields, "用餐日期", local?.UseDate?.ToString("yyyy-MM-dd"), cloud?.UseDate?.ToString("yyyy-MM-dd"));
        Add(fields, "用餐时间", local?.UseTime, cloud?.UseTime);
        Add(fields, "餐别", local?.MealPeriod, cloud?.MealPeriod);
        Add(fields, "餐数", local?.MealCount.ToString(), cloud?.MealCount.ToString());
        Add(fields, "桌数", local?.TableCount.ToString(), cloud?.TableCount.ToString());
        Add(fields, "菜单编号", local?.MenuNumber, cloud?.MenuNumber);
        Add(fields, "备注", local?.Notes, cloud?.Notes);
        Add(fields, "内部备注", local?.InternalNotes, cloud?.InternalNotes);
        Add(fields, "团队名称", local?.TeamName, cloud?.TeamName);
        Add(fields, "预订人", local?.BookingPerson, cloud?.BookingPerson);
        Add(fields, "统一备注", local?.UnifiedNotes, cloud?.UnifiedNotes);
        Add(fields, "司陪餐", local?.HasEscortMeal == true ? "是" : "否", cloud?.HasEscortMeal == true ? "是" : "否");
        Add(fields, "司陪位置", local?.EscortLocation, cloud?.EscortLocation);
        Add(fields, "司陪人数", local?.EscortGuestCount.ToString(), cloud?.EscortGuestCount.ToString());
        Add(fields, "菜单正文", local?.RawMenuText, cloud?.RawMenuText);
        Add(fields, "菜品明细", FormatDishes(local?.Dishes), FormatDishes(cloud?.Dishes));
        Add(fields, "多餐明细", FormatMeals(local?.MealPlans), FormatMeals(cloud?.MealPlans));
        return fields;
    }

    private static void Add(List<MenuSyncFieldDifference> fields, string name, string? local, string? cloud)
    {
        // Null and empty are treated alike, so null against "" is not a difference; the ordinal
        // comparison is case-sensitive.
        local ??= string.Empty;
        cloud ??= string.Empty;
        if (!string.Equals(local, cloud, StringComparison.Ordinal))
        {
            fields.Add(new MenuSyncFieldDifference(name, local, cloud));
        }
    }

    /// <summary>
    /// Sorting by SortOrder first means the same dishes stored in a different order do not show as
    /// a difference; a null list joins to an empty string.
    /// </summary>
    private static string FormatDishes(IEnumerable<MenuDish>? dishes)
        => string.Join(
            Environment.NewLine,
            dishes?.OrderBy(dish => dish.SortOrder)
                .Select(dish => $"{dish.Category} | {dish.DishName} | {dish.Quantity:0.##}{dish.Unit} | {dish.Notes}")
            ?? []);

    private static string FormatMeals(IEnumerable<MenuMealPlan>? meals)
        => string.Join(
            Environment.NewLine,
            meals?.OrderBy(meal => meal.MealIndex)
                .Select(meal => $"第{meal.MealIndex}餐 | {meal.UseDate:yyyy-MM-dd} | {meal.MealPeriod} | {meal.GuestCount}人 | {meal.TotalPrice:0.##} | {meal.RawMenuText}")
            ?? []);
}

public sealed record MenuCloudSnapshot(
    MenuRecord Menu,
    long Version,
    string? UpdatedDevice,
    DateTimeOffset UpdatedAt);

public sealed record MenuSyncProgress(string Message, int Current, int Total)
{
    /// <summary>
    /// With a Total of zero or less only the message shows; ("Uploading", 3, 10) gives "Uploading
    /// 3/10".
    /// </summary>
    public string Display => Total > 0 ? $"{Message} {Current}/{Total}" : Message;
}

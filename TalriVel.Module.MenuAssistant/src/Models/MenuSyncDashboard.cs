/*
 * Models menu sync state for display: one dashboard record gathers status, timing, pending work,
 * logs and conflicts, and may carry per-category counts that label themselves.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record BusinessSyncCategorySummary(string Category, int Count)
{
    /// <summary>
    /// Known keys get fixed labels; any unlisted key falls through to the raw key, so new
    /// categories still display.
    /// </summary>
    public string DisplayName => Category switch
    {
        "menus" => "菜单",
        "customers" => "客户",
        "templates" => "模板",
        "drafts" => "草稿",
        "common-notes" => "常用备注",
        "menu-type-rules" => "菜单类型规则",
        "favorites" => "收藏",
        "recent-actions" => "最近操作",
        "dishes" => "菜品",
        "low-cost-teams" => "低餐标团队",
        "low-cost-templates" => "低餐标模板",
        "reminders" => "提醒",
        "print-history" => "打印记录",
        "export-history" => "导出记录",
        "template-favorites" => "模板收藏",
        "dish-favorites" => "菜品收藏",
        "workspace-preferences" => "工作区偏好",
        "recycle-bin" => "回收站",
        _ => Category,
    };
}

/// <summary>
/// The last two lists default to null, so callers without business data can omit them.
/// </summary>
public sealed record MenuSyncDashboard(
    string DataSource,
    string Status,
    DateTime? LastSyncAt,
    int PendingCount,
    string DeviceName,
    IReadOnlyList<MenuSyncLogEntry> Logs,
    IReadOnlyList<MenuSyncConflict> Conflicts,
    IReadOnlyList<BusinessSyncConflict>? BusinessConflicts = null,
    IReadOnlyList<BusinessSyncCategorySummary>? Categories = null);

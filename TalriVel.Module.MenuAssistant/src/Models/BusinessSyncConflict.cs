/*
 * Holds data models for sync conflicts and sync logs. BusinessSyncConflict stores a conflict for
 * one category as two JSON payload strings. It maps known category keys to Chinese labels, and any
 * other key is shown as is. When a payload is blank, its preview shows a deleted-version message
 * instead, and field differences are computed by parsing both payloads again on every read.
 * MenuSyncLogEntry records one sync run's status, counts and summary. MenuSyncConflict keeps the
 * full local and cloud menu records, falls back to deleted-version text when either is null, and
 * passes field comparison to MenuSyncFieldDifference.Compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalriVel.Module.MenuAssistant.Models;

/// <summary>
/// 基础业务同步冲突记录。
/// </summary>
public sealed class BusinessSyncConflict
{
    /// <summary>
    /// 获取或设置冲突标识。
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// 获取或设置冲突数据的类别。
    /// </summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置业务实体标识。
    /// </summary>
    public Guid ClientId { get; set; }

    /// <summary>
    /// 获取或设置本地版本。
    /// </summary>
    public long LocalVersion { get; set; }

    /// <summary>
    /// 获取或设置云端版本。
    /// </summary>
    public long CloudVersion { get; set; }

    /// <summary>
    /// 获取或设置本地数据摘要。
    /// </summary>
    public string LocalPayload { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置云端数据摘要。
    /// </summary>
    public string CloudPayload { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置检测时间。
    /// </summary>
    public DateTime DetectedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// 获取或设置处理方式。
    /// </summary>
    public MenuSyncConflictResolution Resolution { get; set; }

    /// <summary>
    /// 获取冲突数据的中文名称。
    /// </summary>
    public string CategoryDisplay => Category switch
    {
        "customers" => "客户资料",
        "dishes" => "菜品资料",
        "templates" => "菜单模板",
        "drafts" => "草稿",
        "common-notes" => "常用备注",
        "menu-type-rules" => "菜单类型规则",
        "favorites" => "收藏菜单",
        "recent-actions" => "最近操作",
        "low-cost-teams" => "低餐标团队",
        "low-cost-templates" => "低餐标模板",
        "reminders" => "提醒",
        "print-history" => "打印记录",
        "export-history" => "导出记录",
        "template-favorites" => "模板收藏",
        "dish-favorites" => "菜品收藏",
        "workspace-preferences" => "工作区偏好",
        "recycle-bin" => "回收站",
        _ => Category
    };

    /// <summary>
    /// 获取本地版本摘要。
    /// </summary>
    public string LocalPreview => string.IsNullOrWhiteSpace(LocalPayload)
        ? "本地版本已删除"
        : LocalPayload;

    /// <summary>
    /// 获取云端版本摘要。
    /// </summary>
    public string CloudPreview => string.IsNullOrWhiteSpace(CloudPayload)
        ? "云端版本已删除"
        : CloudPayload;

    /// <summary>
    /// 获取本地与云端版本的字段差异。
    /// </summary>
    public IReadOnlyList<BusinessSyncFieldDifference> FieldDifferences => ComparePayloadFields(LocalPayload, CloudPayload);

    /// <summary>
    /// Builds one difference entry per top-level property name found in either payload, comparing
    /// the raw JSON text of the two values. For example, local {"Name":"A","Price":10} against
    /// cloud {"price":12} gives Name as quoted A versus empty, marked changed, and Price as 10
    /// versus 12, also marked changed.
    /// </summary>
    private static IReadOnlyList<BusinessSyncFieldDifference> ComparePayloadFields(string localPayload, string cloudPayload)
    {
        // Any parse failure is turned into an empty result, so a display binding to
        // FieldDifferences gets no entries instead of an exception.
        try
        {
            // A blank payload means that side was deleted, so it is parsed as an empty object;
            // every field from the other side then appears with an empty value and is marked
            // changed.
            using var localJson = JsonDocument.Parse(string.IsNullOrWhiteSpace(localPayload) ? "{}" : localPayload);
            // The documents are disposed when the method returns, which is fine because GetRawText
            // copies each value out as a string before that.
            using var cloudJson = JsonDocument.Parse(string.IsNullOrWhiteSpace(cloudPayload) ? "{}" : cloudPayload);
            // Only object roots are compared field by field; an array or scalar on either side
            // gives no differences at all.
            if (localJson.RootElement.ValueKind != JsonValueKind.Object || cloudJson.RootElement.ValueKind != JsonValueKind.Object)
            {
                // Returning the shared empty array here keeps the no-comparison result the same as
                // the malformed-JSON case.
                return Array.Empty<BusinessSyncFieldDifference>();
            }

            // The case-insensitive key comparer makes "Price" and "price" count as the same field,
            // even across the two payloads.
            var localFields = localJson.RootElement
                .EnumerateObject()
                .ToDictionary(item => item.Name, item => item.Value.GetRawText(), StringComparer.OrdinalIgnoreCase);
            // Values are kept as raw JSON text, so 10 and 10.0, or the same nested object written
            // with different spacing, count as different.
            var cloudFields = cloudJson.RootElement
                .EnumerateObject()
                .ToDictionary(item => item.Name, item => item.Value.GetRawText(), StringComparer.OrdinalIgnoreCase);

            // Union keeps the first spelling it meets, so a field name takes its local casing when
            // both sides have it. OrderBy then sorts the names with the default culture-aware
            // string comparison. An empty string stands for a missing side, and Changed is an
            // ordinal comparison of the two raw texts.
            return localFields.Keys
                .Union(cloudFields.Keys, StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .Select(name => new BusinessSyncFieldDifference(
                    name,
                    localFields.GetValueOrDefault(name, string.Empty),
                    cloudFields.GetValueOrDefault(name, string.Empty),
                    !string.Equals(
                        localFields.GetValueOrDefault(name, string.Empty),
                        cloudFields.GetValueOrDefault(name, string.Empty),
                        StringComparison.Ordinal)))
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON on either side is reported as no field differences rather than a
            // partial list.
            return Array.Empty<BusinessSyncFieldDifference>();
        }
    }
}

/// <summary>
/// 同步日志条目。
/// </summary>
public sealed class MenuSyncLogEntry
{
    /// <summary>
    /// 获取或设置日志标识。
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// 获取或设置开始时间。
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// 获取或设置完成时间。
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// 获取或设置设备名称。
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置同步状态。
    /// </summary>
    public string Status { get; set; } = "进行中";

    /// <summary>
    /// 获取或设置上传数量。
    /// </summary>
    public int UploadedCount { get; set; }

    /// <summary>
    /// 获取或设置下载数量。
    /// </summary>
    public int DownloadedCount { get; set; }

    /// <summary>
    /// 获取或设置错误消息。
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置摘要信息。
    /// </summary>
    public string CategorySummary { get; set; } = string.Empty;

    /// <summary>
    /// 获取时间显示文本。
    /// </summary>
    public string TimeDisplay => StartedAt.ToString("yyyy-MM-dd HH:mm:ss");
}

/// <summary>
/// 默认菜单同步冲突记录。
/// </summary>
public sealed class MenuSyncConflict
{
    /// <summary>
    /// 获取或设置冲突标识。
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// 获取或设置菜单标识。
    /// </summary>
    public Guid MenuId { get; set; }

    /// <summary>
    /// 获取或设置菜单名称。
    /// </summary>
    public string MenuName { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置本地菜单版本。
    /// </summary>
    public MenuRecord? LocalMenu { get; set; }

    /// <summary>
    /// 获取或设置云端菜单版本。
    /// </summary>
    public MenuRecord? CloudMenu { get; set; }

    /// <summary>
    /// 获取或设置本地版本号。
    /// </summary>
    public long LocalVersion { get; set; }

    /// <summary>
    /// 获取或设置云端版本号。
    /// </summary>
    public long CloudVersion { get; set; }

    /// <summary>
    /// 获取或设置冲突的检测时间。
    /// </summary>
    public DateTime DetectedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// 获取或设置当前冲突的处理结果。
    /// </summary>
    public MenuSyncConflictResolution Resolution { get; set; }

    /// <summary>
    /// 获取格式化后的冲突检测时间。
    /// </summary>
    public string DetectedAtDisplay => DetectedAt.ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// 获取本地菜单的简要展示文本。
    /// </summary>
    public string LocalPreview => LocalMenu?.MenuDisplayText ?? "本地版本已删除";

    /// <summary>
    /// 获取云端菜单的简要展示文本。
    /// </summary>
    public string CloudPreview => CloudMenu?.MenuDisplayText ?? "云端版本已删除";

    /// <summary>
    /// 获取两端菜单逐字段比较后的差异集合。
    /// </summary>
    public IReadOnlyList<MenuSyncFieldDifference> FieldDifferences => MenuSyncFieldDifference.Compare(LocalMenu, CloudMenu);
}

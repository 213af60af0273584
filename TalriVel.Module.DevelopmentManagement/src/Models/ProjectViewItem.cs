/*
 * Wraps a project inspection for display. It passes through the project, its document lists and
 * its pending rule count, and formats them as status texts. Only HasUnsavedChanges can change; its
 * generated change hook also raises StatusText so the shown status refreshes.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed partial class ProjectViewItem : ObservableObject
{
    public ProjectViewItem(ProjectInspection inspection) => Inspection = inspection;

    public ProjectInspection Inspection { get; }
    public DevelopmentProject Project => Inspection.Project;
    public string Name => Project.Name;
    public string DirectoryPath => Project.DirectoryPath;
    public IReadOnlyList<string> ExistingDocuments => Inspection.ExistingDocuments;
    public IReadOnlyList<string> MissingDocuments => Inspection.MissingDocuments;
    public int PendingRuleCount => Inspection.PendingRuleCount;
    /// <summary>
    /// Shows the last update in local time as year-month-day hour:minute, or "--" when none is
    /// recorded.
    /// </summary>
    public string LastUpdatedText => Inspection.LastUpdatedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "--";
    public string DocumentCheckText => Inspection.IsComplete ? "✓ 文档完整" : "⚠ 缺少：" + string.Join("、", MissingDocuments);

    [ObservableProperty]
    private bool hasUnsavedChanges;

    /// <summary>
    /// Checks in priority order: unsaved changes first, then a positive pending rule count, then
    /// whether the documents are complete.
    /// </summary>
    public string StatusText => HasUnsavedChanges
        ? "🟠 有未保存修改"
        : PendingRuleCount > 0
            ? $"🟡 有待确认规则（{PendingRuleCount}）"
            : Inspection.IsComplete ? "🟢 完整" : "⚠ 缺失";

    /// <summary>
    /// StatusText is computed, so without this notification a binding would keep showing the old
    /// status.
    /// </summary>
    partial void OnHasUnsavedChangesChanged(bool value) => OnPropertyChanged(nameof(StatusText));
}

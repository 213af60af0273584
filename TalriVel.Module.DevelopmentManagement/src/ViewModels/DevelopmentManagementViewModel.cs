/*
 * Drives the development-management screen. It lists projects from the document service, opens
 * their core documents as tabs that show either the whole text or one section, tracks unsaved
 * edits per tab and per project, and passes document text to the assistant service. Every
 * Task-returning command runs through RunAsync, which sets IsBusy and turns any exception into a
 * log entry and an error dialog. A tab keeps the full document and the editor text apart, so
 * MergeEditor must run before FullContent is saved, backed up or analysed. Cached assistant
 * knowledge is reread whenever it belongs to another project folder.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.DevelopmentManagement.Models;
using TalriVel.Module.DevelopmentManagement.Services;

namespace TalriVel.Module.DevelopmentManagement.ViewModels;

public sealed partial class DevelopmentManagementViewModel(
    IDevelopmentDocumentService documents,
    IDevelopmentAiAssistantService assistant,
    INotificationService notifications,
    IDialogService dialogs,
    IFolderPickerService folderPicker,
    IAppLogger logger) : ObservableObject
{
    private const string ModuleId = "DevelopmentManagement";
    private readonly IDevelopmentDocumentService _documents = documents;
    private readonly IDevelopmentAiAssistantService _assistant = assistant;
    private readonly INotificationService _notifications = notifications;
    private readonly IDialogService _dialogs = dialogs;
    private readonly IFolderPickerService _folderPicker = folderPicker;
    private readonly IAppLogger _logger = logger;
    /// <summary>
    /// Set while the editor text is replaced by code, so only the user's typing marks a tab dirty.
    /// </summary>
    private bool _settingEditor;

    public ObservableCollection<ProjectViewItem> Projects { get; } = [];
    public ObservableCollection<ProjectDocumentItem> Documents { get; } = [];
    public ObservableCollection<MarkdownSectionItem> Sections { get; } = [];
    public ObservableCollection<DocumentTab> Tabs { get; } = [];
    public ObservableCollection<DocumentSearchResult> SearchResults { get; } = [];
    public ObservableCollection<RuleConflict> Conflicts { get; } = [];
    public string DevelopmentRoot => _documents.DevelopmentRoot;
    public string ModelRoot => _assistant.ModelRoot;

    [ObservableProperty] private ProjectViewItem? selectedProject;
    [ObservableProperty] private DocumentTab? selectedTab;
    [ObservableProperty] private string newProjectName = string.Empty;
    [ObservableProperty] private string version = string.Empty;
    [ObservableProperty] private string generatedTask = string.Empty;
    [ObservableProperty] private string searchQuery = string.Empty;
    [ObservableProperty] private ImportPreview? importPreview;
    [ObservableProperty] private MigrationPreview? migrationPreview;
    [ObservableProperty] private string requirementText = string.Empty;
    [ObservableProperty] private string conversationText = string.Empty;
    [ObservableProperty] private ProjectKnowledge? knowledge;
    [ObservableProperty] private RequirementImpactAnalysis? analysis;
    [ObservableProperty] private string enhancedTask = string.Empty;
    [ObservableProperty] private string versionSummary = string.Empty;
    [ObservableProperty] private string reportMarkdown = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private Task RefreshAsync() => RunAsync("刷新项目", () => ReloadProjectsAsync());

    [RelayCommand]
    private Task CreateProjectAsync() => RunAsync("新建项目", async () =>
    {
        // The new project's Id is passed to the reload so that the new project becomes the
        // selection.
        var project = await _documents.CreateProjectAsync(NewProjectName);
        NewProjectName = string.Empty;
        await ReloadProjectsAsync(project.Id);
        _notifications.Show($"已创建项目：{project.Name}", NotificationLevel.Success);
    });

    [RelayCommand]
    private Task DeleteProjectAsync() => RunAsync("删除项目", async () =>
    {
        var item = SelectedProject ?? throw new InvalidOperationException("请先选择一个项目。");
        // Declining the dialog returns normally, so nothing is deleted and no message is shown.
        if (!_dialogs.Confirm("删除项目", $"将删除项目“{item.Name}”及其目录：\n{item.DirectoryPath}\n\n此操作不可恢复，是否继续？", true)) return;
        await _documents.DeleteProjectAsync(item.Project);
        // The snapshot is needed because RemoveTab changes Tabs. Tabs of the deleted project are
        // closed without the unsaved-changes prompt.
        foreach (var tab in Tabs.Where(x => x.Project.Id == item.Project.Id).ToList()) RemoveTab(tab);
        await ReloadProjectsAsync();
        _notifications.Show($"已删除项目：{item.Name}", NotificationLevel.Success);
    });

    [RelayCommand]
    private Task OpenDocumentAsync(ProjectDocumentItem? item) => RunAsync("打开文档", async () =>
    {
        var project = RequireProject();
        var definition = item?.Definition ?? throw new InvalidOperationException("请先选择一个文档。");
        // An already open tab is reused, so opening a document again keeps its unsaved edits.
        SelectedTab = await GetOrOpenTabAsync(project, definition);
    });

    /// <summary>
    /// Shows one section of the selected tab in the editor, or the whole document when the item is
    /// null. Pending edits of the section shown so far are merged into the document first.
    /// </summary>
    [RelayCommand]
    private void OpenSection(MarkdownSectionItem? item)
    {
        if (SelectedTab is not { } tab) return;
        // The ordinal is taken from the text before the merge, which is the text the section
        // offsets came from. Merging can move offsets, so the section is found again by title,
        // level and ordinal; for example, the second of two ### 说明 sections has ordinal 1.
        var ordinal = item is null ? 0 : Ordinal(tab.FullContent, item.Section);
        MergeEditor(tab);
        SetEditor(tab, item is null ? null : FindSection(tab.FullContent, item.Section, ordinal));
    }

    [RelayCommand]
    private void CloseTab(DocumentTab? tab)
    {
        if (tab is null) return;
        // Only a dirty tab asks for confirmation before it is dropped.
        if (tab.IsDirty && !_dialogs.Confirm("关闭文档", $"“{tab.Header}”有未保存的修改，关闭后将丢失。是否继续？", true)) return;
        RemoveTab(tab);
    }

    /// <summary>
    /// The editor text is merged back into the whole document before saving; SaveAsync keeps the
    /// previous text as a numbered backup.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync() => RunAsync("保存文档", async () =>
    {
        var tab = SelectedTab ?? throw new InvalidOperationException("请先打开一个文档。");
        // The shown section's edits must be merged first, otherwise SaveAsync would write the
        // stale FullContent.
        MergeEditor(tab);
        await _documents.SaveAsync(tab);
        // Clearing IsDirty raises PropertyChanged, which updates the project's unsaved flag
        // through OnTabPropertyChanged.
        tab.IsDirty = false;
        // The reload refreshes which documents exist, since a save can create a file that was
        // missing.
        await ReloadProjectsAsync();
        _notifications.Show($"已保存：{tab.Header}", NotificationLevel.Success);
    });

    [RelayCommand]
    private Task BackupAsync() => RunAsync("备份文档", async () =>
    {
        var tab = SelectedTab ?? throw new InvalidOperationException("请先打开一个文档。");
        // IsDirty is left set here, because only SaveAsync clears it.
        MergeEditor(tab);
        var path = await _documents.BackupAsync(tab);
        _notifications.Show($"已备份到：{path}", NotificationLevel.Success);
    });

    [RelayCommand]
    private Task ArchiveLatestChangesAsync() => RunAsync("归档最新更改规则", async () =>
    {
        var project = RequireProject();
        // Opens the 需求基线 tab if needed, so the archived result stays visible as a tab after
        // saving.
        var tab = await GetOrOpenTabAsync(project, Definition("需求基线"));
        MergeEditor(tab);
        // SetFullContent shows the same section again, because archiving rewrites the text and
        // moves the offsets.
        SetFullContent(tab, _documents.ArchiveLatestChanges(tab.FullContent));
        await _documents.SaveAsync(tab);
        tab.IsDirty = false;
        // Selecting the tab raises OnSelectedTabChanged, which rebuilds the section list.
        SelectedTab = tab;
        await ReloadProjectsAsync();
        _notifications.Show("最新更改规则已归档到已确认规则和历史需求记录。", NotificationLevel.Success);
    });

    [RelayCommand]
    private Task GenerateTaskAsync() => RunAsync("生成开发任务", async () =>
    {
        var project = RequireProject();
        // CurrentDocumentAsync supplies the open tabs with their unsaved edits merged, so the task
        // reflects the editor rather than the disk.
        GeneratedTask = _documents.GenerateTask(await CurrentDocumentAsync(project, "需求基线"), await CurrentDocumentAsync(project, "开发规范"), Version);
    });

    [RelayCommand]
    private Task ExportProjectAsync() => RunAsync("导出项目", async () =>
    {
        var project = RequireProject();
        var folder = _folderPicker.PickFolder("选择导出位置");
        // A cancelled folder picker ends the command quietly.
        if (string.IsNullOrWhiteSpace(folder)) return;
        var path = await _documents.ExportProjectAsync(project, folder);
        _notifications.Show($"已导出：{path}", NotificationLevel.Success);
    });

    [RelayCommand]
    private Task ScanImportAsync() => RunAsync("扫描导入目录", async () =>
    {
        var folder = _folderPicker.PickFolder("选择要导入的资料目录");
        if (string.IsNullOrWhiteSpace(folder)) return;
        ImportPreview = await _documents.ScanImportAsync(folder);
    });

    [RelayCommand]
    private Task ImportAsync() => RunAsync("导入资料", async () =>
    {
        var preview = ImportPreview ?? throw new InvalidOperationException("请先选择并扫描导入目录。");
        var project = await _documents.ImportAsync(preview);
        // Clearing the preview means the next import needs a new scan.
        ImportPreview = null;
        await ReloadProjectsAsync(project.Id);
        _notifications.Show($"已导入到项目：{project.Name}", NotificationLevel.Success);
    });

    [RelayCommand]
    private Task SearchAsync() => RunAsync("搜索文档", async () =>
    {
        var results = await _documents.SearchAsync(SearchQuery);
        SearchResults.Clear();
        foreach (var result in results) SearchResults.Add(result);
        StatusMessage = $"找到 {results.Count} 条结果";
    });

    [RelayCommand]
    private Task ScanMigrationAsync() => RunAsync("扫描旧资料", async () =>
    {
        MigrationPreview = await _documents.ScanLegacyMigrationAsync();
        // A null preview means there is nothing to migrate.
        StatusMessage = MigrationPreview is null
            ? "没有需要迁移的旧资料（已迁移过或旧资料目录不存在）。"
            : $"可复制 {MigrationPreview.CopyCount} 个文件，{MigrationPreview.ConflictCount} 个已存在将跳过。";
    });

    [RelayCommand]
    private Task ExecuteMigrationAsync() => RunAsync("迁移旧资料", async () =>
    {
        var preview = MigrationPreview ?? throw new InvalidOperationException("请先扫描旧资料。");
        if (!_dialogs.Confirm("迁移旧资料", $"将从\n{preview.LegacyRoot}\n复制 {preview.CopyCount} 个文件到\n{preview.TargetRoot}\n\n已存在的 {preview.ConflictCount} 个文件不会被覆盖。迁移只执行一次，是否继续？")) return;
        var result = await _documents.ExecuteMigrationAsync(preview);
        MigrationPreview = null;
        await ReloadProjectsAsync();
        _notifications.Show($"迁移完成：复制 {result.CopiedFiles} 个文件，跳过 {result.Conflicts} 个已存在文件。", NotificationLevel.Success);
    });

    [RelayCommand]
    private Task LoadKnowledgeAsync() => RunAsync("读取项目知识", () => EnsureKnowledgeAsync(true));

    [RelayCommand]
    private Task AnalyzeRequirementAsync() => RunAsync("需求影响分析", async () =>
        Analysis = _assistant.AnalyzeRequirement(RequirementText, await EnsureKnowledgeAsync()));

    [RelayCommand]
    private Task DetectConflictsAsync() => RunAsync("检测规则冲突", async () =>
    {
        // The check runs on the current 需求基线 text, including unsaved edits of an open tab.
        var conflicts = _assistant.DetectConflicts((await CurrentDocumentAsync(RequireProject(), "需求基线")).FullContent);
        Conflicts.Clear();
        foreach (var conflict in conflicts) Conflicts.Add(conflict);
        StatusMessage = conflicts.Count == 0 ? "未发现规则冲突。" : $"发现 {conflicts.Count} 处规则冲突。";
    });

    [RelayCommand]
    private Task OrganizeRequirementAsync() => RunAsync("整理需求", () =>
    {
        // The organised text replaces any requirement already typed.
        RequirementText = _assistant.OrganizeRequirement(ConversationText);
        return Task.CompletedTask;
    });

    [RelayCommand]
    private Task GenerateEnhancedTaskAsync() => RunAsync("生成增强任务", async () =>
        EnhancedTask = _assistant.GenerateEnhancedTask(await EnsureKnowledgeAsync(), Version, RequirementText, Conflicts.ToList()));

    [RelayCommand]
    private Task GenerateVersionSummaryAsync() => RunAsync("生成版本摘要", async () =>
        VersionSummary = _assistant.GenerateVersionSummary((await CurrentDocumentAsync(RequireProject(), "版本记录")).FullContent));

    [RelayCommand]
    private Task GenerateReportAsync() => RunAsync("生成分析报告", async () =>
    {
        var knowledge = await EnsureKnowledgeAsync();
        // AnalyzeRequirement stores the trimmed text, so the comparison trims too, and an analysis
        // is redone only when the requirement has changed. An empty requirement makes
        // AnalyzeRequirement throw, which RunAsync reports.
        if (Analysis is null || Analysis.Requirement != RequirementText.Trim()) Analysis = _assistant.AnalyzeRequirement(RequirementText, knowledge);
        ReportMarkdown = _assistant.GenerateReport(knowledge, Analysis, Conflicts.ToList());
    });

    [RelayCommand]
    private Task ExportReportAsync() => RunAsync("导出分析报告", async () =>
    {
        var project = RequireProject();
        // The report must be generated before it can be exported.
        if (string.IsNullOrWhiteSpace(ReportMarkdown)) throw new InvalidOperationException("请先生成分析报告。");
        var folder = _folderPicker.PickFolder("选择报告导出位置");
        if (string.IsNullOrWhiteSpace(folder)) return;
        var path = await _assistant.ExportReportAsync(project, ReportMarkdown, folder);
        _notifications.Show($"报告已导出：{path}", NotificationLevel.Success);
    });

    partial void OnSelectedProjectChanged(ProjectViewItem? value)
    {
        Documents.Clear();
        if (value is null) return;
        // Document items are rebuilt for each selection, with a flag showing whether each defined
        // file exists in the project.
        foreach (var definition in _documents.Definitions) Documents.Add(new ProjectDocumentItem(definition, value.ExistingDocuments.Contains(definition.FileName)));
        // Results of the assistant belong to one project; they are dropped when another is chosen.
        if (Knowledge is not null && Knowledge.ProjectPath != value.DirectoryPath)
        {
            Knowledge = null;
            Analysis = null;
            Conflicts.Clear();
        }
    }

    partial void OnSelectedTabChanged(DocumentTab? value) => LoadSections();

    private async Task ReloadProjectsAsync(string? selectId = null)
    {
        // Without an explicit Id, the current selection is kept; if it no longer exists, the first
        // project is chosen.
        selectId ??= SelectedProject?.Project.Id;
        var inspections = await _documents.ScanProjectsAsync();
        Projects.Clear();
        foreach (var inspection in inspections)
            Projects.Add(new ProjectViewItem(inspection) { HasUnsavedChanges = Tabs.Any(x => x.Project.Id == inspection.Project.Id && x.IsDirty) });
        // Assigning new items raises OnSelectedProjectChanged, which rebuilds Documents.
        SelectedProject = Projects.FirstOrDefault(x => x.Project.Id == selectId) ?? Projects.FirstOrDefault();
        StatusMessage = $"共 {Projects.Count} 个项目，目录：{DevelopmentRoot}";
    }

    private async Task<ProjectKnowledge> EnsureKnowledgeAsync(bool reload = false)
    {
        var project = RequireProject();
        // Knowledge is read again when a reload is forced, when none is cached, or when the cache
        // belongs to another folder.
        if (reload || Knowledge is null || Knowledge.ProjectPath != project.DirectoryPath)
            Knowledge = await _assistant.ReadKnowledgeAsync(project, _documents.Definitions);
        return Knowledge;
    }

    private async Task<DocumentTab> GetOrOpenTabAsync(DevelopmentProject project, DocumentDefinition definition)
    {
        // The lookup relies on DocumentTab.Key having the form Id|FileName, which keeps one tab
        // per project and file.
        var tab = Tabs.FirstOrDefault(x => x.Key == project.Id + "|" + definition.FileName);
        if (tab is not null) return tab;
        tab = new DocumentTab(project, definition, await _documents.ReadAsync(project, definition));
        // The editor is filled before the handler is attached, so the initial text does not mark
        // the tab dirty.
        SetEditor(tab, null);
        tab.PropertyChanged += OnTabPropertyChanged;
        Tabs.Add(tab);
        return tab;
    }

    /// <summary>
    /// An open tab (with its unsaved edits merged) is used as it is; otherwise the document is read
    /// into a tab that is not shown.
    /// </summary>
    private async Task<DocumentTab> CurrentDocumentAsync(DevelopmentProject project, string displayName)
    {
        var definition = Definition(displayName);
        var tab = Tabs.FirstOrDefault(x => x.Key == project.Id + "|" + definition.FileName);
        // A document that is not open is read from disk into a tab that is never added to Tabs.
        if (tab is null) return new DocumentTab(project, definition, await _documents.ReadAsync(project, definition));
        MergeEditor(tab);
        return tab;
    }

    private void RemoveTab(DocumentTab tab)
    {
        // The handler is detached first so a closed tab raises no further updates; the project's
        // flag is then recomputed without it.
        tab.PropertyChanged -= OnTabPropertyChanged;
        Tabs.Remove(tab);
        UpdateUnsavedState(tab.Project.Id);
    }

    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not DocumentTab tab) return;
        // Editor changes made outside SetEditor mark the tab dirty, and IsDirty changes propagate
        // to the project's unsaved flag.
        if (e.PropertyName == nameof(DocumentTab.EditorContent) && !_settingEditor) tab.IsDirty = true;
        else if (e.PropertyName == nameof(DocumentTab.IsDirty)) UpdateUnsavedState(tab.Project.Id);
    }

    private void UpdateUnsavedState(string projectId)
    {
        foreach (var item in Projects.Where(x => x.Project.Id == projectId))
            item.HasUnsavedChanges = Tabs.Any(x => x.Project.Id == projectId && x.IsDirty);
    }

    /// <summary>
    /// Writes the editor text into FullContent: through MarkdownSectionService.Replace when a
    /// section is shown, as the whole text otherwise. Untouched tabs are left as read.
    /// </summary>
    private void MergeEditor(DocumentTab tab)
    {
        if (!tab.IsDirty) return;
        // A shown section is spliced back into the full text; with no section selected, the editor
        // holds the whole document.
        SetFullContent(tab, tab.SelectedSection is null ? tab.EditorContent : MarkdownSectionService.Replace(tab.FullContent, tab.SelectedSection, tab.EditorContent));
    }

    /// <summary>
    /// Replaces the document text and shows the same section again, found by title, level and its
    /// place among sections of that name, since the offsets have moved.
    /// </summary>
    private void SetFullContent(DocumentTab tab, string content)
    {
        var section = tab.SelectedSection;
        // The ordinal must come from the old text, because the section offsets refer to it.
        var ordinal = section is null ? 0 : Ordinal(tab.FullContent, section);
        tab.FullContent = content;
        SetEditor(tab, section is null ? null : FindSection(content, section, ordinal));
    }

    private void SetEditor(DocumentTab tab, MarkdownSection? section)
    {
        // The flag is raised around the assignments so OnTabPropertyChanged ignores these
        // programmatic changes.
        _settingEditor = true;
        tab.SelectedSection = section;
        tab.EditorContent = section is null ? tab.FullContent : MarkdownSectionService.Read(tab.FullContent, section);
        _settingEditor = false;
        // Only the visible tab's sections are listed, so background tabs leave Sections alone.
        if (tab == SelectedTab) LoadSections();
    }

    private void LoadSections()
    {
        Sections.Clear();
        if (SelectedTab is null) return;
        foreach (var section in MarkdownSectionService.Parse(SelectedTab.FullContent)) Sections.Add(new MarkdownSectionItem(section));
    }

    private static int Ordinal(string markdown, MarkdownSection section) =>
        MarkdownSectionService.Parse(markdown).Count(x => x.Title == section.Title && x.Level == section.Level && x.Start < section.Start);

    private static MarkdownSection? FindSection(string markdown, MarkdownSection section, int ordinal) =>
        MarkdownSectionService.Parse(markdown).Where(x => x.Title == section.Title && x.Level == section.Level).ElementAtOrDefault(ordinal);

    /// <summary>
    /// First throws when no definition has this name; inside a command RunAsync reports that.
    /// </summary>
    private DocumentDefinition Definition(string displayName) => _documents.Definitions.First(x => x.DisplayName == displayName);

    private DevelopmentProject RequireProject() => SelectedProject?.Project ?? throw new InvalidOperationException("请先选择一个项目。");

    private async Task RunAsync(string operation, Func<Task> action)
    {
        IsBusy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Exceptions are logged and shown but not rethrown, so a failing command leaves the
            // screen usable.
            _logger.Log(AppLogLevel.Error, ModuleId, operation, $"{operation}失败：{ex.Message}", ex);
            _dialogs.Error(operation + "失败", ex.Message);
        }
        finally
        {
            // IsBusy is reset even after an error.
            IsBusy = false;
        }
    }
}

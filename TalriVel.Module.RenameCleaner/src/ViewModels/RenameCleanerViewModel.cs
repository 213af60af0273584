/*
 * Drives the rename page. Observable fields mirror the saved options: LoadAsync fills them from
 * the service state, and BuildOptions copies them back into a new RenameCleanerOptions for every
 * service call. Rules are edited as type/value items and converted to and from rule lines with
 * RenameCleanerEngine.MakeRule and SplitRule. ScanAsync fills the preview and subscribes to each
 * item's PropertyChanged, so a hand-edited NewName is checked again. ExecuteAsync, UndoAsync and
 * DeleteFileAsync act on the current preview items, so a scan has to run first for there to be
 * anything to act on.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.RenameCleaner.Models;
using TalriVel.Module.RenameCleaner.Services;

namespace TalriVel.Module.RenameCleaner.ViewModels;

/// <summary>重命名工具页面：文件夹、选项、规则、预览、执行、撤销和历史。</summary>
public sealed partial class RenameCleanerViewModel(
    IRenameCleanerService service,
    IFolderPickerService folderPicker,
    INotificationService notifications,
    IDialogService dialogs) : ObservableObject
{
    [ObservableProperty] private string? _selectedFolder;
    [ObservableProperty] private bool _includeSubfolders = true;
    [ObservableProperty] private bool _collapseSpaces = true;
    [ObservableProperty] private bool _caseInsensitive = true;
    [ObservableProperty] private bool _highlightNameDifferences = true;
    [ObservableProperty] private RenameConflictStrategy _conflictStrategy;
    [ObservableProperty] private RenameCase _case;
    [ObservableProperty] private string _prefix = string.Empty;
    [ObservableProperty] private string _suffix = string.Empty;
    [ObservableProperty] private int _numberStart;
    [ObservableProperty] private int _numberPadding;
    [ObservableProperty] private string _dateFormat = string.Empty;
    [ObservableProperty] private string _separator = string.Empty;
    /// <summary>
    /// The default is one of the RuleTypes labels, which MakeRule receives together with the value.
    /// </summary>
    [ObservableProperty] private string _newRuleType = "任意位置";
    [ObservableProperty] private string _newRuleValue = string.Empty;
    [ObservableProperty] private RenameRuleEditorItem? _selectedRule;
    [ObservableProperty] private RenamePreviewItem? _selectedPreviewItem;
    [ObservableProperty] private bool _hasBackup;
    [ObservableProperty] private string _statusText = string.Empty;

    public ObservableCollection<string> Folders { get; } = [];
    public ObservableCollection<RenameRuleEditorItem> Rules { get; } = [];
    public ObservableCollection<RenamePreviewItem> PreviewItems { get; } = [];
    public ObservableCollection<RenameSuggestionItem> Suggestions { get; } = [];
    public ObservableCollection<RenameHistoryItem> History { get; } = [];

    public IReadOnlyList<string> RuleTypes { get; } = ["前缀", "后缀", "正则", "任意位置"];

    public IReadOnlyList<RenameOption<RenameConflictStrategy>> ConflictStrategies { get; } =
    [
        new("跳过冲突", RenameConflictStrategy.Skip),
        new("自动追加编号", RenameConflictStrategy.AppendNumber),
        new("确认后覆盖", RenameConflictStrategy.ConfirmOverwrite)
    ];

    public IReadOnlyList<RenameOption<RenameCase>> Cases { get; } =
    [
        new("保持原样", RenameCase.Unchanged),
        new("全部大写", RenameCase.Upper),
        new("全部小写", RenameCase.Lower),
        new("首字母大写", RenameCase.FirstLetter),
        new("单词首字母大写", RenameCase.Title)
    ];

    /// <summary>
    /// The toolkit generates LoadCommand from this method. LoadAsync replaces the folders, rules
    /// and history, and overwrites every option field with the stored values.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        var state = await service.LoadAsync();
        var options = state.Options;
        Folders.Clear();
        foreach (var folder in options.Folders) Folders.Add(folder);
        IncludeSubfolders = options.IncludeSubfolders;
        CollapseSpaces = options.CollapseSpaces;
        CaseInsensitive = options.CaseInsensitive;
        HighlightNameDifferences = options.HighlightNameDifferences;
        ConflictStrategy = options.ConflictStrategy;
        Case = options.Template.Case;
        Prefix = options.Template.Prefix;
        Suffix = options.Template.Suffix;
        NumberStart = options.Template.NumberStart;
        NumberPadding = options.Template.NumberPadding;
        DateFormat = options.Template.DateFormat;
        Separator = options.Template.Separator;
        SetRules(state.Rules);
        SetHistory(state.History);
        HasBackup = state.HasBackup;
    }

    [RelayCommand]
    private void AddFolder()
    {
        var folder = folderPicker.PickFolder("选择要清理文件名的文件夹");
        // Blank picks and folders already listed, compared case-insensitively, are ignored.
        if (!string.IsNullOrWhiteSpace(folder) && !Folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            Folders.Add(folder);
        }
    }

    [RelayCommand]
    private void RemoveFolder(string? folder)
    {
        // An explicit parameter wins over the selected folder, and with neither nothing is
        // removed.
        if ((folder ?? SelectedFolder) is { } value) Folders.Remove(value);
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        await service.SaveSettingsAsync(BuildOptions());
        notifications.Show("重命名设置已保存", NotificationLevel.Success);
    }

    [RelayCommand]
    private void AddRule()
    {
        // Only a null or empty value is refused, so a whitespace value is still added. The input
        // box is cleared afterwards.
        if (string.IsNullOrEmpty(NewRuleValue)) return;
        Rules.Add(new RenameRuleEditorItem(NewRuleType, NewRuleValue));
        NewRuleValue = string.Empty;
    }

    [RelayCommand]
    private void RemoveRule(RenameRuleEditorItem? rule)
    {
        if ((rule ?? SelectedRule) is { } value) Rules.Remove(value);
    }

    [RelayCommand]
    private async Task SaveRulesAsync()
    {
        // Saves the rule lines built from the editor items as they are now.
        await service.SaveRulesAsync(RuleLines());
        notifications.Show($"已保存 {Rules.Count} 条清理规则", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task ImportRulesAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "规则文本|*.txt|所有文件|*.*", Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        var imported = await service.ImportRulesAsync(dialog.FileName);
        // Imported lines are appended and duplicates are collapsed case-insensitively. The message
        // counts every imported line, including ones already present.
        SetRules(RuleLines().Concat(imported).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        notifications.Show($"已导入 {imported.Count} 条规则", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task ExportRulesAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "规则文本|*.txt", FileName = "remove_chars.txt" };
        if (dialog.ShowDialog() != true) return;
        await service.ExportRulesAsync(dialog.FileName, RuleLines());
        notifications.Show("规则已导出：" + dialog.FileName, NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Old items are unsubscribed before the clear, so discarded items no longer trigger
        // revalidation.
        foreach (var item in PreviewItems) item.PropertyChanged -= OnPreviewItemChanged;
        PreviewItems.Clear();
        // The current folders, rules and option fields are used, even if they were never saved.
        var items = await service.ScanAsync(Folders.ToList(), RuleLines(), BuildOptions());
        foreach (var item in items)
        {
            item.PropertyChanged += OnPreviewItemChanged;
            PreviewItems.Add(item);
        }

        // The "冲突" literal has to match the status text set by the service and by
        // OnPreviewItemChanged.
        StatusText = $"共 {items.Count} 个文件，可重命名 {items.Count(x => x.CanRename)}，冲突 {items.Count(x => x.Status == "冲突")}";
    }

    [RelayCommand]
    private async Task ReviewAsync()
    {
        Suggestions.Clear();
        foreach (var suggestion in await service.ReviewAsync(Folders.ToList(), BuildOptions()))
        {
            // Only suggestions at the "高置信" level start out selected.
            Suggestions.Add(new RenameSuggestionItem(suggestion) { IsSelected = suggestion.Level == "高置信" });
        }

        notifications.Show(Suggestions.Count == 0 ? "未发现疑似广告标记" : $"发现 {Suggestions.Count} 条建议规则");
    }

    [RelayCommand]
    private void AddSelectedSuggestions()
    {
        var lines = RuleLines();
        // Selected rules already in the list, compared case-insensitively, are not added again.
        var added = Suggestions.Where(x => x.IsSelected).Select(x => x.Rule)
            .Where(x => !lines.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
        SetRules(lines.Concat(added).ToList());
        notifications.Show($"已添加 {added.Count} 条规则");
    }

    [RelayCommand]
    private async Task ExecuteAsync()
    {
        // The confirmation appears only under ConfirmOverwrite when some item shows a conflict.
        // Cancelling returns before any file changes.
        if (ConflictStrategy == RenameConflictStrategy.ConfirmOverwrite && PreviewItems.Any(x => x.Status == "冲突") &&
            !dialogs.Confirm("覆盖确认", "存在冲突的目标文件将被覆盖，是否继续？", true))
        {
            return;
        }

        var result = await service.ExecuteAsync(PreviewItems.ToList(), ConflictStrategy);
        // History and HasBackup are reloaded before the result is reported, then a rescan rebuilds
        // the preview from disk.
        await ReloadHistoryAsync();
        ReportResult("重命名", result);
        await ScanAsync();
    }

    [RelayCommand]
    private async Task UndoAsync()
    {
        var result = await service.UndoAsync();
        ReportResult("撤销", result);
        await ScanAsync();
    }

    [RelayCommand]
    private async Task DeleteFileAsync(RenamePreviewItem? item)
    {
        item ??= SelectedPreviewItem;
        // An explicit item wins over the selected one. Without either, or when the user declines,
        // nothing happens.
        if (item is null || !dialogs.Confirm("移入回收站", $"将“{item.OldName}”移入回收站？", true)) return;
        try
        {
            // The item leaves the preview only after the service call returns. If it throws, the
            // error is shown and the item stays.
            await service.DeleteFileAsync(item.Source);
            item.PropertyChanged -= OnPreviewItemChanged;
            PreviewItems.Remove(item);
            notifications.Show("已移入回收站：" + item.OldName, NotificationLevel.Success);
        }
        catch (Exception ex)
        {
            dialogs.Error("删除失败", ex.Message);
        }
    }

    [RelayCommand]
    private Task ShowHistoryAsync() => ReloadHistoryAsync();

    /// <summary>
    /// Reads the whole stored state again but applies only the history and the backup flag.
    /// </summary>
    private async Task ReloadHistoryAsync()
    {
        var state = await service.LoadAsync();
        SetHistory(state.History);
        HasBackup = state.HasBackup;
    }

    private void ReportResult(string action, RenameOperationResult result)
    {
        // Partial failures list every failure message, one per line, in the dialog details.
        if (result.Failed.Count > 0)
        {
            dialogs.Error($"{action}部分失败", $"成功 {result.Count}，失败 {result.Failed.Count}", string.Join(Environment.NewLine, result.Failed));
        }
        else
        {
            notifications.Show($"{action}完成：{result.Count} 个文件", NotificationLevel.Success);
        }
    }

    /// <summary>手动修改新名称后重新检查：空名称、未改变、磁盘已存在或与其他计划重复。</summary>
    private void OnPreviewItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes, including the UpdateValidation calls below, are ignored.
        if (e.PropertyName != nameof(RenamePreviewItem.NewName) || sender is not RenamePreviewItem item) return;
        var target = Path.Combine(item.Directory, item.NewName);
        // A name with nothing before its extension, such as ".txt", is treated as empty and
        // skipped.
        if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(item.NewName)))
        {
            item.UpdateValidation("跳过", "清理后文件名为空");
        }
        else if (item.NewName == item.OldName)
        {
            item.UpdateValidation("无需处理", "未命中规则");
        }
        else if (File.Exists(target) || Directory.Exists(target) ||
                 PreviewItems.Any(x => x != item && x.CanRename &&
                                       string.Equals(Path.Combine(x.Directory, x.NewName), target, StringComparison.OrdinalIgnoreCase)))
        {
            // A conflict is an existing file or folder at the target, or another renameable item
            // aiming at the same path compared case-insensitively. Only the edited item is checked
            // again, not the items it now collides with.
            item.UpdateValidation("冲突", "目标文件已存在或与本次计划重复", target);
        }
        else
        {
            item.UpdateValidation("可重命名", "手动修改");
        }
    }

    /// <summary>
    /// Each call builds a fresh options object, with a copy of the folder list.
    /// </summary>
    private RenameCleanerOptions BuildOptions() => new()
    {
        Folders = Folders.ToList(),
        IncludeSubfolders = IncludeSubfolders,
        CollapseSpaces = CollapseSpaces,
        CaseInsensitive = CaseInsensitive,
        HighlightNameDifferences = HighlightNameDifferences,
        ConflictStrategy = ConflictStrategy,
        Template = new RenameTemplate
        {
            Prefix = Prefix,
            Suffix = Suffix,
            NumberStart = NumberStart,
            NumberPadding = NumberPadding,
            DateFormat = DateFormat,
            Case = Case,
            Separator = Separator
        }
    };

    /// <summary>
    /// Each editor item is converted back to the rule line format that the service and SplitRule
    /// use.
    /// </summary>
    private List<string> RuleLines() => Rules.Select(x => RenameCleanerEngine.MakeRule(x.Type, x.Value)).ToList();

    /// <summary>
    /// Replaces every editor item, splitting each line with SplitRule.
    /// </summary>
    private void SetRules(IEnumerable<string> rules)
    {
        Rules.Clear();
        foreach (var (type, value) in rules.Select(RenameCleanerEngine.SplitRule))
        {
            Rules.Add(new RenameRuleEditorItem(type, value));
        }
    }

    private void SetHistory(IEnumerable<RenameHistoryItem> history)
    {
        History.Clear();
        foreach (var item in history) History.Add(item);
    }
}

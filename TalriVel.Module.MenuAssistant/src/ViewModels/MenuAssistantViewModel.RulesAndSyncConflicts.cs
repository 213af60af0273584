/*
 * Handles the menu rule editor and the sync centre for the menu assistant. Rule commands import,
 * export, edit, save and delete rules through _service. Each change reloads the rule lists and
 * then the sync centre, and UpdateMenuRules pushes numbering exclusions into the global
 * EditorDishNumberingPolicy. Sync commands share the IsSyncInProgress flag: each one returns early
 * while it is set and clears it in finally, so only one sync or conflict resolution runs at a
 * time. RunSyncAsync takes a snapshot of the editor before it syncs, so an unedited open menu can
 * be reloaded from the refreshed data afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Services;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.UI.Controls;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    [RelayCommand]
    private async Task ExportMenuRulesAsync()
    {
        // Cancelling the dialog returns before anything is serialized or written.
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "规则 JSON|*.json", FileName = "menu-rules.json" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Serializes the whole MenuRules collection, disabled rules included, as indented JSON
            // with default property naming.
            var json = System.Text.Json.JsonSerializer.Serialize(MenuRules, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(dialog.FileName, json);
            _notifications.Show("规则已导出：" + dialog.FileName, NotificationLevel.Success);
        }
        catch (Exception ex)
        {
            // Any failure, such as a locked or read-only file, is logged and reported and is not
            // rethrown.
            _logger.Log(AppLogLevel.Error, nameof(MenuAssistant), "ExportMenuRules", ex.Message, ex);
            _notifications.Show("规则导出失败", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task ImportMenuRulesAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "规则 JSON|*.json", Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var json = await File.ReadAllTextAsync(dialog.FileName);
            // A JSON literal null gives an empty list, while malformed JSON throws and reaches the
            // catch block.
            var rules = System.Text.Json.JsonSerializer.Deserialize<List<MenuRule>>(json) ?? [];
            // Rules with a blank Name or MatchContent are dropped without comment. For example, 5
            // rules where 2 have blank names saves 3, and the notification reports 3.
            var valid = rules.Where(rule => !string.IsNullOrWhiteSpace(rule.Name) && !string.IsNullOrWhiteSpace(rule.MatchContent)).ToList();
            foreach (var rule in valid)
            {
                // A missing or empty Id gets a fresh Guid, so the service sees a distinct rule;
                // non-empty ids are passed through unchanged.
                if (rule.Id == Guid.Empty) rule.Id = Guid.NewGuid();
                // Rules are saved one at a time, so rules saved before a failing one are not
                // undone by this method.
                await _service.SaveMenuRuleAsync(rule);
            }
            // The rule lists are reloaded before the sync centre, which then reflects the newly
            // saved rules.
            await RefreshMenuRulesAsync();
            await RefreshSyncCenterAsync();
            _notifications.Show($"已导入 {valid.Count} 条规则", NotificationLevel.Success);
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, nameof(MenuAssistant), "ImportMenuRules", ex.Message, ex);
            _notifications.Show("规则导入失败，未写入无效内容", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private void EditMenuRule(MenuRule? rule)
    {
        if (rule is null) return;
        // Edits go to a copy, so the listed rule stays unchanged until SaveMenuRuleAsync persists
        // the editor.
        MenuRuleEditor = CloneMenuRule(rule);
    }

    [RelayCommand]
    private async Task SaveMenuRuleAsync()
    {
        if (string.IsNullOrWhiteSpace(MenuRuleEditor.Name) || string.IsNullOrWhiteSpace(MenuRuleEditor.MatchContent))
        {
            _notifications.Show("请填写规则名称和匹配内容", NotificationLevel.Warning);
            return;
        }
        // Numbering-exclusion rules are forced into the DishProcessing category, so they always
        // appear in DishProcessingRules.
        if (MenuRuleEditor.Action == MenuRuleAction.ExcludeNumbering)
            MenuRuleEditor.Category = MenuRuleCategory.DishProcessing;

        // A rule conflicts when it is enabled, is not the rule being edited (matched by Id), has a
        // different action and has overlapping match content.
        var conflicts = MenuRules
            .Where(rule => rule.IsEnabled && rule.Id != MenuRuleEditor.Id && rule.Action != MenuRuleEditor.Action && RuleMatchMayOverlap(rule, MenuRuleEditor))
            .ToList();
        // The confirmation names only the first conflict; declining leaves the editor unchanged
        // and saves nothing.
        if (conflicts.Count > 0 && !_dialogs.Confirm("发现规则可能冲突", $"当前规则可能与“{conflicts[0].Name}”冲突（匹配内容重叠但动作不同），是否继续保存？"))
            return;

        await _service.SaveMenuRuleAsync(MenuRuleEditor);
        await RefreshMenuRulesAsync();
        await RefreshSyncCenterAsync();
        // The editor is reset for a new rule but keeps the last category, so consecutive rules
        // default to the same tab.
        MenuRuleEditor = new MenuRule { Category = MenuRuleEditor.Category };
        _notifications.Show("规则已保存", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task DeleteMenuRuleAsync(MenuRule? rule)
    {
        if (rule is null || !_dialogs.Confirm("删除规则", $"将删除规则“{rule.Name}”，是否继续？", true)) return;
        await _service.DeleteMenuRuleAsync(rule.Id);
        await RefreshMenuRulesAsync();
        await RefreshSyncCenterAsync();
        // Clears the editor if it was holding the deleted rule, so it no longer shows that rule.
        if (MenuRuleEditor.Id == rule.Id) MenuRuleEditor = new MenuRule();
    }

    private async Task RefreshMenuRulesAsync()
    {
        UpdateMenuRules(await _service.GetMenuRulesAsync());
    }

    /// <summary>
    /// Rebuilds the full rule list and the four category lists from one fetched snapshot. A
    /// category outside these four appears only in MenuRules.
    /// </summary>
    private void UpdateMenuRules(IReadOnlyList<MenuRule> rules)
    {
        Replace(MenuRules, rules);
        Replace(SingleMealRules, rules.Where(rule => rule.Category == MenuRuleCategory.SingleMeal));
        Replace(MultiMealRules, rules.Where(rule => rule.Category == MenuRuleCategory.MultiMeal));
        Replace(DishProcessingRules, rules.Where(rule => rule.Category == MenuRuleCategory.DishProcessing));
        Replace(OtherRules, rules.Where(rule => rule.Category == MenuRuleCategory.Other));
        // Joins the EditorNumberingExclusions text with each enabled Exact exclusion rule's
        // content, one per line. For example, editor text "A" and rules "B" and "C" give
        // "A\nB\nC"; disabled rules add nothing.
        var exactExclusions = string.Join(Environment.NewLine, new[] { EditorNumberingExclusions }.Concat(rules.Where(rule => rule.IsEnabled && rule.Action == MenuRuleAction.ExcludeNumbering && rule.MatchMode == MenuRuleMatchMode.Exact).Select(rule => rule.MatchContent)));
        // Builds the same joined list for Contains-mode exclusion rules, starting from
        // EditorNumberingExclusionKeywords.
        var keywordExclusions = string.Join(Environment.NewLine, new[] { EditorNumberingExclusionKeywords }.Concat(rules.Where(rule => rule.IsEnabled && rule.Action == MenuRuleAction.ExcludeNumbering && rule.MatchMode == MenuRuleMatchMode.Contains).Select(rule => rule.MatchContent)));
        // Sets a static policy, so the exclusions apply to every user of EditorDishNumberingPolicy
        // and not only to this view model.
        TalriVel.Core.EditorDishNumberingPolicy.SetExcludedDishNames(exactExclusions, keywordExclusions);
        // The numbering display depends on the exclusions just set, so it is raised by hand.
        OnPropertyChanged(nameof(EditorDishNumberDisplay));
    }

    /// <summary>
    /// Copies each listed rule property into a new instance; the editor and the list item then no
    /// longer share the object.
    /// </summary>
    private static MenuRule CloneMenuRule(MenuRule rule) => new()
    {
        Id = rule.Id,
        Name = rule.Name,
        Category = rule.Category,
        IsEnabled = rule.IsEnabled,
        MatchContent = rule.MatchContent,
        MatchMode = rule.MatchMode,
        Action = rule.Action,
        Priority = rule.Priority,
        UpdatedAt = rule.UpdatedAt
    };

    /// <summary>
    /// When both rules are Exact, overlap means the trimmed contents are equal, ignoring case.
    /// Otherwise either content containing the other counts, so an Exact "Soup" and a Contains
    /// "soup" overlap. An empty trimmed content is contained in any string, so it overlaps
    /// everything.
    /// </summary>
    private static bool RuleMatchMayOverlap(MenuRule left, MenuRule right)
    {
        var a = left.MatchContent.Trim();
        var b = right.MatchContent.Trim();
        if (left.MatchMode == MenuRuleMatchMode.Exact && right.MatchMode == MenuRuleMatchMode.Exact)
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        return a.Contains(b, StringComparison.OrdinalIgnoreCase) || b.Contains(a, StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private async Task TestServerConnectionAsync()
    {
        try
        {
            // Set before the await so the status shows progress while the request runs.
            ServerConnectionStatus = "正在连接...";
            var result = await _dataSources.TestConnectionAsync(ServerApiAddress);
            ServerConnectionStatus = result.IsConnected ? "已连接" : "连接异常";
            ServerVersion = result.Version;
            // The sync status is read back from the data source service after the test.
            DataSyncStatus = _dataSources.SyncStatus;
            _notifications.Show($"{result.Message}，版本：{result.Version}", result.IsConnected ? NotificationLevel.Success : NotificationLevel.Warning);
        }
        catch (MenuCloudException ex)
        {
            // Only MenuCloudException is handled here; other exceptions leave the command.
            ServerConnectionStatus = "连接失败";
            DataSyncStatus = "同步失败";
            _notifications.Show(ex.UserMessage, NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task SaveServerSettingsAsync()
    {
        try
        {
            // The order is persist settings, reconfigure realtime, sync if cloud, then reload
            // data, so the reload reads from the newly chosen source.
            var mode = UseCloudDataSource ? MenuDataSourceMode.Cloud : MenuDataSourceMode.Local;
            await _dataSources.SaveSettingsAsync(mode, ServerApiAddress);
            await _realtime.ConfigureAsync(mode == MenuDataSourceMode.Cloud, ServerApiAddress);
            if (mode == MenuDataSourceMode.Cloud)
                await RunSyncAsync(isAutomatic: true, notify: false);
            await RefreshAllAsync();
            await RefreshSyncCenterAsync();
            RefreshDataSourceState();
            // Local mode gets a fixed status; cloud mode keeps the status left by earlier
            // connection tests or syncs.
            ServerConnectionStatus = mode == MenuDataSourceMode.Local ? "本地数据库" : ServerConnectionStatus;
            _notifications.Show(mode == MenuDataSourceMode.Local ? "已切换到本地数据库" : "已切换到云端服务器", NotificationLevel.Success);
        }
        catch (MenuCloudException ex)
        {
            // Refreshes the shown source state so the UI matches whatever settings are in effect
            // after the failure.
            RefreshDataSourceState();
            _notifications.Show(ex.UserMessage, NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task SynchronizeNowAsync()
    {
        await RunSyncAsync(isAutomatic: false, notify: true);
    }

    [RelayCommand]
    private void ShowSyncConflictComparison(MenuSyncConflict? conflict)
    {
        if (conflict is null) return;
        SelectedSyncConflict = conflict;
        IsSyncConflictComparisonOpen = true;
    }

    [RelayCommand]
    private void CloseSyncConflictComparison()
    {
        IsSyncConflictComparisonOpen = false;
        SelectedSyncConflict = null;
    }

    [RelayCommand]
    private async Task UseLocalSyncVersionAsync(MenuSyncConflict? conflict)
        => await ResolveSyncConflictAsync(conflict, MenuSyncConflictResolution.UseLocal);

    [RelayCommand]
    private async Task UseCloudSyncVersionAsync(MenuSyncConflict? conflict)
        => await ResolveSyncConflictAsync(conflict, MenuSyncConflictResolution.UseCloud);

    [RelayCommand]
    private void ShowEditorRealtimeConflict()
    {
        // Reopens the comparison only when a conflict is still selected.
        if (SelectedSyncConflict is not null)
            IsSyncConflictComparisonOpen = true;
    }

    [RelayCommand]
    private async Task BeginManualMenuMergeAsync(MenuSyncConflict? conflict)
    {
        // A merge needs the local menu, which is loaded into the editor as the starting point.
        if (conflict?.LocalMenu is null) return;
        LoadMenuEditor(conflict.LocalMenu);
        _manualMergeConflictId = conflict.Id;
        _editorEntityType = "menus";
        // The cloud version becomes the editor's server baseline, so a save is treated as based on
        // the cloud copy.
        _editorServerVersion = conflict.CloudVersion;
        // The fingerprint comes from the cloud menu when present, otherwise from the local one.
        // RunSyncAsync treats the editor as unchanged only when its current fingerprint equals
        // this value.
        _editorLoadedFingerprint = MenuDraftContentFingerprint.Create(conflict.CloudMenu ?? conflict.LocalMenu, (conflict.CloudMenu ?? conflict.LocalMenu).Dishes);
        IsSyncConflictComparisonOpen = false;
        SelectedTabIndex = 1;
        await SwitchEditorPresenceAsync("menus", Editor.Id, Editor.Name);
        _remoteVersionNotice = $"正在手动合并菜单【{conflict.MenuName}】，请参考差异修改后点击保存。";
        HasEditorConflict = false;
        UpdateEditorCollaborationNotice();
    }

    [RelayCommand]
    private async Task UseCloudForAllSyncConflictsAsync()
    {
        // Counts menu and business conflicts together; nothing happens when there are none or a
        // sync is running.
        var total = SyncConflicts.Count + BusinessSyncConflicts.Count;
        if (total == 0 || IsSyncInProgress) return;
        if (!_dialogs.Confirm("采用云端版本", $"将用云端数据处理全部 {total} 条同步冲突。本地同步前会自动创建备份，是否继续？")) return;
        IsSyncInProgress = true;
        try
        {
            // Progress<T> posts each report to the context it was created on, so SyncProgressText
            // is updated on the UI thread.
            var progress = new Progress<MenuSyncProgress>(value => SyncProgressText = value.Display);
            var result = await _menuSync.ResolveAllConflictsWithCloudAsync(progress);
            SyncProgressText = result.Message;
            // Data is reloaded only on success, but the sync centre is always refreshed to show
            // the remaining conflicts.
            if (result.IsSuccess)
                await RefreshAllAsync();
            await RefreshSyncCenterAsync();
            _notifications.Show(result.Message, result.IsSuccess ? NotificationLevel.Success : NotificationLevel.Warning);
        }
        finally { IsSyncInProgress = false; }
    }

    [RelayCommand]
    private void ShowBusinessSyncConflictComparison(BusinessSyncConflict? conflict)
    {
        if (conflict is null) return;
        SelectedBusinessSyncConflict = conflict;
        // The merge text starts as the local payload, which the user then edits.
        MergedBusinessSyncPayload = conflict.LocalPayload;
        IsBusinessSyncConflictComparisonOpen = true;
    }

    [RelayCommand]
    private void CloseBusinessSyncConflictComparison()
    {
        IsBusinessSyncConflictComparisonOpen = false;
        SelectedBusinessSyncConflict = null;
        MergedBusinessSyncPayload = string.Empty;
    }

    [RelayCommand]
    private async Task UseLocalBusinessSyncVersionAsync(BusinessSyncConflict? conflict)
        => await ResolveBusinessSyncConflictAsync(conflict, MenuSyncConflictResolution.UseLocal);

    [RelayCommand]
    private async Task UseCloudBusinessSyncVersionAsync(BusinessSyncConflict? conflict)
        => await ResolveBusinessSyncConflictAsync(conflict, MenuSyncConflictResolution.UseCloud);

    [RelayCommand]
    private async Task SaveMergedBusinessSyncConflictAsync()
    {
        if (SelectedBusinessSyncConflict is null || IsSyncInProgress) return;
        IsSyncInProgress = true;
        try
        {
            var result = await _menuSync.ResolveBusinessConflictWithPayloadAsync(SelectedBusinessSyncConflict.Id, MergedBusinessSyncPayload);
            // Closing happens only after the service accepts the payload. On ArgumentException or
            // MenuCloudException the dialog stays open with the edited text.
            CloseBusinessSyncConflictComparison();
            await RefreshAllAsync();
            await RefreshSyncCenterAsync();
            _notifications.Show(result.Message, NotificationLevel.Success);
        }
        catch (ArgumentException ex) { _notifications.Show(ex.Message, NotificationLevel.Warning); }
        catch (MenuCloudException ex) { _notifications.Show(ex.UserMessage, NotificationLevel.Error); }
        finally { IsSyncInProgress = false; }
    }

    /// <summary>
    /// Shared by the per-menu UseLocal and UseCloud commands; the busy flag is cleared in finally
    /// even if resolution throws.
    /// </summary>
    private async Task ResolveSyncConflictAsync(MenuSyncConflict? conflict, MenuSyncConflictResolution resolution)
    {
        if (conflict is null || IsSyncInProgress) return;
        IsSyncInProgress = true;
        try
        {
            var progress = new Progress<MenuSyncProgress>(value => SyncProgressText = value.Display);
            var result = await _menuSync.ResolveConflictAsync(conflict.Id, resolution, progress);
            IsSyncConflictComparisonOpen = false;
            SelectedSyncConflict = null;
            await RefreshAllAsync();
            await RefreshSyncCenterAsync();
            // If the editor holds the resolved menu, it is reloaded from the refreshed Records and
            // its version baseline is reset. Merge state is cleared even when the menu no longer
            // exists.
            if (_editorEntityType == "menus" && Editor.Id == conflict.MenuId)
            {
                var refreshed = Records.FirstOrDefault(menu => menu.Id == conflict.MenuId);
                if (refreshed is not null) { LoadMenuEditor(refreshed); await SetEditorVersionBaselineAsync("menus"); }
                _manualMergeConflictId = null;
                _remoteVersionNotice = string.Empty;
                UpdateEditorCollaborationNotice();
            }
            _notifications.Show(result.Message, result.IsSuccess ? NotificationLevel.Success : NotificationLevel.Warning);
        }
        finally
        {
            IsSyncInProgress = false;
        }
    }

    /// <summary>
    /// The business-data counterpart of ResolveSyncConflictAsync, without progress reporting or
    /// editor reload.
    /// </summary>
    private async Task ResolveBusinessSyncConflictAsync(BusinessSyncConflict? conflict, MenuSyncConflictResolution resolution)
    {
        if (conflict is null || IsSyncInProgress) return;
        IsSyncInProgress = true;
        try
        {
            var result = await _menuSync.ResolveBusinessConflictAsync(conflict.Id, resolution);
            IsBusinessSyncConflictComparisonOpen = false;
            SelectedBusinessSyncConflict = null;
            await RefreshAllAsync();
            await RefreshSyncCenterAsync();
            _notifications.Show(result.Message, result.IsSuccess ? NotificationLevel.Success : NotificationLevel.Warning);
        }
        finally
        {
            IsSyncInProgress = false;
        }
    }

    private async Task RunSyncAsync(bool isAutomatic, bool notify)
    {
        if (IsSyncInProgress)
            return;

        // Captures the open entity before syncing, because RefreshAllAsync can replace the
        // collections the editor was loaded from.
        var openEntityType = _editorEntityType;
        var openEntityId = Editor.Id;
        // The editor counts as unchanged only for menus or templates with a stored fingerprint
        // that equals the current one; a blank fingerprint always means changed.
        var editorHadNoChanges = openEntityType is "menus" or "templates"
            && !string.IsNullOrWhiteSpace(_editorLoadedFingerprint)
            && string.Equals(_editorLoadedFingerprint, CurrentEditorFingerprint(), StringComparison.Ordinal);

        IsSyncInProgress = true;
        SyncProgressText = "正在检查同步状态...";
        try
        {
            var progress = new Progress<MenuSyncProgress>(value => SyncProgressText = value.Display);
            var result = await _menuSync.SynchronizeAsync(
                progress,
                isAutomatic: isAutomatic);

            SyncProgressText = result.Message;
            RefreshDataSourceState();
            if (result.IsSuccess)
            {
                await RefreshAllAsync();
                // If the open item's content changed remotely and the user made no edits, the
                // editor reloads it. A user's unsaved edits are never overwritten.
                if (editorHadNoChanges && openEntityType is not null)
                {
                    var latest = (openEntityType == "templates" ? Templates : Records)
                        .FirstOrDefault(menu => menu.Id == openEntityId);
                    if (latest is not null && !string.Equals(
                            _editorLoadedFingerprint,
                            MenuDraftContentFingerprint.Create(latest, latest.Dishes),
                            StringComparison.Ordinal))
                    {
                        LoadMenuEditor(latest);
                        await SetEditorVersionBaselineAsync(openEntityType!);
                        _notifications.Show($"菜单【{latest.Name}】已更新到云端最新版本", NotificationLevel.Information);
                    }
                }
            }
            await RefreshSyncCenterAsync();
            if (notify)
                _notifications.Show(result.IsSuccess ? result.Message : result.ErrorMessage, result.IsSuccess ? NotificationLevel.Success : NotificationLevel.Warning);
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown as a warning only when notify is set; automatic
            // syncs fail silently apart from the progress text.
            _logger.Log(AppLogLevel.Error, nameof(MenuAssistant), "MenuSync", ex.Message, ex);
            SyncProgressText = "同步失败，本地数据已保留";
            if (notify)
                _notifications.Show("同步失败，本地数据已保留。", NotificationLevel.Warning);
        }
        finally
        {
            IsSyncInProgress = false;
        }
    }

    /// <summary>
    /// Writes a progress report's display text into SyncProgressText, as the inline Progress
    /// callbacks above do.
    /// </summary>
    private void WriteMenuSyncProgress(MenuSyncProgress value) => SyncProgressText = value.Display;
}

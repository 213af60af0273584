/*
 * Commands for the menu library and editor: opening a stored menu or template in the full editor,
 * copying it to the clipboard, cloning it into the editor as today's menu, a template-based draft
 * or a copy, deleting it, reviewing or merging duplicate groups, saving the recycle-bin and
 * dish-numbering settings, and testing parsing rules on sample text. The three clone commands
 * share one sequence. It clones the record under a new Guid, resets the manual multi-meal type
 * flags, reloads the dishes and multi-meal editors, saves the scheduling state and clears the
 * version baseline. Several commands finish with RefreshAllAsync so the lists reload from
 * _service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Opens the library source behind a card. It prefers the instance with the same Id in
    /// Templates or Records and falls back to the resolved source when none is loaded. The
    /// entityType string ("templates" or "menus") is shared by the baseline and presence calls.
    /// </summary>
    private async Task OpenFullMenuEditorAsync(MenuRecord menu)
    {
        var source = ResolveLibrarySourceMenu(menu);
        var entityType = source.IsTemplate ? "templates" : "menus";
        var latest = (source.IsTemplate ? Templates : Records).FirstOrDefault(item => item.Id == source.Id) ?? source;
        LoadMenuEditor(latest);
        await RecognizeMultiMealMenuTypeAsync();
        // The baseline is set only after the editor is loaded and the multi-meal type is
        // recognized.
        await SetEditorVersionBaselineAsync(entityType);
        if (Editor.ContinuityId.HasValue)
        {
            await LoadPreviousContinuityMenusAsync(Editor.ContinuityId.Value);
        }
        else
        {
            // Without a continuity Id, the previous-menus list is emptied so entries from an
            // earlier editor session do not remain.
            UpdatePreviousMenus(Array.Empty<MenuRecord>());
        }
        await RefreshContinuityChoicesAsync();
        SelectedTabIndex = 1;
        await SwitchEditorPresenceAsync(entityType, Editor.Id, Editor.Name);
        // The edit is recorded against the resolved source's Id, not the clicked card's Id.
        await _service.RecordActionAsync(latest.Id, MenuRecentActionType.Edited);
    }
    [RelayCommand]
    private async Task CopyMenuAsync(MenuRecord menu)
    {
        if (menu is null) return;
        // Clipboard.SetText can throw when another process holds the clipboard. The catch also
        // covers a failed RecordActionAsync; both are logged and reported as an error
        // notification.
        try
        {
            System.Windows.Clipboard.SetText(MenuClipboardText.Build(menu));
            await _service.RecordActionAsync(GetLibrarySourceMenuId(menu), MenuRecentActionType.Copied);
            _notifications.Show("菜单内容已复制，可直接 Ctrl+V 粘贴", NotificationLevel.Success);
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "ClipboardCopy", ex.Message, ex);
            _notifications.Show("复制失败，请关闭占用剪贴板的程序后重试", NotificationLevel.Error);
        }
    }
    [RelayCommand]
    private async Task CopyAsTodayAsync(MenuRecord menu)
    {
        if (menu is null) return;
        PrepareSchedulingModeForIncoming(menu);
        // The new Guid makes the clone a separate record when saved. The name gets a suffix, the
        // date becomes today and the template flag is cleared, so copying a template yields an
        // ordinary menu.
        Editor = CloneMenu(menu, Guid.NewGuid(), menu.Name + "（今日）");
        Editor.IsTemplate = false;
        Editor.UseDate = DateTime.Today;
        // Clearing the manual selection and the table-count text keeps the source's multi-meal
        // settings from carrying over before recognition runs on the clone.
        _isMultiMealMenuTypeManuallySelected = false;
        _multiMealTableCountInputText = null;
        Replace(EditorDishes, Editor.Dishes);
        LoadMultiMealEditors(); await RecognizeMultiMealMenuTypeAsync();
        SaveActiveSchedulingState();
        // With no baseline, the draft has no saved version to compare against.
        ClearEditorVersionBaseline();
        await _service.RecordActionAsync(menu.Id, MenuRecentActionType.Copied);
        await RefreshAllAsync();
        _notifications.Show("已复制为今天菜单，请确认后保存", NotificationLevel.Success);
    }
    [RelayCommand]
    private async Task UseTemplateAsync(MenuRecord menu)
    {
        if (menu is null) return;
        PrepareSchedulingModeForIncoming(menu);
        // Works like CopyAsTodayAsync but keeps the name and clears date, customer name and Id,
        // and location, leaving them for the user to fill in.
        Editor = CloneMenu(menu, Guid.NewGuid(), menu.Name);
        Editor.IsTemplate = false;
        Editor.UseDate = null;
        Editor.CustomerName = string.Empty;
        Editor.CustomerId = null;
        Editor.Location = string.Empty;
        _isMultiMealMenuTypeManuallySelected = false;
        _multiMealTableCountInputText = null;
        Replace(EditorDishes, Editor.Dishes);
        LoadMultiMealEditors(); await RecognizeMultiMealMenuTypeAsync();
        SaveActiveSchedulingState();
        ClearEditorVersionBaseline();
        await _service.RecordActionAsync(menu.Id, MenuRecentActionType.Copied);
        await RefreshAllAsync();
        _notifications.Show("模板已用于新排菜，请填写日期、地点和客户", NotificationLevel.Success);
    }
    [RelayCommand]
    private async Task SaveAsAsync()
    {
        // Requires a non-blank name. The current editor, including unsaved edits, is cloned under
        // a new Id. Nothing is persisted and no action is recorded until the user saves.
        if (string.IsNullOrWhiteSpace(Editor.Name)) return;
        PrepareSchedulingModeForIncoming(Editor);
        Editor = CloneMenu(Editor, Guid.NewGuid(), Editor.Name + "（副本）");
        _isMultiMealMenuTypeManuallySelected = false;
        _multiMealTableCountInputText = null;
        Replace(EditorDishes, Editor.Dishes);
        LoadMultiMealEditors(); await RecognizeMultiMealMenuTypeAsync();
        SaveActiveSchedulingState();
        ClearEditorVersionBaseline();
        _notifications.Show("已另存为新菜单，请修改名称或日期后保存", NotificationLevel.Information);
    }

    [RelayCommand]
    private async Task DeleteMenuAsync(MenuRecord menu)
    {
        if (menu is null) return;
        var source = ResolveLibrarySourceMenu(menu);
        // The recycle-bin setting chooses between permanent and soft deletion; the Confirm
        // dialog's third argument is true only for permanent deletes.
        var permanently = !RecycleBinEnabled;
        var target = menu.IsMultiMealLibraryCard ? $"整套菜单“{source.Name}”" : $"“{source.Name}”";
        var message = permanently
            ? $"将永久删除{target}，此操作不可撤销。是否继续？"
            : $"将{target}移入回收站，10 天后自动永久删除。是否继续？";
        if (!_dialogs.Confirm(permanently ? "永久删除菜单" : "移入回收站", message, permanently)) return;
        try
        {
            // Deletion targets the resolved source Id, so deleting a multi-meal library card
            // removes the whole source menu.
            if (permanently) await _service.DeleteMenuAsync(source.Id); else await _service.MoveMenuToRecycleBinAsync(source.Id);
            _notifications.Show(permanently ? "菜单已永久删除" : "菜单已移入回收站", NotificationLevel.Information);
            await RefreshAllAsync(); RefreshDataSourceState();
        }
        catch (MenuCloudException ex) { RefreshDataSourceState(); _notifications.Show(ex.UserMessage, NotificationLevel.Error); }
    }
    [RelayCommand]
    private void ShowDuplicateMenuDetails(MenuRecord menu)
    {
        // The duplicate group is found by membership of the menu's Id; a null menu or a menu
        // outside every group does nothing.
        var group = menu is null ? null : DuplicateMenuGroups.FirstOrDefault(item => item.Menus.Any(candidate => candidate.Id == menu.Id));
        if (group is null) return;
        // Each menu gets a block of labelled fields. A blank device Id is shown as unknown, and
        // the dish summary lists at most the first five non-blank dish names.
        var summaries = string.Join(Environment.NewLine + Environment.NewLine, group.Menus.Select(item =>
            $"菜单ID：{item.Id}\n保存设备：{(string.IsNullOrWhiteSpace(item.LastModifiedDeviceId) ? "未知" : item.LastModifiedDeviceId)}\n保存时间：{item.UpdatedAt:yyyy-MM-dd HH:mm:ss}\n日期：{item.UseDate:yyyy-MM-dd}\n餐别：{item.MealPeriod}\n包厢号：{item.MenuNumber}\n顾客名：{item.CustomerName}\n人数：{item.GuestCount}\n摘要：{string.Join("、", item.Dishes.Where(dish => !string.IsNullOrWhiteSpace(dish.DishName)).Take(5).Select(dish => dish.DishName))}"));
        // Only the first two menus of the group are compared; changes in a third or later menu do
        // not appear in the difference text.
        var primary = group.Menus[0];
        var secondary = group.Menus[1];
        var differences = MenuComparisonService.Compare(primary, secondary)
            .Where(item => item.State != MenuDifferenceState.Unchanged)
            .Select(item => $"{item.State}：{item.DishName}")
            .ToList();
        var differenceText = differences.Count == 0 ? "前两张菜单的菜品内容一致。" : "前两张菜单菜品差异：\n" + string.Join(Environment.NewLine, differences);
        _dialogs.Information("疑似重复菜单对比", $"同一日期、餐别和包厢存在 {group.Menus.Count} 张菜单，请检查。\n\n{summaries}\n\n{differenceText}");
    }

    [RelayCommand]
    private async Task KeepDuplicateMenusAsync(MenuRecord menu)
    {
        var group = menu is null ? null : DuplicateMenuGroups.FirstOrDefault(item => item.Menus.Any(candidate => candidate.Id == menu.Id));
        if (group is null || !_dialogs.Confirm("保留重复菜单", "确认这些菜单都需要保留，并将当前组合标记为非异常？", false)) return;
        // The review is keyed by the group's signature, and its sync item Id is derived from that
        // signature, so it is tied to this exact combination of menus.
        var review = new MenuDuplicateReview(group.Signature, DateTime.Now, _menuSync.DeviceName);
        var json = System.Text.Json.JsonSerializer.Serialize(review);
        await _service.SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(
            MenuDuplicateDetectionService.CreateReviewId(group.Signature),
            "menu-duplicate-reviews",
            json,
            review.ReviewedAt,
            review.ReviewedDevice,
            false));
        await RefreshAllAsync();
        _notifications.Show("已保留这些菜单；组内菜单发生变化时会重新检查", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task MergeDuplicateMenusAsync(MenuRecord menu)
    {
        var group = menu is null ? null : DuplicateMenuGroups.FirstOrDefault(item => item.Menus.Any(candidate => candidate.Id == menu.Id));
        // A merge needs at least two menus. The clicked menu is the target and keeps its own Id
        // and name.
        if (menu is null || group is null || group.Menus.Count < 2 || !_dialogs.Confirm("合并菜单", $"将其余 {group.Menus.Count - 1} 张菜单内容合并到“{menu.Name}”，并把原记录移入回收站。是否继续？", true)) return;

        var target = CloneMenu(menu, menu.Id, menu.Name);
        // Dishes are pooled in group order, blank names dropped, and names compared trimmed and
        // case-insensitively, keeping the first clone. Example: "Fish" in the first menu and "
        // fish" in the second yield one dish, cloned from the first.
        target.Dishes = group.Menus
            .SelectMany(item => item.Dishes)
            .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
            .GroupBy(dish => dish.DishName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(grouping => CloneDish(grouping.First()))
            .ToList();
        // The raw text is rebuilt as one dish name per line, so the original raw formatting of
        // every menu is replaced.
        target.RawMenuText = string.Join(Environment.NewLine, target.Dishes.Select(dish => dish.DishName));
        // Guest count takes the largest value (10 and 12 give 12). Notes keep each distinct
        // non-blank value, one per line.
        target.GuestCount = group.Menus.Max(item => item.GuestCount);
        target.Notes = string.Join(Environment.NewLine, group.Menus.Select(item => item.Notes).Where(note => !string.IsNullOrWhiteSpace(note)).Distinct());
        await _service.SaveMenuAsync(target);
        var saveMetadata = new MenuSaveMetadata(target.Id, DateTime.Now, _menuSync.DeviceName);
        await _service.SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(target.Id, "menu-save-metadata", System.Text.Json.JsonSerializer.Serialize(saveMetadata), saveMetadata.SavedAt, saveMetadata.SavedDevice, false));
        // The other menus always go to the recycle bin, whatever RecycleBinEnabled says, and the
        // target's own Id is excluded.
        foreach (var duplicate in group.Menus.Where(item => item.Id != target.Id))
            await _service.MoveMenuToRecycleBinAsync(duplicate.Id);
        await RefreshAllAsync();
        _notifications.Show("菜单已合并，原记录已移入回收站", NotificationLevel.Success);
    }
    [RelayCommand]
    private async Task SaveRecycleBinSettingAsync()
    {
        // Persists the current bound value; DeleteMenuAsync reads RecycleBinEnabled at delete
        // time.
        await _service.SetRecycleBinEnabledAsync(RecycleBinEnabled);
        _notifications.Show(RecycleBinEnabled ? "已开启回收站保护" : "已关闭回收站保护，删除将永久生效", NotificationLevel.Information);
    }

    [RelayCommand]
    private async Task SaveEditorNumberingExclusionsAsync()
    {
        // Both settings are normalized first so the stored and displayed values match. The
        // numbering policy is updated before the editor text reloads, so the reload uses the new
        // exclusions.
        EditorNumberingExclusions = EditorDishNumberingPolicy.NormalizeSetting(EditorNumberingExclusions);
        EditorNumberingExclusionKeywords = EditorDishNumberingPolicy.NormalizeSetting(EditorNumberingExclusionKeywords);
        await _service.SetModuleSettingAsync(EditorNumberingExclusionsSettingKey, EditorNumberingExclusions);
        await _service.SetModuleSettingAsync(EditorNumberingExclusionKeywordsSettingKey, EditorNumberingExclusionKeywords);
        EditorDishNumberingPolicy.SetExcludedDishNames(EditorNumberingExclusions, EditorNumberingExclusionKeywords);
        LoadEditorText();
        // The snapshot is taken before Replace because the collection is refilled from its own
        // items.
        var editors = MultiMealEditors.ToList();
        Replace(MultiMealEditors, editors);
        _notifications.Show("排除编号菜品设置已保存", NotificationLevel.Success);
    }
    [RelayCommand]
    private void NewMenuRule() => MenuRuleEditor = new MenuRule();
    [RelayCommand]
    private async Task TestMenuRulesAsync()
    {
        if (string.IsNullOrWhiteSpace(RuleTestInput))
        {
            _notifications.Show("请输入要测试的菜单文字", NotificationLevel.Warning);
            return;
        }
        var rules = await _service.GetMenuRulesAsync();
        // The visible text is parsed with the user rules as supplemental rules, then
        // ApplyWithAudit applies them again and reports which ones matched.
        var visibleText = MenuTextPresentation.GetMenuText(RuleTestInput);
        var auditResult = MenuRuleEngine.ApplyWithAudit(MenuTextParser.Parse(visibleText, supplementalRules: rules), visibleText, rules);
        var parsed = auditResult.Parsed;
        // The per-person form is used only when flagged and present; otherwise the total is used,
        // or "unrecognized" when both are missing. The 0.## format drops trailing zeros, so 88.50
        // shows as 88.5 and 1200.00 as 1200.
        var amount = parsed.IsPerPersonAmount && parsed.PerPersonAmount is not null
            ? $"{parsed.PerPersonAmount:0.##}元/位"
            : parsed.Amount is null ? "未识别" : $"{parsed.Amount:0.##}元";
        var dishes = parsed.Dishes.Count == 0 ? "未识别" : string.Join(Environment.NewLine, parsed.Dishes.Select((dish, index) => $"菜品{index + 1}：{dish.DishName}"));
        RuleTestResult = $"包厢：{(string.IsNullOrWhiteSpace(parsed.MenuNumber) ? "未识别" : parsed.MenuNumber)}\n人数：{parsed.GuestCount?.ToString() ?? "未识别"}\n餐标：{amount}\n桌数：{parsed.TableCount?.ToString() ?? "未识别"}\n{dishes}";
        RuleTestHitsDisplay = auditResult.Hits.Count == 0
            ? "未命中用户规则"
            : string.Join(Environment.NewLine, auditResult.Hits.Select(hit => "✓ " + hit.RuleName + "  " + hit.Result));
        // Test runs are logged like real hits.
        await RecordRuleHitsAsync(auditResult.Hits);
    }
    [RelayCommand]
    private async Task ClearMenuRuleHitLogsAsync()
    {
        await _service.ClearMenuRuleHitLogsAsync();
        // The local list is cleared only after the service call completes; if that call throws,
        // the list stays as it was.
        MenuRuleHitLogs.Clear();
    }
    private async Task RecordRuleHitsAsync(IReadOnlyList<MenuRuleHit> hits)
    {
        // Hits are saved one at a time in order. The log list reloads, capped by the argument 100,
        // only when there was at least one hit.
        foreach (var hit in hits) await _service.SaveMenuRuleHitLogAsync(hit);
        if (hits.Count > 0) Replace(MenuRuleHitLogs, await _service.GetMenuRuleHitLogsAsync(100));
    }
}

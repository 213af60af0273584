/*
 * Drives the menu editor's automatic work: it recognizes a multi-meal menu's type, derives header
 * fields and the menu text from the editor fields, and builds the dish number and annotation
 * columns. It also refreshes diagnostics, handles common notes and favorites, and runs the save
 * pipeline. Type recognition collects the editor fields as evidence, asks the service for a type,
 * drops results from calls that have been overtaken, and applies a single-table rule. Saving
 * normalizes the editor, stores it either directly or through a pending conflict merge, reloads
 * the stored record, and refreshes sync state and drafts. Flags such as _isUpdatingMenuText are
 * set around writes so that re-entrant handlers return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Passing null keeps the last table-count text recorded here; passing a value replaces it.
    /// </summary>
    public async Task RecognizeMultiMealMenuTypeAsync(string? tableCountInputText = null)
    {
        // Recognition is skipped outside multi-meal mode, after the user has picked a type by
        // hand, and while the editor is loading or restoring, so the stored type is not
        // overwritten.
        if (!IsMultiMealMode || _isMultiMealMenuTypeManuallySelected || _isLoadingEditor || _isRestoringSchedulingEditor)
        {
            return;
        }
        if (tableCountInputText is not null)
        {
            _multiMealTableCountInputText = tableCountInputText;
        }
        // Before any text has been recorded, Editor.TableCount is used. After that, " 3 " gives 3,
        // while "abc", "0" or "-2" give 0, which the single-table rule treats like one table.
        var effectiveTableCount = _multiMealTableCountInputText is null
            ? Editor.TableCount
            : int.TryParse(_multiMealTableCountInputText.Trim(), out var parsedTableCount) && parsedTableCount > 0
                ? parsedTableCount
                : 0;
        // Blank fields are dropped. The table count is added only when above 1 (for example "3桌"),
        // and the guest count only when positive (for example "12位").
        var evidence = string.Join(
            Environment.NewLine,
            new[]
            {
                Editor.Name,
                Editor.TeamName,
                Editor.CustomerName,
                Editor.BookingPerson,
                Editor.Location,
                Editor.MenuNumber,
                effectiveTableCount > 1 ? $"{effectiveTableCount}桌" : string.Empty,
                Editor.GuestCount > 0 ? $"{Editor.GuestCount}位" : string.Empty,
                Editor.MealPeriod,
                Editor.UnifiedNotes
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // With no evidence there is nothing to send, so the current type is only rechecked locally
        // against the table-count rule.
        if (string.IsNullOrWhiteSpace(evidence))
        {
            ApplyRecognizedMultiMealMenuType(ApplyMultiMealTableCountRule(Editor.MenuType, effectiveTableCount));
            return;
        }
        // Every call takes a new request number. If another call has started by the time the
        // service answers, this result is stale and is dropped. A Budget result is also ignored,
        // so the type stays as it was.
        var request = Interlocked.Increment(ref _menuTypeRecognitionRequest);
        var recognized = await _service.RecognizeMenuTypeAsync(evidence);
        if (request != Volatile.Read(ref _menuTypeRecognitionRequest) || recognized == MenuType.Budget)
        {
            return;
        }
        ApplyRecognizedMultiMealMenuType(ApplyMultiMealTableCountRule(recognized, effectiveTableCount));
    }

    private void ApplyRecognizedMultiMealMenuType(MenuType recognized)
    {
        // The flag is raised only while the three properties are assigned, and finally clears it
        // even if a setter throws.
        _isApplyingRecognizedMenuType = true;
        try
        {
            RecognizedMenuType = recognized;
            Editor.MenuType = recognized;
            SelectedMenuType = recognized;
        }
        finally
        {
            _isApplyingRecognizedMenuType = false;
        }
        // Both notifications are raised after the flag is cleared, so bindings see the whole
        // Editor and the selection again.
        OnPropertyChanged(nameof(SelectedMenuType));
        OnPropertyChanged(nameof(Editor));
    }

    /// <summary>
    /// 多餐次活动的单桌规则：识别结论为“团队”且桌数不大于 1 时，改判“个人”。
    /// </summary>
    public static MenuType ApplyMultiMealTableCountRule(MenuType recognized, int tableCount)
    {
        // For example, Team with 1 or 0 tables gives Individual, and Team with 2 tables stays
        // Team. Any other type passes through unchanged.
        return recognized == MenuType.Team && tableCount <= 1 ? MenuType.Individual : recognized;
    }

    public void MarkMultiMealMenuTextEdited()
    {
        // Clearing the manual-selection flag lets the next recognition call run again.
        _isMultiMealMenuTypeManuallySelected = false;
    }

    [RelayCommand]
    private void SyncMenuHeaderFromFields()
    {
        // Returns while this method or a parsed-menu load is already writing the menu text, to
        // avoid re-entry.
        if (_isUpdatingMenuText || _isApplyingParsedMenu)
        {
            return;
        }
        if (!string.IsNullOrWhiteSpace(Editor.MealPeriod))
        {
            Editor.MealPeriod = NormalizeMealPeriod(Editor.MealPeriod);
        }
        // In Total mode, the per-person price is the total divided by the guest count, rounded to
        // 2 places: 1000 / 3 gives 333.33. In PerPerson mode, the total is the product: 10 × 88
        // gives 880. With no guests, neither price changes.
        if (Editor.GuestCount > 0 && Editor.PriceMode == PriceMode.Total && Editor.TotalPrice is not null)
        {
            Editor.PricePerPerson = Math.Round(Editor.TotalPrice.Value / Editor.GuestCount, 2);
        }
        else if (Editor.GuestCount > 0 && Editor.PriceMode == PriceMode.PerPerson && Editor.PricePerPerson is not null)
        {
            Editor.TotalPrice = Editor.GuestCount * Editor.PricePerPerson;
        }
        // Whenever a menu number is present, the name is overwritten; " A12 " becomes "菜单-A12".
        if (!string.IsNullOrWhiteSpace(Editor.MenuNumber))
        {
            Editor.Name = "菜单-" + Editor.MenuNumber.Trim();
        }
        // When every header field is empty, the text rebuild is skipped; the normalization and
        // naming above have still run.
        if (string.IsNullOrWhiteSpace(Editor.MenuNumber) &&
            string.IsNullOrWhiteSpace(Editor.Location) &&
            Editor.GuestCount <= 0 &&
            Editor.TotalPrice is null &&
            Editor.PricePerPerson is null &&
            Editor.UseDate is null &&
            string.IsNullOrWhiteSpace(Editor.MealPeriod))
        {
            return;
        }
        _isUpdatingMenuText = true;
        try
        {
            // Menu text holds the trimmed, non-blank dish names, one per line. The raw header is
            // built with no dish lines.
            var dishLines = EditorDishes
                .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
                .Select(dish => dish.DishName.Trim())
                .ToList();
            MenuText = string.Join(Environment.NewLine, dishLines);
            Editor.RawHeader = MenuTextPresentation.BuildFormalText(Editor, Array.Empty<string>());
            OnPropertyChanged(nameof(Editor));
            OnPropertyChanged(nameof(EditorHeaderDisplay));
        }
        finally
        {
            _isUpdatingMenuText = false;
        }
        RefreshEditorDiagnostics();
        RefreshRecognizedMenuTypeAsync(MenuText);
    }

    private void EnsureDishSlots()
    {
        // Only renumbers the sort order; no slots are added.
        NormalizeDishOrder();
    }

    private void NormalizeDishOrder()
    {
        // Sort orders follow the current collection order, starting at 1; three dishes get 1, 2
        // and 3.
        for (var index = 0; index < EditorDishes.Count; index++)
        {
            EditorDishes[index].SortOrder = index + 1;
        }
    }

    private void SetMenuTextFromEditorDishes()
    {
        // The guard flag makes SyncMenuHeaderFromFields return early while MenuText is being
        // replaced here.
        _isUpdatingMenuText = true;
        try
        {
            MenuText = string.Join(
                Environment.NewLine,
                EditorDishes
                    .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
                    .Select(dish => dish.DishName.Trim()));
        }
        finally
        {
            _isUpdatingMenuText = false;
        }
        RefreshDishColumnDisplays();
        OnPropertyChanged(nameof(EditorHeaderSeparatorWidth));
        RefreshEditorDiagnostics();
    }

    private void RestartDishNumberingTimer()
    {
        // Stopping before starting restarts the full interval, so calls in quick succession keep
        // postponing the tick.
        _dishNumberingTimer.Stop();
        _dishNumberingTimer.Start();
    }

    private void RefreshDishColumnDisplays(bool refreshNumbers = true)
    {
        if (refreshNumbers)
        {
            // 序号只依赖菜名文本。
            OnPropertyChanged(nameof(EditorDishNumberDisplay));
        }
        // Annotation lines line up with the menu text lines. A blank line gets an empty
        // annotation, and each non-blank line takes the next dish's annotation in order. For
        // example, lines "A", "", "B" with annotations x and y give "x", "", "y". Lines beyond the
        // number of dishes get empty annotations.
        var dishLines = MenuTextPresentation.GetMenuText(MenuText)
            .Replace("\r", string.Empty)
            .Split('\n');
        var annotationLines = new List<string>(dishLines.Length);
        var dishIndex = 0;
        foreach (var line in dishLines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                annotationLines.Add(string.Empty);
                continue;
            }
            annotationLines.Add(dishIndex < EditorDishes.Count ? EditorDishes[dishIndex].Annotation ?? string.Empty : string.Empty);
            dishIndex++;
        }
        // The flag is set only for this write and is cleared in finally even if the setter throws.
        _isUpdatingDishAnnotationText = true;
        try
        {
            EditorDishAnnotationText = string.Join(Environment.NewLine, annotationLines);
        }
        finally
        {
            _isUpdatingDishAnnotationText = false;
        }
    }

    private static string BuildEditorDishNumberDisplay(string text)
    {
        // Existing editor numbers are stripped before each line is checked. Blank lines, category
        // titles and dishes excluded by the policy get an empty entry; the other lines are
        // numbered consecutively, so "热菜", "dish A", "", "dish B" gives "", "1", "", "2" when
        // neither dish is excluded.
        var lines = MenuTextPresentation.GetMenuText(text).Replace("\r", string.Empty).Split('\n');
        var number = 1;
        return string.Join(
            Environment.NewLine,
            lines.Select(line =>
            {
                var dish = MenuTextPresentation.RemoveEditorNumber(line).Trim();
                if (string.IsNullOrWhiteSpace(dish) ||
                    IsDishCategoryTitle(dish) ||
                    EditorDishNumberingPolicy.IsExcluded(dish))
                {
                    return string.Empty;
                }
                return (number++).ToString();
            }));
    }

    private static bool IsDishCategoryTitle(string value)
    {
        // Only exact titles match, so "热菜类" is not treated as a title.
        return value is
            "冷菜" or "冷饮" or "热菜" or "汤羹" or "点心" or "主食" or "水果" or "饮品" or "其他" or
            "餐前水果" or "餐后水果";
    }

    [RelayCommand]
    private void RefreshEditorDiagnostics()
    {
        // The diagnostics collection is refilled from a fresh analysis of both the header and the
        // dishes.
        Replace(EditorDiagnostics, MenuEditingAssistantService.Analyze(Editor, EditorDishes));
    }

    /// <summary>把体检项映射到窗口按钮焦点名称；无法精确到字段时回到菜肴输入区。</summary>
    public string GetEditorDiagnosticFocusTarget(EditorDiagnostic? diagnostic)
    {
        // Keywords are checked in order (date, private room, guest count, meal standard) and the
        // first match wins. A null diagnostic or an unmatched message falls back to the menu input
        // area.
        var message = diagnostic?.Message ?? string.Empty;
        if (message.Contains("日期", StringComparison.Ordinal))
        {
            return "date";
        }
        if (message.Contains("包厢", StringComparison.Ordinal))
        {
            return "room";
        }
        if (message.Contains("人数", StringComparison.Ordinal))
        {
            return "guests";
        }
        if (message.Contains("餐标", StringComparison.Ordinal))
        {
            return "price";
        }
        return "menu";
    }

    [RelayCommand]
    private async Task InsertCommonNoteAsync(CommonNote note)
    {
        if (note is null)
        {
            return;
        }
        // The note is appended on a new line only if its exact text is not already in the notes.
        // Its use is recorded and the list reloaded in either case.
        if (!Editor.Notes.Contains(note.Content, StringComparison.Ordinal))
        {
            Editor.Notes = string.IsNullOrWhiteSpace(Editor.Notes)
                ? note.Content
                : Editor.Notes + Environment.NewLine + note.Content;
        }
        await _service.UseCommonNoteAsync(note.Id);
        Replace(CommonNotes, await _service.GetCommonNotesAsync());
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync(MenuRecord menu)
    {
        if (menu is null)
        {
            return;
        }
        // Stores the opposite of the current flag, then reloads every list so the change shows
        // everywhere.
        await _service.SetFavoriteAsync(menu.Id, !menu.IsFavorite);
        await RefreshAllAsync();
    }

    [RelayCommand]
    private async Task SaveActualAsync()
    {
        // In multi-meal mode, the type is recognized before saving, unless the guards in that
        // method skip it.
        if (IsMultiMealMode)
        {
            await RecognizeMultiMealMenuTypeAsync();
        }
        if (!IsMultiMealMode)
        {
            // In single-meal mode, an unparsable or negative actual standard is stored as null.
            Editor.ActualMealStandard = decimal.TryParse(EditorActualMealPriceText?.Trim(), out var standard) && standard >= 0
                ? standard
                : null;
        }
        await SaveEditorAsync(false);
    }

    [RelayCommand]
    private async Task SaveTemplateAsync()
    {
        await SaveEditorAsync(true);
    }

    private async Task SaveEditorAsync(bool template)
    {
        // Only an actual (non-template) save, reached from the library in multi-meal mode with
        // unapplied header changes, asks for confirmation; declining cancels the save.
        if (!template && IsMultiMealMode && _returnToLibraryAfterMultiMealSave && HasUnappliedMultiMealHeaderChanges() &&
            !_dialogs.Confirm("顶部信息尚未应用", "顶部统一信息已修改，但尚未应用到全部餐次。继续保存将保留当前各餐次内容，不会自动覆盖。是否继续保存？"))
        {
            return;
        }
        var wasUndatedPreplan = Editor.IsUndatedPreplan;
        // The fallback date is taken from the earliest meal plan by MealIndex that has a date. An
        // undated preplan that now has such a date is turned into a dated menu.
        var legacyUseDate = Editor.UseDate
            ?? MultiMealEditors.OrderBy(plan => plan.MealIndex)
                .FirstOrDefault(plan => plan.UseDate is not null)?.UseDate;
        if (wasUndatedPreplan &&
            IsUndatedPreplan &&
            legacyUseDate is not null)
        {
            IsUndatedPreplan = false;
            Editor.UseDate ??= legacyUseDate;
        }
        Editor.IsUndatedPreplan = IsUndatedPreplan;
        if (string.IsNullOrWhiteSpace(Editor.Name))
        {
            // Without a menu number, the default name uses UseDate or, if that is unset,
            // DateTime.Today; Today's time is 00:00, so the name ends in "-0000".
            Editor.Name = string.IsNullOrWhiteSpace(Editor.MenuNumber)
                ? $"{(IsFastFoodMode ? "快餐菜单" : "菜单")}-{Editor.UseDate ?? DateTime.Today:yyyyMMdd-HHmm}"
                : "菜单-" + Editor.MenuNumber.Trim();
        }
        // The save is rejected here, but the name and preplan changes made above stay on the
        // Editor.
        if (Editor.GuestCount < 0 || Editor.TotalPrice is < 0 || Editor.PricePerPerson is < 0)
        {
            _notifications.Show("人数和金额不能为负数", NotificationLevel.Warning);
            return;
        }
        NormalizeDishOrder();
        // An undated preplan clears the date on the editor and on every meal plan. The meal period
        // is cleared only in single-meal mode.
        if (Editor.IsUndatedPreplan)
        {
            Editor.UseDate = null;
            if (!IsMultiMealMode)
            {
                Editor.MealPeriod = string.Empty;
            }
            foreach (var plan in MultiMealEditors)
            {
                plan.UseDate = null;
            }
        }
        RecalculateFromPriceMode();
        if (!string.IsNullOrWhiteSpace(Editor.MealPeriod))
        {
            Editor.MealPeriod = NormalizeMealPeriod(Editor.MealPeriod);
        }
        if (IsMultiMealMode)
        {
            // In multi-meal mode, cloned meal plans replace the dishes, and the raw text is read
            // from the first plan.
            SetMealCount(Editor.MealCount);
            Editor.MealPlans = MultiMealEditors.Select(CloneMealPlan).ToList();
            Editor.RawMenuText = Editor.MealPlans[0].RawMenuText;
            Editor.Dishes = [];
        }
        else
        {
            // In single-meal mode, the saved dishes are copies of the non-blank entries,
            // renumbered over those entries only; dishes A, blank, B are saved as 1 and 2.
            var lines = EditorDishes
                .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
                .Select(dish => dish.DishName.Trim())
                .ToList();
            MenuText = string.Join(Environment.NewLine, lines);
            Editor.RawMenuText = MenuTextPresentation.BuildFormalText(Editor, lines);
            Editor.MealPlans.Clear();
            Editor.Dishes = EditorDishes
                .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
                .Select((dish, index) => { var copy = CloneDish(dish); copy.SortOrder = index + 1; return copy; })
                .ToList();
        }
        Editor.IsTemplate = template;
        // When a customer name is set, a continuity link whose name starts with "连续用餐" is removed.
        if (!string.IsNullOrWhiteSpace(Editor.CustomerName) && Editor.ContinuityName.StartsWith("连续用餐", StringComparison.Ordinal))
        {
            Editor.ContinuityId = null;
            Editor.ContinuityName = string.Empty;
        }
        try
        {
            var entityType = template ? "templates" : "menus";
            Editor.LastModifiedDeviceId = _menuSync.DeviceName;
            // A single-meal menu loaded from a server version of the same entity type is not saved
            // again when its fingerprint is unchanged.
            var currentFingerprint = CurrentEditorFingerprint();
            var isForkFromServerVersion = _editorEntityType == entityType && _editorServerVersion > 0;
            if (!IsMultiMealMode && isForkFromServerVersion && string.Equals(_editorLoadedFingerprint, currentFingerprint, StringComparison.Ordinal))
            {
                _notifications.Show("菜单内容没有变化，无需重复保存", NotificationLevel.Information);
                return;
            }
            if (isForkFromServerVersion)
            {
                await _menuSync.UseEntityEditBaseVersionAsync(entityType, Editor.Id, _editorServerVersion);
            }
            // With a pending manual merge, the editor is saved through conflict resolution
            // instead. A failure shows the error (or the message when the error is empty) and
            // stops; success clears the conflict state.
            if (_manualMergeConflictId is { } conflictId)
            {
                var mergeProgress = new Progress<MenuSyncProgress>(WriteMenuSyncProgress);
                var mergeResult = await _menuSync.ResolveConflictWithMenuAsync(conflictId, Editor, mergeProgress, default);
                if (!mergeResult.IsSuccess)
                {
                    _notifications.Show(mergeResult.ErrorMessage.Length > 0 ? mergeResult.ErrorMessage : mergeResult.Message, NotificationLevel.Warning);
                    return;
                }
                _manualMergeConflictId = null;
                _remoteVersionNotice = string.Empty;
                UpdateEditorCollaborationNotice();
            }
            else
            {
                await _service.SaveMenuAsync(Editor);
            }
            await _service.RecordActionAsync(Editor.Id, MenuRecentActionType.Edited);
            // Single throws unless exactly one stored record has this id, and the general catch
            // below reports that as a failed save.
            var savedMenu = (await _service.GetMenusAsync(template)).Single(menu => menu.Id == Editor.Id);
            LoadMenuEditor(savedMenu);
            await RefreshSyncCenterAsync();
            RefreshDataSourceState();
            // If the sync refresh reports a conflict for this menu, the comparison is opened and
            // the method returns, leaving the draft and metadata untouched.
            var pendingConflict = SyncConflicts.FirstOrDefault(conflict => conflict.MenuId == Editor.Id);
            if (pendingConflict is not null)
            {
                await RefreshAllAsync();
                SelectedSyncConflict = pendingConflict;
                IsSyncConflictComparisonOpen = true;
                _notifications.Show($"菜单【{Editor.Name}】已被其他设备更新，请查看差异后选择版本", NotificationLevel.Warning);
                return;
            }
            // Data counts as synchronized for local storage, or when the status is exactly "已同步"
            // or starts with "发现 ". Only then is the local draft deleted.
            var formalDataSynchronized = !UseCloudDataSource ||
                string.Equals(_dataSources.SyncStatus, "已同步", StringComparison.Ordinal) ||
                _dataSources.SyncStatus.StartsWith("发现 ", StringComparison.Ordinal);
            if (formalDataSynchronized)
            {
                await _service.DeleteDraftAsync(Editor.Id);
                _lastDraftFingerprint = null;
            }
            // The save time and device are stored as a JSON workspace sync item under the kind
            // "menu-save-metadata".
            var saveMetadata = new MenuSaveMetadata(Editor.Id, DateTime.Now, _menuSync.DeviceName);
            await _service.SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(
                Editor.Id,
                "menu-save-metadata",
                JsonSerializer.Serialize(saveMetadata),
                saveMetadata.SavedAt,
                saveMetadata.SavedDevice));
            await RefreshAllAsync();
            await SetEditorVersionBaselineAsync(entityType);
            // The duplicate group is looked up after the refresh, and its warning is shown in
            // addition to the main notification.
            var duplicateGroup = DuplicateMenuGroups.FirstOrDefault(group => group.Menus.Any(menu => menu.Id == Editor.Id));
            if (!formalDataSynchronized)
            {
                _notifications.Show("正式数据已保存在本机，但云端尚未同步；本机草稿已保留，将在联网后补传。", NotificationLevel.Warning);
            }
            else if (Editor.ContinuityId is { } continuityId)
            {
                await LoadPreviousContinuityMenusAsync(continuityId);
                await RefreshContinuityChoicesAsync();
                SelectedContinuityChoice = ContinuityChoices.FirstOrDefault(IsSameContinuity);
                _notifications.Show("已自动识别连续用餐，已显示上一餐菜单（" + Editor.ContinuityName + "）", NotificationLevel.Success);
            }
            else
            {
                _notifications.Show(template ? "菜单模板已保存" : "实际菜单已保存", NotificationLevel.Success);
            }
            if (duplicateGroup is not null)
            {
                _notifications.Show($"发现疑似重复菜单：{duplicateGroup.UseDate:yyyy-MM-dd} {duplicateGroup.MealPeriod}，包厢 {duplicateGroup.RoomNumber}，当前共有 {duplicateGroup.Menus.Count} 张正式菜单", NotificationLevel.Warning);
            }
            CaptureAppliedMultiMealHeader();
            // After an actual save, the editor resets to a new menu; after a template save, the
            // template stays open.
            if (!template)
            {
                _returnToLibraryAfterMultiMealSave = false;
                NewMenu();
            }
        }
        catch (MenuCloudException ex)
        {
            // Cloud failures also refresh the data-source state and show the exception's own user
            // message.
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "SaveCloudMenu", ex.Message, ex);
            RefreshDataSourceState();
            _notifications.Show(ex.UserMessage, NotificationLevel.Error);
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "SaveMenu", ex.Message, ex);
            _notifications.Show("保存菜单失败", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task EditMenuAsync(MenuRecord menu)
    {
        if (menu is null)
        {
            return;
        }
        // Sync runs before the editor opens. The return flag then follows the mode the opened menu
        // ended up in.
        await RunSyncAsync(true, false);
        await OpenFullMenuEditorAsync(menu);
        _returnToLibraryAfterMultiMealSave = IsMultiMealMode;
    }
}

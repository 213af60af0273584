/*
 * Backs the menu assistant's catalog search, draft lifecycle, customer selection and
 * continuity-group picker, all working on the shared Editor record and its bound collections.
 * Keyword and customer searches are debounced by replacing a CancellationTokenSource and waiting
 * 250 ms, then run on the WPF dispatcher, where RefreshCatalogAsync drops results whose filters
 * went stale during the fetch. Drafts are stored through _service, and content fingerprints let
 * SaveDraftIfNeededAsync skip unchanged writes after RestoreDraft or an earlier save. The
 * _isLoadingEditor flag is held true around bulk writes to Editor fields, and reset in finally
 * blocks where writes could throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Statistics use only the keyword, without the category, ingredient and pending filters that
    /// RefreshCatalogAsync applies to the catalog list.
    /// </summary>
    private async Task RefreshDishStatisticsAsync()
    {
        Replace(DishStatistics, await _service.GetDishStatisticsAsync(DishSearchKeyword));
    }

    private void QueueCatalogRefresh()
    {
        // Cancelling the previous source makes its pending Delay throw, so only the last call
        // within 250 ms reaches the refresh; typing three characters 100 ms apart yields one
        // refresh, 250 ms after the third.
        _catalogSearchDebounce?.Cancel();
        _catalogSearchDebounce?.Dispose();
        _catalogSearchDebounce = new CancellationTokenSource();
        var token = _catalogSearchDebounce.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250, token);
                // Runs on the UI dispatcher because the refresh replaces bound collections; the
                // catch below only absorbs cancellation of the delay or of the Task.Run start.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(RefreshCatalogAsync);
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    private void QueueCustomerSearch()
    {
        // Same debounce as QueueCatalogRefresh, with its own token source so catalog and customer
        // typing never cancel each other.
        _customerSearchDebounce?.Cancel();
        _customerSearchDebounce?.Dispose();
        _customerSearchDebounce = new CancellationTokenSource();
        var token = _customerSearchDebounce.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250, token);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(SearchCustomersAsync);
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    private async Task RefreshCatalogAsync()
    {
        // Filter inputs are snapshotted before the await so the result can be checked against the
        // values current when it returns.
        var keyword = DishSearchKeyword;
        var category = DishCategoryFilter;
        var ingredient = DishIngredientFilter;
        var pendingOnly = ShowPendingIngredientsOnly;
        var catalog = await _service.GetDishCatalogAsync(keyword);
        // If any input changed while the catalog was loading, the result is discarded so an older
        // response cannot overwrite the list for newer inputs.
        if (!string.Equals(keyword, DishSearchKeyword, StringComparison.Ordinal)
            || !string.Equals(category, DishCategoryFilter, StringComparison.Ordinal)
            || !string.Equals(ingredient, DishIngredientFilter, StringComparison.Ordinal)
            || pendingOnly != ShowPendingIngredientsOnly)
        {
            return;
        }

        // Category needs a case-insensitive exact match and ingredient a case-insensitive
        // substring: category "Soup" matches "soup" but not "Soups", and ingredient "egg" also
        // matches "Eggplant". Blank filters pass every dish.
        catalog = catalog
            .Where(x => string.IsNullOrWhiteSpace(category) || x.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .Where(x => string.IsNullOrWhiteSpace(ingredient) || x.MainIngredients.Contains(ingredient, StringComparison.OrdinalIgnoreCase))
            .Where(x => !pendingOnly || x.NeedsIngredientReview)
            .ToList();
        Replace(Catalog, catalog);
        // Notified after Catalog is replaced so bindings re-read the count.
        OnPropertyChanged(nameof(PendingIngredientCount));
        // Uses the snapshotted keyword and is not rechecked after this second await.
        Replace(DishStatistics, await _service.GetDishStatisticsAsync(keyword));
    }

    [RelayCommand]
    private void NewMenu()
    {
        // Resets the editor to a blank record; clearing the undated restore fields stops a later
        // undated toggle from restoring the previous menu's date and meal period.
        _ = LeaveEditorPresenceAsync();
        _singleMealUseDateBeforeUndated = null;
        _singleMealPeriodBeforeUndated = string.Empty;
        _hasSingleMealUndatedRestoreState = false;
        // Read before the reset so the blank menu keeps the current scheduling mode: 6 meals in
        // multi-meal mode, 1 otherwise.
        var startInMultiMeal = _activeSchedulingMode == MenuSchedulingEditorMode.MultiMeal;
        _isLoadingEditor = true;
        SelectedCustomer = null;
        Editor = new MenuRecord
        {
            MealPeriod = string.Empty,
            MealCount = startInMultiMeal ? 6 : 1,
            MenuType = MenuType.Individual
        };
        _multiMealTableCountInputText = null;
        IsUndatedPreplan = false;
        IsDishAnnotationEditingEnabled = false;
        PastedMenuReferenceText = string.Empty;
        EditorDishes.Clear();
        MultiMealEditors.Clear();
        // Multi-meal mode builds per-meal editors through SetMealCount; single-meal mode only
        // needs the dish slots.
        if (startInMultiMeal) SetMealCount(Editor.MealCount);
        else EnsureDishSlots();
        MenuText = string.Empty;
        _isLoadingEditor = false;
        RefreshEditorDiagnostics();
        ClearEditorVersionBaseline();
        RecognizedMenuType = Editor.MenuType;
        SelectedMenuType = Editor.MenuType;
        _isMultiMealMenuTypeManuallySelected = false;
        UpdatePreviousMenus(Array.Empty<MenuRecord>());
        SelectedContinuityChoice = null;
        _returnToLibraryAfterMultiMealSave = false;
        CaptureAppliedMultiMealHeader();
        // Tab index 1 is the same tab RestoreDraft opens.
        SelectedTabIndex = 1;
        NotifyEditorModeChanged();
    }

    [RelayCommand]
    private void ClearEditorData()
    {
        // Declining leaves every field untouched; confirming only resets editor state through
        // NewMenu.
        if (!_dialogs.Confirm("清空当前数据", "确认清空当前排菜页面的未保存字段和菜单正文？\n\n不会删除菜单库、历史记录或数据库。", true))
        {
            return;
        }
        NewMenu();
        _notifications.Show("当前排菜数据已清空");
    }

    [RelayCommand]
    private void RestoreDraft(MenuDraft draft)
    {
        if (draft is null) return;
        _ = LeaveEditorPresenceAsync();
        // Scheduling mode is prepared from the incoming menu before Editor is replaced.
        PrepareSchedulingModeForIncoming(draft.Menu);
        Editor = draft.Menu;
        Replace(EditorDishes, Editor.Dishes);
        EnsureDishSlots();
        RecognizedMenuType = Editor.MenuType;
        SelectedMenuType = Editor.MenuType;
        LoadEditorText();
        LoadMultiMealEditors();
        RefreshEditorDiagnostics();
        // Setting the draft fingerprint to the restored content makes SaveDraftIfNeededAsync skip
        // a save until something changes, and the "drafts" entity type keeps autosave enabled for
        // this editor.
        _editorLoadedFingerprint = null;
        _lastDraftFingerprint = CurrentEditorFingerprint();
        _editorEntityType = "drafts";
        _editorServerVersion = 0;
        SaveActiveSchedulingState();
        SelectedTabIndex = 1;
    }

    [RelayCommand]
    private async Task NewDraftAsync()
    {
        // Names have minute precision, so drafts created in the same minute share a name; the
        // lookup below therefore matches by Id.
        var draft = new MenuRecord { Name = $"新菜单-{DateTime.Now:yyyyMMdd-HHmm}" };
        await _service.SaveDraftAsync(draft);
        await RefreshAllAsync();
        var created = (await _service.GetDraftsAsync()).First(x => x.Menu.Id == draft.Id);
        RestoreDraft(created);
    }

    [RelayCommand]
    private async Task RenameDraftAsync(MenuDraft draft)
    {
        if (draft is null) return;
        // InputBox returns an empty string when cancelled, so cancel and a blank name both leave
        // the draft unchanged.
        var next = Microsoft.VisualBasic.Interaction.InputBox("请输入草稿名称", "重命名草稿", draft.Menu.Name).Trim();
        if (string.IsNullOrWhiteSpace(next)) return;
        try
        {
            await _service.RenameDraftAsync(draft.Menu.Id, next);
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "RenameDraft", ex.Message, ex);
            _notifications.Show("草稿重命名失败", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task CopyDraftAsync(MenuDraft draft)
    {
        if (draft is null) return;
        try
        {
            // The copy is opened in the editor only after the lists are refreshed.
            var copy = await _service.CopyDraftAsync(draft.Menu.Id);
            await RefreshAllAsync();
            RestoreDraft(copy);
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "CopyDraft", ex.Message, ex);
            _notifications.Show("草稿复制失败", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteDraftAsync(MenuDraft draft)
    {
        if (draft is null) return;
        // With the recycle bin disabled the draft is deleted permanently; otherwise it is moved to
        // the recycle bin, and the dialog wording follows the same choice.
        var permanently = !RecycleBinEnabled;
        var message = permanently
            ? $"将永久删除“{draft.Menu.Name}”，此操作不可撤销。是否继续？"
            : $"将“{draft.Menu.Name}”移入回收站，10 天后自动永久删除。是否继续？";
        if (!_dialogs.Confirm(permanently ? "永久删除草稿" : "移入回收站", message, permanently)) return;
        try
        {
            if (permanently) await _service.DeleteDraftAsync(draft.Menu.Id);
            else await _service.MoveDraftToRecycleBinAsync(draft.Menu.Id);
            // When the deleted draft is the one being edited, the editor is replaced with an empty
            // record and its dishes cleared so its content no longer sits in the editor.
            if (Editor.Id == draft.Menu.Id)
            {
                Editor = new MenuRecord();
                EditorDishes.Clear();
            }
            await RefreshAllAsync();
            _notifications.Show(permanently ? "草稿已永久删除" : "草稿已移入回收站");
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "DeleteDraft", ex.Message, ex);
            _notifications.Show("草稿删除失败", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private void CompareMenus()
    {
        // Both sides are required; the comparison result replaces the whole ComparisonResults
        // list.
        if (LeftComparisonMenu is null || RightComparisonMenu is null)
        {
            _notifications.Show("请选择两份菜单", NotificationLevel.Warning);
            return;
        }

        Replace(ComparisonResults, MenuComparisonService.Compare(LeftComparisonMenu, RightComparisonMenu));
    }

    private async Task SaveDraftIfNeededAsync()
    {
        // Autosave only applies when the editor holds a draft or has no entity type; records
        // opened as other entity types are skipped.
        if (_editorEntityType is not null
            && !string.Equals(_editorEntityType, "drafts", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Nothing is saved when the name is blank and every dish name is blank; an empty dish list
        // counts as blank.
        if (string.IsNullOrWhiteSpace(Editor.Name) && EditorDishes.All(x => string.IsNullOrWhiteSpace(x.DishName))) return;
        PrepareEditorForDraftSave();
        // The fingerprint is taken after PrepareEditorForDraftSave so it reflects the prepared
        // record.
        var fingerprint = MenuDraftContentFingerprint.Create(Editor, EditorDishes);
        if (string.Equals(_lastDraftFingerprint, fingerprint, StringComparison.Ordinal))
        {
            return;
        }
        await _service.SaveDraftAsync(Editor);
        // Updated only after the save returns, so a failed save leaves the old fingerprint and the
        // next call tries again.
        _lastDraftFingerprint = fingerprint;
        Replace(Drafts, await _service.GetDraftsAsync());
    }

    private async Task OfferDraftRecoveryAsync()
    {
        // The first caller swaps the flag from 0 to 1 and continues; every later or concurrent
        // call sees 1 and returns.
        if (Interlocked.Exchange(ref _draftRecoveryOfferedForProcess, 1) != 0) return;
        // Only the most recently saved draft is offered.
        var draft = Drafts.OrderByDescending(item => item.SavedAt).FirstOrDefault();
        if (draft is null) return;
        if (_dialogs.Confirm("检测到未完成排菜", $"检测到未完成排菜“{draft.Menu.Name}”（{draft.SavedAt:yyyy-MM-dd HH:mm:ss}）。\n\n选择“确认”恢复草稿；选择“取消”放弃草稿。", false))
        {
            RestoreDraft(draft);
            _notifications.Show("已恢复本机草稿");
            return;
        }
        // Declining deletes the draft through DeleteDraftAsync rather than the recycle bin.
        await _service.DeleteDraftAsync(draft.Menu.Id);
        Replace(Drafts, await _service.GetDraftsAsync());
        _notifications.Show("已放弃未完成草稿");
    }

    [RelayCommand]
    private void RemoveDish()
    {
        if (SelectedDish is null) return;
        // After removal the order is renumbered and the menu text rebuilt; selection moves to the
        // first dish, or null when none remain.
        EditorDishes.Remove(SelectedDish);
        NormalizeDishOrder();
        SetMenuTextFromEditorDishes();
        SelectedDish = EditorDishes.FirstOrDefault();
    }

    [RelayCommand]
    private void ToggleDishAnnotationEditing()
    {
        IsDishAnnotationEditingEnabled = !IsDishAnnotationEditingEnabled;
    }

    [RelayCommand]
    private void ToggleUndatedPreplan()
    {
        // The flag flips first, so the branches below test the new value.
        IsUndatedPreplan = !IsUndatedPreplan;
        if (!IsMultiMealMode && !IsUndatedPreplan)
        {
            _isLoadingEditor = true;
            try
            {
                // Restores what was captured when undated mode was switched on. The period falls
                // back to "中餐" when nothing was captured or the saved value is blank or "无": a
                // saved "晚餐" comes back, a saved "无" becomes "中餐".
                Editor.UseDate = _hasSingleMealUndatedRestoreState ? _singleMealUseDateBeforeUndated : null;
                Editor.MealPeriod = _hasSingleMealUndatedRestoreState
                    && !string.IsNullOrWhiteSpace(_singleMealPeriodBeforeUndated)
                    && !string.Equals(_singleMealPeriodBeforeUndated, "无", StringComparison.Ordinal)
                    ? _singleMealPeriodBeforeUndated
                    : "中餐";
            }
            finally
            {
                _isLoadingEditor = false;
            }

            _hasSingleMealUndatedRestoreState = false;
            // A missing date is flagged as a warning on the date header.
            DateHeaderState = Editor.UseDate.HasValue ? "Normal" : "Warning";
            MealPeriodHeaderState = "Normal";
            return;
        }
        // Turning undated mode off in multi-meal mode restores nothing.
        if (!IsUndatedPreplan) return;
        if (!IsMultiMealMode)
        {
            // The single-meal date and period are captured before they are cleared, so switching
            // back can restore them.
            _singleMealUseDateBeforeUndated = Editor.UseDate;
            _singleMealPeriodBeforeUndated = Editor.MealPeriod;
            _hasSingleMealUndatedRestoreState = true;
        }
        _isLoadingEditor = true;
        try
        {
            // Both the main record and every multi-meal plan lose their date and get period "无".
            Editor.UseDate = null;
            Editor.MealPeriod = "无";
            foreach (var plan in MultiMealEditors)
            {
                plan.UseDate = null;
                plan.MealPeriod = "无";
            }
        }
        finally
        {
            _isLoadingEditor = false;
        }
    }

    public string DishAnnotationToggleLabel => IsDishAnnotationEditingEnabled ? "关闭标注编辑" : "编辑标注";

    [RelayCommand]
    private async Task SuggestDishesAsync(string? keyword)
    {
        // At most 10 suggestions; a null keyword is sent as an empty string.
        Replace(DishSuggestions, await _service.GetDishSuggestionsAsync(keyword ?? string.Empty, 10));
    }

    [RelayCommand]
    private void ApplySuggestion(DishSuggestion suggestion)
    {
        if (SelectedDish is null || suggestion is null) return;
        // The name is always replaced; category, unit and notes are only filled when blank, so a
        // dish with unit "份" keeps it while an empty unit takes the suggestion's.
        SelectedDish.DishName = suggestion.Name;
        if (string.IsNullOrWhiteSpace(SelectedDish.Category)) SelectedDish.Category = suggestion.Category;
        if (string.IsNullOrWhiteSpace(SelectedDish.Unit)) SelectedDish.Unit = suggestion.Unit;
        if (string.IsNullOrWhiteSpace(SelectedDish.Notes)) SelectedDish.Notes = suggestion.Notes;
    }

    private void UpdateSelectedCustomerNotes()
    {
        // Shows a prompt when no customer is selected, a placeholder when notes are blank, and
        // otherwise the customer's notes.
        SelectedCustomerNotes = SelectedCustomer is null ? "请选择顾客"
            : string.IsNullOrWhiteSpace(SelectedCustomer.Notes) ? "暂无顾客备注" : SelectedCustomer.Notes;
    }

    [RelayCommand]
    private void ClearSelectedCustomer()
    {
        SelectedCustomer = null;
        // Clears the customer link together with preference and internal notes, then rebuilds the
        // menu-text remark from the now-empty notes.
        Editor.CustomerName = string.Empty;
        Editor.CustomerId = null;
        Editor.CustomerPreference = string.Empty;
        Editor.InternalNotes = string.Empty;
        RefreshMenuTextRemark();
        UpdateSelectedCustomerNotes();
        // Raised so bindings on Editor re-read the fields written directly above.
        OnPropertyChanged(nameof(Editor));
    }

    private void RefreshMenuTextRemark()
    {
        // The flag is held only while MenuText is set here and is reset in finally even if Build
        // throws.
        _isUpdatingMenuText = true;
        try
        {
            MenuText = MenuTextPresentation.Build(MenuText, Editor.InternalNotes);
        }
        finally
        {
            _isUpdatingMenuText = false;
        }
    }

    private async Task RefreshContinuityChoicesAsync()
    {
        // Fetches at most 3 groups unless all are being shown, in which case null is passed.
        var groups = await _service.GetContinuityGroupsAsync(IsShowingAllContinuities ? null : 3);
        ContinuityChoices.Clear();
        ContinuityChoices.Add(new ContinuityChoice(ContinuityChoiceKind.None, "-无"));
        ContinuityChoices.Add(new ContinuityChoice(ContinuityChoiceKind.Create, "新建"));
        // The editor's own group is listed even when it falls outside the fetched groups, and is
        // excluded from the loop below to avoid a duplicate; with an Id but a blank name it
        // appears only if fetched.
        if (Editor.ContinuityId is not null && !string.IsNullOrWhiteSpace(Editor.ContinuityName))
        {
            ContinuityChoices.Add(new ContinuityChoice(ContinuityChoiceKind.Existing, Editor.ContinuityName, Editor.ContinuityId));
        }
        foreach (var group in groups.Where(x => x.Id != Editor.ContinuityId))
        {
            ContinuityChoices.Add(new ContinuityChoice(ContinuityChoiceKind.Existing, group.DisplayName, group.Id));
        }
        if (!IsShowingAllContinuities) ContinuityChoices.Add(new ContinuityChoice(ContinuityChoiceKind.More, "查看更多..."));
        // Selects "-无" when the editor has no group, or when its group is not in the list.
        SelectedContinuityChoice = Editor.ContinuityId is null
            ? ContinuityChoices[0]
            : ContinuityChoices.FirstOrDefault(x => x.ContinuityId == Editor.ContinuityId) ?? ContinuityChoices[0];
    }

    private async Task ApplyContinuityChoiceAsync(ContinuityChoice choice)
    {
        if (choice is null) return;
        // "查看更多..." only expands the list; the editor is not changed.
        if (choice.Kind == ContinuityChoiceKind.More)
        {
            IsShowingAllContinuities = true;
            await RefreshContinuityChoicesAsync();
            return;
        }
        if (choice.Kind == ContinuityChoiceKind.Create)
        {
            var group = await _service.CreateContinuityGroupAsync();
            IsShowingAllContinuities = false;
            await RefreshContinuityChoicesAsync();
            // After creating a group the list returns to the limited view, which still contains
            // the new group, and it is selected.
            SelectedContinuityChoice = ContinuityChoices.First(x => x.ContinuityId == group.Id);
            return;
        }
        if (choice.Kind == ContinuityChoiceKind.None)
        {
            // "-无" only unlinks when there is no customer name or the current group name starts
            // with "连续用餐"; otherwise the link is kept.
            if (string.IsNullOrWhiteSpace(Editor.CustomerName) || Editor.ContinuityName.StartsWith("连续用餐", StringComparison.Ordinal))
            {
                Editor.ContinuityId = null;
                Editor.ContinuityName = string.Empty;
                UpdatePreviousMenus(Array.Empty<MenuRecord>());
                OnPropertyChanged(nameof(Editor));
            }
            return;
        }
        Editor.ContinuityId = choice.ContinuityId;
        Editor.ContinuityName = choice.DisplayName;
        OnPropertyChanged(nameof(Editor));
        // Existing entries are always built with an Id in RefreshContinuityChoicesAsync, so the
        // value is present here.
        await LoadPreviousContinuityMenusAsync(choice.ContinuityId!.Value);
    }

    private async Task LoadPreviousContinuityMenusAsync(Guid continuityId)
    {
        // Four are fetched so three remain after dropping the menu being edited: if it is among
        // the latest four, the other three are shown.
        var previous = (await _service.GetLatestContinuityMenusAsync(continuityId, 4))
            .Where(x => x.Id != Editor.Id)
            .Take(3)
            .ToList();
        UpdatePreviousMenus(previous);
    }
}

/*
 * Manages multi-meal template shortcuts and import, switches between the single-meal and
 * multi-meal scheduling editors, and runs the menu library filter commands. Shortcut template ids
 * are stored as a JSON array in one module setting. A refresh reloads the templates from a
 * read-only SQLite file and keeps only the stored ids that still match a template, in stored
 * order. Each scheduling mode keeps a snapshot in _schedulingEditorStates. Switching modes
 * captures the current editor, then restores the other mode's snapshot while _isLoadingEditor and
 * _isRestoringSchedulingEditor are raised.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;
using Microsoft.Data.Sqlite;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    [RelayCommand]
    private async Task SaveMultiMealTemplateShortcutAsync()
    {
        if (SelectedMultiMealShortcutTemplate is null)
        {
            _notifications.Show("请先选择要绑定的套餐模板", NotificationLevel.Warning);
            return;
        }

        // Rejecting a duplicate keeps each template id in the stored list once.
        if (MultiMealTemplateShortcuts.Any(template => template.Id == SelectedMultiMealShortcutTemplate.Id))
        {
            _notifications.Show("这套模板已经存在快捷入口", NotificationLevel.Warning);
            return;
        }

        // The stored order is the display order, so a new shortcut is appended after the existing
        // ones. The whole list is rewritten each time.
        var ids = MultiMealTemplateShortcuts.Select(t => t.Id).Append(SelectedMultiMealShortcutTemplate.Id).ToArray();
        await _service.SetModuleSettingAsync(MultiMealTemplateShortcutSettingKey, JsonSerializer.Serialize(ids));
        await RefreshMultiMealTemplateShortcutsAsync();
        IsMultiMealTemplateShortcutEditorOpen = false;
        _notifications.Show("模板快捷入口已添加", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task DeleteMultiMealTemplateShortcutAsync(MultiMealTemplateOption? template)
    {
        if (template is null) return;
        if (!_dialogs.Confirm("删除快捷模板", $"确认从多餐排菜顶部移除“{template.DisplayName}”？套餐模板本身不会删除。")) return;
        // The list is rebuilt from the displayed shortcuts. Ids that failed to resolve at the last
        // refresh are already absent there, so this write also drops them from the setting.
        var ids = MultiMealTemplateShortcuts.Where(item => item.Id != template.Id).Select(item => item.Id).ToArray();
        await _service.SetModuleSettingAsync(MultiMealTemplateShortcutSettingKey, JsonSerializer.Serialize(ids));
        await RefreshMultiMealTemplateShortcutsAsync();
        _notifications.Show("快捷模板入口已删除，套餐模板仍保留", NotificationLevel.Success);
    }

    /// <summary>
    /// Keeps the selected choices numbered 1..n in click order, and unselected choices at 0. For
    /// example, with A=1, B=2 and C=3, deselecting B sets B=0 and renumbers A=1 and C=2. Selecting
    /// D next gives it max+1 = 3.
    /// </summary>
    [RelayCommand]
    private void ToggleMultiMealTemplateChoice(MultiMealTemplateChoice? choice)
    {
        if (choice is null) return;
        choice.IsSelected = !choice.IsSelected;
        choice.Order = choice.IsSelected ? MultiMealTemplateChoices.Max(item => item.Order) + 1 : 0;
        if (choice.IsSelected) return;
        var orderedIndex = 1;
        foreach (var item in MultiMealTemplateChoices.Where(item => item.IsSelected).OrderBy(item => item.Order).ToList()) item.Order = orderedIndex++;
    }

    [RelayCommand]
    private async Task ImportMultiMealTemplates()
    {
        // Choices are imported in click order, which is their Order value, not their position in
        // the list.
        var selected = MultiMealTemplateChoices.Where(choice => choice.IsSelected).OrderBy(choice => choice.Order).ToList();
        if (selected.Count == 0) return;
        if (_activeSchedulingMode != MenuSchedulingEditorMode.MultiMeal)
            SwitchSchedulingEditor(MenuSchedulingEditorMode.MultiMeal);
        // Only the first selected.Count meal editors are checked for existing text before asking
        // to overwrite.
        if (MultiMealEditors.Take(selected.Count).Any(meal => !string.IsNullOrWhiteSpace(meal.RawMenuText))
            && !_dialogs.Confirm("覆盖已有菜单", "前几餐已有菜单，确认按选择顺序覆盖？"))
            return;
        // Only Editor.MealCount is bounded to 1..20. The meals list still holds one plan per
        // selected choice.
        var mealCount = Math.Clamp(selected.Count, 1, 20);
        var startDate = Editor.UseDate;
        var period = NormalizeMealPeriod(Editor.MealPeriod);
        // Meal periods alternate starting from the editor's normalized period, and the date moves
        // forward one day after each "晚餐" meal. For example, starting at "中餐" on day D gives meal
        // 1 "中餐" D, meal 2 "晚餐" D, and meal 3 "中餐" D+1. Any period other than "中餐" is followed by
        // "中餐". Guest count falls back to the editor's when the template's is 0, and price falls
        // back to EditorMealPrice when the template has no meal standard.
        var meals = selected.Select((choice, index) =>
        {
            var plan = new MenuMealPlan { Id = Guid.NewGuid(), MenuId = Editor.Id, MealIndex = index + 1, MealPeriod = period, UseDate = startDate, GuestCount = choice.GuestCount > 0 ? choice.GuestCount : Editor.GuestCount, TotalPrice = choice.MealStandard ?? EditorMealPrice, RawMenuText = choice.MenuText };
            if (period == "晚餐") startDate = startDate?.AddDays(1);
            period = period == "中餐" ? "晚餐" : "中餐";
            return plan;
        }).ToList();
        // The loading flag stays raised during the bulk assignment, and finally lowers it even if
        // an assignment throws. Index 0 exists because selected is non-empty.
        _isLoadingEditor = true;
        try { Editor.MealCount = mealCount; Replace(MultiMealEditors, meals); Editor.RawMenuText = MultiMealEditors[0].RawMenuText; }
        finally { _isLoadingEditor = false; }
        // A single Editor change is raised after the flag drops, instead of one per assignment.
        OnPropertyChanged(nameof(Editor));
        // Clearing the manual flag lets the recognition step below set the multi-meal menu type
        // again.
        _isMultiMealMenuTypeManuallySelected = false;
        await RecognizeMultiMealMenuTypeAsync();
        // Snapshotting here lets a later mode switch restore the imported meals.
        SaveActiveSchedulingState();
        ClearEditorVersionBaseline();
        IsMultiMealTemplatePickerOpen = false;
        _notifications.Show($"已按点击顺序导入 {selected.Count} 餐菜单，保存仍进入普通菜单库", NotificationLevel.Success);
    }

    [RelayCommand]
    private void CloseMultiMealTemplatePicker()
    {
        IsMultiMealTemplatePickerOpen = false;
    }

    private async Task RefreshMultiMealTemplateShortcutsAsync()
    {
        var templates = await LoadMultiMealTemplatesAsync();
        // Template ids come from the setting in their stored order. The loaded templates only
        // supply the lookup.
        var orderedIds = ReadSettingList<Guid>(await _service.GetModuleSettingAsync(MultiMealTemplateShortcutSettingKey));
        var templatesById = templates.ToDictionary(template => template.Id);
        Replace(MultiMealTemplateShortcuts, orderedIds.Where(templatesById.ContainsKey).Select(id => templatesById[id]));
    }

    /// <summary>
    /// Returns an empty list when the database file does not exist. The connection is read-only,
    /// and pooling is off so nothing keeps the file open after disposal.
    /// </summary>
    private async Task<IReadOnlyList<MultiMealTemplateOption>> LoadMultiMealTemplatesAsync()
    {
        var databasePath = Path.Combine(_modulePaths.GetDataDirectory("BudgetMenu"), "budget-menu.db");
        if (!File.Exists(databasePath)) return Array.Empty<MultiMealTemplateOption>();
        var results = new List<MultiMealTemplateOption>();
        var connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, DisplayName, MenuText, COALESCE(DefaultGuestCount, 0), DefaultMealStandard FROM BudgetMenuTemplates ORDER BY CreatedAt";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A template's MenuText holds several meals joined by a separator line. Each meal is
            // trimmed and blank meals are dropped. A template with no non-blank meal still gets
            // one empty meal.
            var meals = reader.GetString(2).Split("\n---WN-MENU-MEAL---\n", StringSplitOptions.None).Select(text => text.Trim()).Where(text => !string.IsNullOrWhiteSpace(text)).ToArray();
            // Rows whose Id is not a valid Guid are skipped. A null DefaultGuestCount arrives as 0
            // through COALESCE, and a null DefaultMealStandard stays null.
            if (Guid.TryParse(reader.GetString(0), out var id)) results.Add(new(id, reader.GetString(1), meals.Length == 0 ? new[] { string.Empty } : meals, reader.GetInt32(3), reader.IsDBNull(4) ? null : reader.GetDecimal(4)));
        }
        return results;
    }

    /// <summary>
    /// Splits one meal's text into a package title, an optional guest/price line, and the remaining
    /// body. For example, "B套餐\n12位 80元/位\nrest" gives "B套餐", 12, 80 and "rest". Without a title
    /// line, index 0 yields "A套餐" and index 2 yields "C套餐".
    /// </summary>
    private static (string PackageTitle, string Text, int GuestCount, decimal? MealStandard) ParseMultiMealTemplateMeal(string text, int index, MultiMealTemplateOption template)
    {
        // Removing '\r' first lets CRLF and LF text split the same way.
        var lines = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n').ToList();
        var packageTitle = $"{(char)('A' + index)}套餐";
        if (lines.Count > 0 && Regex.IsMatch(lines[0].Trim(), @"^[A-Z]套餐$", RegexOptions.CultureInvariant))
        {
            packageTitle = lines[0].Trim();
            lines.RemoveAt(0);
        }

        var guestCount = template.DefaultGuestCount;
        decimal? mealStandard = template.DefaultMealStandard;
        if (lines.Count > 0)
        {
            // The guest part and the price part are each optional. Checking for a non-empty match
            // keeps a blank first line in the body instead of consuming it. A line of just "80元"
            // sets only the price, leaving the template default guest count.
            var match = Regex.Match(lines[0].Trim(), @"^(?:(\d+)位)?\s*(?:(\d+(?:\.\d+)?)元(?:/位)?)?$");
            if (match.Success && match.Value.Length > 0)
            {
                if (int.TryParse(match.Groups[1].Value, out var parsedGuestCount)) guestCount = parsedGuestCount;
                if (decimal.TryParse(match.Groups[2].Value, out var parsedMealStandard)) mealStandard = parsedMealStandard;
                lines.RemoveAt(0);
            }
        }

        return (packageTitle, string.Join(Environment.NewLine, lines).Trim(), guestCount, mealStandard);
    }

    [RelayCommand]
    private void OpenBudgetMenuScheduling()
    {
        // The budget workspace may be absent. The tab and navigation item are still switched
        // either way.
        _budgetMenuWorkspace?.Activate("Scheduling");
        SelectedTabIndex = 10;
        SelectedNavigationItem = NavigationItems.First(x => x.Key == "BudgetScheduling");
    }

    [RelayCommand]
    private void OpenBudgetMenuLibrary()
    {
        _budgetMenuWorkspace?.Activate("Library");
        SelectedTabIndex = 10;
        SelectedNavigationItem = NavigationItems.First(x => x.Key == "BudgetLibrary");
    }

    /// <summary>
    /// Every entry key except "MultiScheduling" maps to single-meal mode.
    /// </summary>
    private static MenuSchedulingEditorMode ToSchedulingEditorMode(string entryKey) =>
        entryKey == "MultiScheduling" ? MenuSchedulingEditorMode.MultiMeal : MenuSchedulingEditorMode.SingleMeal;

    private void PrepareSchedulingModeForIncoming(MenuRecord menu)
    {
        // A menu counts as multi-meal when it has more than one meal or any meal plans at all.
        var incomingMode = menu.MealCount > 1 || menu.MealPlans.Count > 0
            ? MenuSchedulingEditorMode.MultiMeal
            : MenuSchedulingEditorMode.SingleMeal;
        if (_activeSchedulingMode == incomingMode) return;

        // Only the current snapshot is saved and the mode flag flipped. Nothing is restored into
        // the editor here.
        _schedulingEditorStates.Save(_activeSchedulingMode, CaptureSchedulingEditor());
        _activeSchedulingMode = incomingMode;
    }

    private void SaveActiveSchedulingState()
    {
        _schedulingEditorStates.Save(_activeSchedulingMode, CaptureSchedulingEditor());
    }

    private void SwitchSchedulingEditor(MenuSchedulingEditorMode mode)
    {
        if (_activeSchedulingMode == mode) return;

        _schedulingEditorStates.Save(_activeSchedulingMode, CaptureSchedulingEditor());
        _activeSchedulingMode = mode;
        // The first visit to a mode starts from CreateEmptySchedulingEditor.
        var state = _schedulingEditorStates.GetOrCreate(mode, CreateEmptySchedulingEditor);

        // Both flags stay raised while properties are assigned one by one, and finally lowers them
        // even if an assignment throws.
        _isLoadingEditor = true;
        _isRestoringSchedulingEditor = true;
        try
        {
            Editor = CloneMenu(state.Editor, state.Editor.Id, state.Editor.Name);
            MenuText = state.MenuText;
            PastedMenuReferenceText = state.PastedMenuReferenceText;
            EditorGuestCountText = state.EditorGuestCountText;
            EditorMealPrice = state.EditorMealPrice;
            EditorMealPriceText = state.EditorMealPriceText;
            EditorActualMealPriceText = state.EditorActualMealPriceText;
            EditorDishAnnotationText = state.EditorDishAnnotationText;
            IsUndatedPreplan = state.IsUndatedPreplan;
            IsDishAnnotationEditingEnabled = state.IsDishAnnotationEditingEnabled;
            RecognizedMenuType = state.RecognizedMenuType;
            SelectedMenuType = state.SelectedMenuType;
            SelectedCustomer = state.SelectedCustomer;
            var continuityId = state.ContinuityId;
            // A null continuity id selects the first choice. An id no longer offered leaves the
            // selection null.
            SelectedContinuityChoice = continuityId is null
                ? ContinuityChoices.FirstOrDefault()
                : ContinuityChoices.FirstOrDefault(choice => choice.ContinuityId == continuityId);
        }
        finally
        {
            _isRestoringSchedulingEditor = false;
            _isLoadingEditor = false;
        }

        // Dishes and meal plans are replaced only after the flags are lowered. EnsureDishSlots
        // runs after the dishes are in place.
        Replace(EditorDishes, state.EditorDishes.Select(CloneDish));
        EnsureDishSlots();
        Replace(MultiMealEditors, state.MultiMealEditors.Select(CloneMealPlan));
        // Fingerprints and the server version come back with the state, so change detection
        // compares against this mode's own baseline.
        _editorLoadedFingerprint = state.EditorLoadedFingerprint;
        _lastDraftFingerprint = state.LastDraftFingerprint;
        _editorEntityType = state.EditorEntityType;
        _editorServerVersion = state.EditorServerVersion;
        UpdateSelectedCustomerNotes();
        RefreshEditorDiagnostics();
        OnPropertyChanged(nameof(Editor));
        NotifyEditorModeChanged();
    }

    private static SchedulingEditorState CreateEmptySchedulingEditor(MenuSchedulingEditorMode mode)
    {
        // Multi-meal mode starts with six empty meal plans, indexed 1 to 6 and tied to the new
        // editor's Id. Single-meal mode starts with none. The recognized and selected menu types
        // both start as Individual.
        var isMultiMeal = mode == MenuSchedulingEditorMode.MultiMeal;
        var editor = new MenuRecord
        {
            MealCount = isMultiMeal ? 6 : 1,
            MenuType = MenuType.Individual,
            MealPeriod = string.Empty
        };
        var mealPlans = isMultiMeal
            ? Enumerable.Range(1, 6).Select(index => new MenuMealPlan { MenuId = editor.Id, MealIndex = index }).ToList()
            : new List<MenuMealPlan>();
        return new SchedulingEditorState(editor, string.Empty, string.Empty, Array.Empty<MenuDish>(), string.Empty,
            null, string.Empty, string.Empty, string.Empty, mealPlans, null, null, false, false,
            editor.MenuType, editor.MenuType, null, null, null, 0);
    }

    /// <summary>
    /// Dishes and meal plans are copied into new lists, so later edits to the live collections
    /// leave the snapshot alone.
    /// </summary>
    private SchedulingEditorState CaptureSchedulingEditor() => new(
        CloneMenu(Editor, Editor.Id, Editor.Name),
        MenuText,
        PastedMenuReferenceText,
        EditorDishes.Select(CloneDish).ToList(),
        EditorGuestCountText,
        EditorMealPrice,
        EditorMealPriceText,
        EditorActualMealPriceText,
        EditorDishAnnotationText,
        MultiMealEditors.Select(CloneMealPlan).ToList(),
        SelectedCustomer,
        Editor.ContinuityId,
        IsUndatedPreplan,
        IsDishAnnotationEditingEnabled,
        RecognizedMenuType,
        SelectedMenuType,
        _editorLoadedFingerprint,
        _lastDraftFingerprint,
        _editorEntityType,
        _editorServerVersion);

    /// <summary>
    /// Copies each field into a new plan that keeps the same Id and MenuId.
    /// </summary>
    private static MenuMealPlan CloneMealPlan(MenuMealPlan source) => new()
    {
        Id = source.Id,
        MenuId = source.MenuId,
        MealIndex = source.MealIndex,
        MealPeriod = source.MealPeriod,
        RawMenuText = source.RawMenuText,
        UseDate = source.UseDate,
        GuestCount = source.GuestCount,
        TotalPrice = source.TotalPrice,
        EscortLocation = source.EscortLocation,
        EscortGuestCount = source.EscortGuestCount
    };

    [RelayCommand]
    private async Task ShowLibraryAsync(string? type)
    {
        // "MultiMeal" and "UndatedPreplan" load without a type filter, and so do a null type and
        // any value Enum.TryParse rejects, such as "All". A null type also shows as "All".
        var isCombinedDinnerLibrary = string.Equals(type, "MultiMeal", StringComparison.Ordinal)
                                       || string.Equals(type, "UndatedPreplan", StringComparison.Ordinal);
        _libraryMenuType = isCombinedDinnerLibrary || !Enum.TryParse<MenuType>(type, out var parsedType)
            ? null
            : parsedType;
        SelectedLibraryMenuType = type ?? "All";
        _librarySource = await _service.GetMenusAsync(templates: false, type: _libraryMenuType);
        RefreshVisibleMenuLibrary();
    }

    [RelayCommand]
    private void ToggleMenuLibraryCardHeight()
    {
        // Flips between the two height-mode labels, using the current fixed state.
        MenuLibraryCardHeightMode = IsFixedMenuLibraryCardHeight ? "自适应" : "固定";
    }

    [RelayCommand]
    private void SetMultiMealLibraryView(string? mode)
    {
        // Every value other than "Date", including null, selects "Team".
        MultiMealLibraryViewMode = mode == "Date" ? "Date" : "Team";
    }

    [RelayCommand]
    private void ClearMenuLibraryDate()
    {
        MenuLibraryDate = null;
    }

    [RelayCommand]
    private void ClearMenuLibraryFilters()
    {
        // Resets the date and the four guest and price range texts. Other library filters are left
        // as they are.
        MenuLibraryDate = null;
        MenuLibraryGuestMinimumText = string.Empty;
        MenuLibraryGuestMaximumText = string.Empty;
        MenuLibraryPriceMinimumText = string.Empty;
        MenuLibraryPriceMaximumText = string.Empty;
    }
}

/*
 * Loads the menu assistant's saved settings and data into the view model, refreshes its bound
 * collections from the service, and opens or closes the template picker overlays. LoadAsync runs
 * in a fixed order: it initializes the service, restores numbering exclusions, import history and
 * format learning, configures the data source and realtime channel, and may run a cloud sync. It
 * then calls RefreshAllAsync, offers draft recovery and refreshes the sync center. RefreshAllAsync
 * starts every service query before awaiting any of them. The picker commands set the Is...Open
 * flags and reload the template lists that the views bind to.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;
using TalriVel.Module.MenuAssistant.Views;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Saves the app settings; a failure is logged and swallowed, so the caller carries on even
    /// when saving fails.
    /// </summary>
    private async Task SaveDisplayResolutionAsync()
    {
        try
        {
            await _appSettings.SaveAsync();
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "DisplayResolution", "保存显示分辨率设置失败。", ex);
        }
    }

    /// <summary>
    /// Returns the value unchanged only when it exactly matches a listed option (ordinal,
    /// case-sensitive); any other value falls back to the "自适应" option.
    /// </summary>
    private string NormalizeDisplayResolution(string value) =>
        DisplayResolutionOptions.Contains(value, StringComparer.Ordinal) ? value : "自适应";

    private async Task LoadAsync()
    {
        try
        {
            // Initialization must finish before any module setting is read below.
            await _service.InitializeAsync();
            var savedExclusions = await _service.GetModuleSettingAsync(EditorNumberingExclusionsSettingKey);
            // The default exclusions are prepended to the saved text, so they stay in the setting
            // even when nothing was saved; NormalizeSetting then processes the combined text.
            EditorNumberingExclusions = EditorDishNumberingPolicy.NormalizeSetting(
                DefaultEditorNumberingExclusions + Environment.NewLine + savedExclusions);
            var savedKeywords = await _service.GetModuleSettingAsync(EditorNumberingExclusionKeywordsSettingKey);
            EditorNumberingExclusionKeywords = EditorDishNumberingPolicy.NormalizeSetting(savedKeywords);
            // Pushes both normalized lists into the shared numbering policy, so editor numbering
            // uses the values just loaded.
            EditorDishNumberingPolicy.SetExcludedDishNames(EditorNumberingExclusions, EditorNumberingExclusionKeywords);
            var historyJson = await _service.GetModuleSettingAsync(ImportHistorySettingKey);
            Replace(ImportHistory, ReadSettingList<MenuImportHistoryEntry>(historyJson));
            var learningJson = await _service.GetModuleSettingAsync(FormatLearningSettingKey);
            Replace(FormatLearningEntries, ReadSettingList<MenuFormatLearningEntry>(learningJson));
            // The inner try keeps a shortcut-loading failure from stopping the rest of the load;
            // it is only logged.
            try
            {
                await RefreshMultiMealTemplateShortcutsAsync();
            }
            catch (Exception ex)
            {
                _logger.Log(AppLogLevel.Error, "MenuAssistant", "LoadTemplateShortcuts", "加载多餐快捷模板失败。", ex);
            }
            var dataSourceSettings = await _dataSources.GetSettingsAsync();
            UseCloudDataSource = dataSourceSettings.Mode == MenuDataSourceMode.Cloud;
            ServerApiAddress = dataSourceSettings.ApiAddress;
            // The realtime channel is configured with the chosen mode and address before any sync
            // runs.
            await _realtime.ConfigureAsync(UseCloudDataSource, ServerApiAddress);
            if (UseCloudDataSource)
            {
                // In cloud mode, an automatic sync without notification runs before
                // RefreshAllAsync, so the refresh reads the synced data.
                await RunSyncAsync(isAutomatic: true, notify: false);
            }
            await RefreshAllAsync();
            await OfferDraftRecoveryAsync();
            await RefreshSyncCenterAsync();
            RefreshDataSourceState();
        }
        catch (MenuCloudException ex)
        {
            // A cloud failure anywhere above skips all remaining steps, including the refresh, and
            // sets both status texts to failure values.
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "InitializeCloud", ex.Message, ex);
            ServerConnectionStatus = "连接失败";
            DataSyncStatus = "同步失败";
            _notifications.Show(ex.UserMessage, NotificationLevel.Warning);
        }
        catch (Exception ex)
        {
            // Any other exception is reported to the user as a database initialization failure,
            // whichever step threw it.
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "Initialize", ex.Message, ex);
            _notifications.Show("菜单助手数据库初始化失败", NotificationLevel.Warning);
        }
    }

    private async Task RefreshAllAsync()
    {
        // Each query is started without awaiting it, so all of them run concurrently.
        var summaryTask = _service.GetDashboardAsync(DateTime.Today);
        var templatesTask = _service.GetMenusAsync(templates: true);
        var menusTask = _service.GetMenusAsync(templates: false);
        var workspaceItemsTask = _service.GetWorkspaceSyncItemsAsync();
        var favoritesTask = _service.GetFavoriteMenusAsync();
        var notesTask = _service.GetCommonNotesAsync(includeDisabled: false);
        var draftsTask = _service.GetDraftsAsync();
        var recycleTask = _service.GetRecycleBinItemsAsync();
        var recycleEnabledTask = _service.GetRecycleBinEnabledAsync();
        var remindersTask = _service.GetRemindersAsync(DateTime.Today, ReminderDays);
        var teamsTask = _service.GetTeamsAsync();
        var catalogTask = _service.GetDishCatalogAsync();
        var statisticsTask = _service.GetDishStatisticsAsync();
        var customersTask = _service.GetCustomersAsync();
        var rulesTask = _service.GetMenuTypeRulesAsync();
        var menuRulesTask = _service.GetMenuRulesAsync();
        var ruleHitsTask = _service.GetMenuRuleHitLogsAsync();
        var actionsTask = _service.GetRecentActionsAsync();
        // If any query fails, WhenAll throws before any property or collection below is assigned.
        // Every later await reads a task that has already completed.
        await Task.WhenAll(summaryTask, templatesTask, menusTask, workspaceItemsTask, favoritesTask, notesTask, draftsTask, recycleTask, recycleEnabledTask, remindersTask, teamsTask, catalogTask, statisticsTask, customersTask, rulesTask, menuRulesTask, ruleHitsTask, actionsTask);

        Summary = await summaryTask;
        Replace(Templates, await templatesTask);
        var menus = await menusTask;
        var workspaceItems = await workspaceItemsTask;
        // Collects signatures from duplicate reviews that are not deleted; payloads that don't
        // parse and blank signatures are dropped.
        var dismissedDuplicateSignatures = workspaceItems
            .Where(item => item.Category == "menu-duplicate-reviews" && !item.IsDeleted)
            .Select(item => TryReadDuplicateReview(item.Payload)?.Signature)
            .Where(signature => !string.IsNullOrWhiteSpace(signature))
            .ToList()!;
        // Keeps only the newest metadata per menu. For example, two entries for one menu saved at
        // 10:00 and 11:00 leave only the 11:00 entry.
        var saveMetadata = workspaceItems
            .Where(item => item.Category == "menu-save-metadata" && !item.IsDeleted)
            .Select(item => TryReadMenuSaveMetadata(item.Payload))
            .Where(item => item is not null)
            .GroupBy(item => item!.MenuId)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item!.SavedAt).First()!);
        // The saving device is stamped onto each menu before the menus reach duplicate detection,
        // the library and Records.
        foreach (var menu in menus)
        {
            if (saveMetadata.TryGetValue(menu.Id, out var metadata))
            {
                menu.LastModifiedDeviceId = metadata.SavedDevice;
            }
        }
        // The dismissed signatures are passed along with the menus to duplicate evaluation.
        Replace(DuplicateMenuGroups, MenuDuplicateDetectionService.Evaluate(menus, dismissedDuplicateSignatures));
        UpdateMenuLibrary(menus);
        Replace(Records, menus);
        // Counts compare calendar dates only. A menu with no use date gives null, never equals a
        // date, and is not counted.
        TomorrowMenuCount = menus.Count(x => x.UseDate?.Date == DateTime.Today.AddDays(1));
        DayAfterTomorrowMenuCount = menus.Count(x => x.UseDate?.Date == DateTime.Today.AddDays(2));
        ThirdDayMenuCount = menus.Count(x => x.UseDate?.Date == DateTime.Today.AddDays(3));
        Replace(FavoriteMenus, await favoritesTask);
        Replace(CommonNotes, await notesTask);
        Replace(Drafts, await draftsTask);
        var recycleItems = await recycleTask;
        Replace(RecycleBinItems, recycleItems);
        UpdateRecycleBinGroups(recycleItems);
        RecycleBinEnabled = await recycleEnabledTask;
        Replace(Reminders, await remindersTask);
        Replace(Teams, await teamsTask);
        Replace(Catalog, await catalogTask);
        // Raised explicitly after the catalog is replaced, so bindings re-read this count.
        OnPropertyChanged(nameof(PendingIngredientCount));
        Replace(DishStatistics, await statisticsTask);
        Replace(Customers, await customersTask);
        Replace(MenuTypeRules, await rulesTask);
        UpdateMenuRules(await menuRulesTask);
        Replace(MenuRuleHitLogs, await ruleHitsTask);
        Replace(RecentActions, await actionsTask);
        // Continuity choices and customer notes are refreshed last, after all collections hold the
        // new data.
        await RefreshContinuityChoicesAsync();
        UpdateSelectedCustomerNotes();
    }

    [RelayCommand]
    private async Task OpenMenuLibraryAsync()
    {
        await ShowLibraryAsync(null);
        // The library is loaded with a null argument before the view switches to tab 2.
        SelectedTabIndex = 2;
    }

    [RelayCommand]
    private void OpenTemplates()
    {
        // The workspace call is skipped when the workspace is null, but the tab and navigation
        // still switch; First throws if no item has the "Templates" key.
        _budgetMenuWorkspace?.Activate("Templates");
        SelectedTabIndex = 10;
        SelectedNavigationItem = NavigationItems.First(x => x.Key == "Templates");
    }

    [RelayCommand]
    private void OpenSingleMealTemplatePicker()
    {
        // The selection is cleared so the picker always opens with nothing chosen.
        SelectedSingleMealImportTemplate = null;
        IsSingleMealTemplatePickerOpen = true;
    }

    [RelayCommand]
    private void CloseSingleMealTemplatePicker() => IsSingleMealTemplatePickerOpen = false;

    [RelayCommand]
    private void ImportSingleMealTemplateMeal(MenuMealPlan? meal)
    {
        if (meal is null)
        {
            return;
        }
        // Parses the meal's raw text, drops dishes with blank names and passes each remaining dish
        // through CloneDish.
        var dishes = TalriVel.Module.MenuAssistant.Services.MenuTextParser
            .Parse(meal.RawMenuText)
            .Dishes
            .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
            .Select(CloneDish)
            .ToList();
        Replace(EditorDishes, dishes);
        // The order is normalized before the first dish is selected and before the menu text is
        // rebuilt from the editor dishes.
        NormalizeDishOrder();
        SelectedDish = EditorDishes.FirstOrDefault();
        SetMenuTextFromEditorDishes();
        // Overwrites the raw text with formal text built from the filtered dish names.
        Editor.RawMenuText = TalriVel.Module.MenuAssistant.Services.MenuTextPresentation.BuildFormalText(
            Editor,
            dishes.Select(dish => dish.DishName));
        // The version baseline is cleared after the editor content has been replaced.
        ClearEditorVersionBaseline();
        IsSingleMealTemplatePickerOpen = false;
        _notifications.Show("已导入所选套餐菜单的菜品内容", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task OpenMultiMealTemplatePickerAsync()
    {
        // The overlay opens before loading starts; on failure it is closed again and a warning is
        // shown.
        IsMultiMealTemplatePickerOpen = true;
        try
        {
            Replace(MultiMealTemplates, await LoadMultiMealTemplatesAsync());
            // Choices and selection are reset after the template list reloads.
            MultiMealTemplateChoices.Clear();
            SelectedMultiMealImportTemplate = null;
        }
        catch (Exception ex)
        {
            IsMultiMealTemplatePickerOpen = false;
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "OpenMultiMealTemplatePicker", "加载套餐模板失败。", ex);
            _notifications.Show("加载套餐模板失败", NotificationLevel.Warning);
        }
    }

    [RelayCommand]
    private async Task OpenMultiMealTemplateShortcutAsync(MultiMealTemplateOption? template)
    {
        if (template is null)
        {
            return;
        }
        // This load has no try, so a failure propagates out of the command and the picker stays
        // closed.
        Replace(MultiMealTemplates, await LoadMultiMealTemplatesAsync());
        MultiMealTemplateChoices.Clear();
        // Prefers the freshly loaded template with the same Id; when none matches, the passed-in
        // template is used instead.
        SelectedMultiMealImportTemplate = MultiMealTemplates.FirstOrDefault(
            candidate => candidate.Id == template.Id) ?? template;
        IsMultiMealTemplatePickerOpen = true;
    }

    [RelayCommand]
    private async Task OpenMultiMealTemplateShortcutEditorAsync()
    {
        // Opens first and closes again if loading fails, just as the picker command does.
        IsMultiMealTemplateShortcutEditorOpen = true;
        try
        {
            Replace(MultiMealTemplates, await LoadMultiMealTemplatesAsync());
            // The selection is cleared so the editor starts with no template chosen.
            SelectedMultiMealShortcutTemplate = null;
        }
        catch (Exception ex)
        {
            IsMultiMealTemplateShortcutEditorOpen = false;
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "OpenMultiMealTemplateShortcutEditor", "加载快捷模板失败。", ex);
            _notifications.Show("加载快捷模板失败", NotificationLevel.Warning);
        }
    }

    [RelayCommand]
    private void CloseMultiMealTemplateShortcutEditor() => IsMultiMealTemplateShortcutEditorOpen = false;
}

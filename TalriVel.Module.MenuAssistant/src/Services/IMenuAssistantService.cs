/*
 * Declares the asynchronous contract for the menu assistant's data. It covers menus and templates,
 * favorites, search, reminders, recent actions, continuity groups, teams, dishes, customers, type
 * and menu rules, notes, drafts, the recycle bin, workspace sync items, export and print records,
 * and module settings. Every member returns a Task, and list lookups return read-only lists. Every
 * Delete member takes only a Guid, while every Save member takes a whole model object. Single-item
 * results that may find nothing are typed nullable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public interface IMenuAssistantService
{
    Task InitializeAsync();
    Task<DashboardSummary> GetDashboardAsync(DateTime date);
    /// <summary>
    /// The templates flag and the optional type, null by default, are the only filters; no paging
    /// or limit is exposed.
    /// </summary>
    Task<IReadOnlyList<MenuRecord>> GetMenusAsync(bool templates, MenuType? type = null);
    Task<IReadOnlyList<MenuRecord>> GetFavoriteMenusAsync(int maximum = 10);
    Task SetFavoriteAsync(Guid menuId, bool favorite);
    Task<IReadOnlyList<MenuRecord>> SearchAsync(MenuSearchQuery query);
    /// <summary>
    /// The range is a start date plus a count of days rather than an end date.
    /// </summary>
    Task<IReadOnlyList<ReminderItem>> GetRemindersAsync(DateTime date, int days);
    Task<IReadOnlyList<ReminderSyncItem>> GetCustomRemindersAsync();
    Task SaveCustomReminderAsync(ReminderSyncItem reminder);
    Task DeleteCustomReminderAsync(Guid id);
    Task SaveMenuAsync(MenuRecord menu);
    Task DeleteMenuAsync(Guid id);
    Task<IReadOnlyList<MenuRecentAction>> GetRecentActionsAsync(int maximum = 10);
    Task RecordActionAsync(Guid menuId, MenuRecentActionType action);
    /// <summary>
    /// RecordActionAsync takes only a menu id and an action kind, while this takes a complete
    /// MenuRecentAction.
    /// </summary>
    Task UpsertRecentActionAsync(MenuRecentAction action);
    /// <summary>
    /// Unlike the other limited lookups, whose maximum defaults to 10 or 100, this limit is
    /// nullable and defaults to null.
    /// </summary>
    Task<IReadOnlyList<ContinuityGroup>> GetContinuityGroupsAsync(int? maximum = null);
    Task<ContinuityGroup> CreateContinuityGroupAsync();
    Task<MenuRecord?> GetLatestContinuityMenuAsync(Guid continuityId);
    /// <summary>
    /// The single-menu variant above returns a nullable record, while this one needs an explicit
    /// maximum.
    /// </summary>
    Task<IReadOnlyList<MenuRecord>> GetLatestContinuityMenusAsync(Guid continuityId, int maximum);
    Task<IReadOnlyList<TeamMenuGroup>> GetTeamsAsync();
    Task SaveTeamAsync(TeamMenuGroup team);
    /// <summary>
    /// Both the new start date and the returned team are nullable, so callers must handle a null
    /// result.
    /// </summary>
    Task<TeamMenuGroup?> CopyTeamAsync(Guid teamId, DateTime? newStartDate);
    Task CopyPreviousMealDishesAsync(Guid teamId, int mealIndex);
    Task<IReadOnlyList<DishCatalogItem>> GetDishCatalogAsync(string keyword = "");
    Task<IReadOnlyList<DishSuggestion>> GetDishSuggestionsAsync(string keyword, int maximum = 10);
    Task SaveDishAsync(DishCatalogItem dish);
    Task DeleteDishAsync(Guid id);
    Task<IReadOnlyList<DishStatistic>> GetDishStatisticsAsync(string keyword = "");
    Task BackupAsync();
    Task<IReadOnlyList<CustomerPreference>> GetCustomersAsync(string keyword = "");
    /// <summary>
    /// mergeExisting defaults to false, so a plain save does not request merging.
    /// </summary>
    Task SaveCustomerAsync(CustomerPreference customer, bool mergeExisting = false);
    Task DeleteCustomerAsync(Guid id);
    Task<IReadOnlyList<MenuTypeRule>> GetMenuTypeRulesAsync();
    Task SaveMenuTypeRuleAsync(MenuTypeRule rule);
    Task DeleteMenuTypeRuleAsync(Guid id);
    /// <summary>
    /// The return type is a non-nullable enum, so every call yields some MenuType value for any
    /// text.
    /// </summary>
    Task<MenuType> RecognizeMenuTypeAsync(string text);
    Task<IReadOnlyList<MenuRule>> GetMenuRulesAsync();
    Task SaveMenuRuleAsync(MenuRule rule);
    Task DeleteMenuRuleAsync(Guid id);
    Task<IReadOnlyList<MenuRuleHit>> GetMenuRuleHitLogsAsync(int maximum = 100);
    Task SaveMenuRuleHitLogAsync(MenuRuleHit hit);
    Task ClearMenuRuleHitLogsAsync();
    Task<IReadOnlyList<CommonNote>> GetCommonNotesAsync(bool includeDisabled = false, string keyword = "");
    Task SaveCommonNoteAsync(CommonNote note);
    Task UseCommonNoteAsync(Guid id);
    Task DeleteCommonNoteAsync(Guid id);
    Task SaveDraftAsync(MenuRecord menu);
    Task<IReadOnlyList<MenuDraft>> GetDraftsAsync();
    Task DeleteDraftAsync(Guid menuId);
    Task<MenuDraft?> RenameDraftAsync(Guid menuId, string name);
    Task<MenuDraft?> CopyDraftAsync(Guid menuId);
    Task MoveMenuToRecycleBinAsync(Guid menuId);
    Task MoveDraftToRecycleBinAsync(Guid menuId);
    Task<IReadOnlyList<RecycleBinItem>> GetRecycleBinItemsAsync();
    Task<IReadOnlyList<RecycleBinSyncItem>> GetRecycleBinSyncItemsAsync();
    Task SaveRecycleBinSyncItemAsync(RecycleBinSyncItem item);
    Task<RecycleBinItem?> RestoreRecycleBinItemAsync(Guid id);
    Task DeleteRecycleBinItemAsync(Guid id);
    Task ClearRecycleBinAsync();
    /// <summary>
    /// The reference time is optional and defaults to null, so callers may pass their own time.
    /// </summary>
    Task PurgeExpiredRecycleBinItemsAsync(DateTime? now = null);
    Task<bool> GetRecycleBinEnabledAsync();
    Task SetRecycleBinEnabledAsync(bool enabled);
    Task<IReadOnlyList<WorkspaceSyncItem>> GetWorkspaceSyncItemsAsync();
    Task SaveWorkspaceSyncItemAsync(WorkspaceSyncItem item);
    Task DeleteWorkspaceSyncItemAsync(Guid id);
    Task RecordExportAsync(Guid menuId, string fileType, string deviceId);
    Task RecordPrintAsync(Guid menuId, string printType, int printCount, string deviceId);
    /// <summary>
    /// Settings are string pairs, and a key with no value comes back as null.
    /// </summary>
    Task<string?> GetModuleSettingAsync(string key);
    Task SetModuleSettingAsync(string key, string value);
}

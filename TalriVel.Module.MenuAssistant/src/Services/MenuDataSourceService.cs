/*
 * Puts one service in front of the local menu store that the rest of the module calls. Reads pass
 * straight through, and in Cloud mode each tracked write is followed by an incremental sync with
 * the menu server. Two kinds of data are synchronized: menus, tracked per menu with a local and a
 * server version, and business records from the workspace sync contributors, tracked by server
 * record version and payload hash. Sync states, conflicts and logs live in in-memory lists that
 * InitializeAsync loads once from module settings and PersistSyncMetadataAsync writes back whole
 * after each change. Sync runs and menu sync state changes hold the non-reentrant _syncLock, so
 * conflict resolution releases it before calling SynchronizeAsync. A run uploads dirty menus,
 * downloads cloud menu changes and then reconciles business records, restoring a local backup if
 * it fails after writing cloud data locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>
/// 菜单业务唯一服务层：统一负责本地离线数据与服务器增量同步。
/// </summary>
public sealed class MenuDataSourceService : IMenuAssistantService, IMenuDataSourceCoordinator
    , IMenuSyncService
    , IWorkspaceSyncTrigger
    , IAppStartupParticipant
    , IAppShutdownParticipant
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading. The same options serve
    /// settings, menu snapshots, client payloads and the equality check in MenusHaveSamePayload, so
    /// changing them changes every stored and compared JSON form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Local store holding menus, dishes, settings and backups; all reads and writes here go
    /// through it, and sync metadata is kept in it as module settings.
    /// </summary>
    private readonly MenuAssistantService _local;

    /// <summary>
    /// Server client; each call is given ApiAddress explicitly rather than the client holding an
    /// address.
    /// </summary>
    private readonly IMenuApiClient _api;

    private readonly IAppLogger _logger;

    /// <summary>
    /// Module setting keys. Mode, address, device id and last-sync time are stored as plain
    /// strings; the five keys ending in V1 hold JSON arrays written together by
    /// PersistSyncMetadataAsync.
    /// </summary>
    private const string ModeSettingKey = "DataSourceMode";

    private const string ApiAddressSettingKey = "MenuServerApiAddress";

    private const string DeviceIdSettingKey = "MenuServerDeviceId";

    /// <summary>
    /// Used when no address has been saved yet or the saved one is blank.
    /// </summary>
    private const string DefaultApiAddress = "https://menu.example";

    private const string LastSyncSettingKey = "MenuServerLastSyncAt";

    private const string SyncStatesSettingKey = "MenuSyncStatesV1";

    private const string SyncLogsSettingKey = "MenuSyncLogsV1";

    private const string SyncConflictsSettingKey = "MenuSyncConflictsV1";

    private const string BusinessSyncStatesSettingKey = "BusinessSyncStatesV1";

    private const string BusinessSyncConflictsSettingKey = "BusinessSyncConflictsV1";

    /// <summary>
    /// Guards the one-time settings load in InitializeAsync so concurrent first callers do not load
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim _initializeLock;

    /// <summary>
    /// Single-entry lock around sync runs and most sync metadata changes. SemaphoreSlim is not
    /// reentrant, so code holding it must not call SynchronizeAsync or anything else that waits on
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _syncLock;

    /// <summary>
    /// Per-menu bookkeeping: IsDirty marks menus waiting for upload, and ServerVersion is the cloud
    /// version the local copy was last based on.
    /// </summary>
    private List<MenuSyncState> _syncStates;

    /// <summary>
    /// Newest first, capped at 200 entries by SynchronizeAsync.
    /// </summary>
    private List<MenuSyncLogEntry> _syncLogs;

    /// <summary>
    /// Resolved conflicts stay in the list; only entries whose Resolution is Pending block sync of
    /// their menu.
    /// </summary>
    private List<MenuSyncConflict> _syncConflicts;

    /// <summary>
    /// Per-record server version plus a hash of the last synchronized payload, compared with the
    /// current local payload to detect local edits.
    /// </summary>
    private List<BusinessSyncState> _businessSyncStates;

    private List<BusinessSyncConflict> _businessSyncConflicts;

    /// <summary>
    /// Each contributor reads and applies business records and claims categories through CanHandle;
    /// FindWorkspaceContributor picks the first that claims a category.
    /// </summary>
    private readonly IReadOnlyList<IWorkspaceSyncContributor> _workspaceSyncContributors;

    /// <summary>
    /// Set at the end of a successful load; RestoreCloudChangesIfNeededAsync clears it to force a
    /// reload.
    /// </summary>
    private bool _settingsLoaded;

    /// <summary>
    /// 0 until StartAsync runs, then swapped to 1 atomically.
    /// </summary>
    private int _startupSyncStarted;

    /// <summary>
    /// DeviceId stays empty and Mode stays at its default until InitializeAsync reads settings, so
    /// callers must initialize before relying on either.
    /// </summary>
    public MenuDataSourceService(MenuAssistantService local, BusinessSyncLocalStore businessStore, IEnumerable<IWorkspaceSyncContributor> workspaceSyncContributors, IMenuApiClient api, IAppLogger logger)
    {
        _local = local;
        _api = api;
        _logger = logger;
        _initializeLock = new SemaphoreSlim(1, 1);
        _syncLock = new SemaphoreSlim(1, 1);
        _syncStates = new List<MenuSyncState>();
        _syncLogs = new List<MenuSyncLogEntry>();
        _syncConflicts = new List<MenuSyncConflict>();
        _businessSyncStates = new List<BusinessSyncState>();
        _businessSyncConflicts = new List<BusinessSyncConflict>();
        // Contributors are deduplicated by runtime type, keeping the first seen; the injected ones
        // come before businessStore, so businessStore takes part only when no contributor of its
        // type was injected.
        _workspaceSyncContributors = workspaceSyncContributors.Append(businessStore).DistinctBy(contributor => contributor.GetType()).ToList();
        ApiAddress = DefaultApiAddress;
        SyncStatus = "本地模式";
        DeviceId = string.Empty;
        // A non-blank WN_MENU_DEVICE_NAME, trimmed, replaces the machine name; the name labels
        // sync log entries and print records.
        DeviceName = Environment.GetEnvironmentVariable("WN_MENU_DEVICE_NAME")?.Trim() is { Length: > 0 } overrideDeviceName
            ? overrideDeviceName
            : Environment.MachineName;
    }

    /// <summary>
    /// Builds its own BusinessSyncLocalStore over the same local service, once as businessStore and
    /// once as the injected contributor; after deduplication by type only one of the two is used.
    /// </summary>
    public MenuDataSourceService(MenuAssistantService local, IMenuApiClient api, IAppLogger logger)
        : this(local, new BusinessSyncLocalStore(local), [new BusinessSyncLocalStore(local)], api, logger)
    {
    }

    public MenuDataSourceMode Mode { get; private set; }

    public string ApiAddress { get; private set; }

    public DateTime? LastSyncAt { get; private set; }

    public string SyncStatus { get; private set; }

    public string DeviceId { get; private set; }

    public string DeviceName { get; }

    public async Task InitializeAsync()
    {
        // The local store is initialized on every call, before the loaded check, so it is prepared
        // even when settings are already cached.
        await _local.InitializeAsync();
        // Lock-free fast path; the check is repeated after WaitAsync because another caller may
        // have finished loading while this one waited.
        if (_settingsLoaded)
            return;
        await _initializeLock.WaitAsync();
        try
        {
            if (_settingsLoaded)
                return;
            var mode = await _local.GetModuleSettingAsync(ModeSettingKey);
            // Missing or unknown mode text falls back to Local; parsing ignores case, so "cloud"
            // and "Cloud" both select Cloud.
            Mode = Enum.TryParse<MenuDataSourceMode>(mode, true, out var parsed) ? parsed : MenuDataSourceMode.Local;
            var address = (await _local.GetModuleSettingAsync(ApiAddressSettingKey))?.Trim();
            ApiAddress = string.IsNullOrWhiteSpace(address) ? DefaultApiAddress : address;
            var configuredDeviceId = Environment.GetEnvironmentVariable("WN_MENU_DEVICE_ID")?.Trim();
            var savedDeviceId = (await _local.GetModuleSettingAsync(DeviceIdSettingKey))?.Trim();
            // Device id precedence: a non-blank WN_MENU_DEVICE_ID, then the saved id, then a new
            // GUID in "N" form (32 hex digits, no dashes).
            DeviceId = string.IsNullOrWhiteSpace(configuredDeviceId) ? string.IsNullOrWhiteSpace(savedDeviceId) ? Guid.NewGuid().ToString("N") : savedDeviceId! : configuredDeviceId;
            // Only a freshly generated id is saved, so an environment override never overwrites
            // the stored id and a generated one stays the same across restarts.
            if (string.IsNullOrWhiteSpace(savedDeviceId) && string.IsNullOrWhiteSpace(configuredDeviceId))
                await _local.SetModuleSettingAsync(DeviceIdSettingKey, DeviceId);
            var lastSync = await _local.GetModuleSettingAsync(LastSyncSettingKey);
            // The "O" round-trip text written by SynchronizeAsync parses back here; unreadable
            // text leaves LastSyncAt null, which makes the next business download unfiltered.
            LastSyncAt = DateTime.TryParse(lastSync, out var parsedLastSync) ? parsedLastSync : null;
            SyncStatus = Mode == MenuDataSourceMode.Local ? "本地模式" : "等待同步";
            // Missing or unreadable JSON gives an empty list instead of failing the load.
            _syncStates = await ReadSettingAsync<List<MenuSyncState>>(SyncStatesSettingKey) ?? [];
            _syncLogs = await ReadSettingAsync<List<MenuSyncLogEntry>>(SyncLogsSettingKey) ?? [];
            _syncConflicts = await ReadSettingAsync<List<MenuSyncConflict>>(SyncConflictsSettingKey) ?? [];
            _businessSyncStates = await ReadSettingAsync<List<BusinessSyncState>>(BusinessSyncStatesSettingKey) ?? [];
            _businessSyncConflicts = await ReadSettingAsync<List<BusinessSyncConflict>>(BusinessSyncConflictsSettingKey) ?? [];
            // Draft records are not tracked for business sync, so stored states or conflicts for
            // the "drafts" category are dropped on load and disappear from storage at the next
            // persist.
            _businessSyncStates.RemoveAll(state => state.Category == "drafts");
            _businessSyncConflicts.RemoveAll(conflict => conflict.Category == "drafts");
            // Set last, so an exception during loading leaves the flag false and the next call
            // tries again.
            _settingsLoaded = true;
        }
        finally
        {
            _initializeLock.Release();
        }
    }

    public async Task<MenuDataSourceSettings> GetSettingsAsync()
    {
        await InitializeAsync();
        return new MenuDataSourceSettings(Mode, ApiAddress, LastSyncAt);
    }

    public Task<string?> GetModuleSettingAsync(string key)
    {
        return _local.GetModuleSettingAsync(key);
    }

    public Task SetModuleSettingAsync(string key, string value)
    {
        return _local.SetModuleSettingAsync(key, value);
    }

    public async Task SaveSettingsAsync(MenuDataSourceMode mode, string apiAddress)
    {
        await InitializeAsync();
        // The address is trimmed before validation and storage; validation only runs for Cloud, so
        // Local mode saves any address, blank included.
        var normalizedAddress = apiAddress.Trim();
        if (mode == MenuDataSourceMode.Cloud)
            ValidateApiAddress(normalizedAddress);
        // Settings are written before the fields change, so a validation exception or failed write
        // leaves Mode and ApiAddress as they were.
        await _local.SetModuleSettingAsync(ModeSettingKey, mode.ToString());
        await _local.SetModuleSettingAsync(ApiAddressSettingKey, normalizedAddress);
        Mode = mode;
        ApiAddress = normalizedAddress;
        SyncStatus = mode == MenuDataSourceMode.Local ? "本地模式" : "等待同步";
        _logger.Log(AppLogLevel.Information, "MenuAssistant", "DataSource", $"数据来源已切换为 {mode}");
    }

    public async Task<MenuServerConnectionResult> TestConnectionAsync(string apiAddress)
    {
        // Tests the address passed in, not the saved ApiAddress, and only changes SyncStatus; mode
        // and stored address are untouched.
        var result = await _api.TestConnectionAsync(apiAddress);
        SyncStatus = result.IsConnected ? "服务器连接正常" : result.Message;
        return result;
    }

    public async Task<DashboardSummary> GetDashboardAsync(DateTime date)
    {
        return await _local.GetDashboardAsync(date);
    }

    public async Task<IReadOnlyList<MenuRecord>> GetMenusAsync(bool templates, MenuType? type = null)
    {
        return await _local.GetMenusAsync(templates, type);
    }

    public Task<IReadOnlyList<MenuRecord>> GetFavoriteMenusAsync(int maximum = 10)
    {
        return _local.GetFavoriteMenusAsync(maximum);
    }

    public async Task SetFavoriteAsync(Guid menuId, bool favorite)
    {
        await _local.SetFavoriteAsync(menuId, favorite);
        // Pattern of the tracked writes below: the local write finishes first, then
        // TryAutomaticSyncAsync syncs in Cloud mode. A failed sync comes back as a result and does
        // not undo the local change.
        await TryAutomaticSyncAsync();
    }

    public async Task<IReadOnlyList<MenuRecord>> SearchAsync(MenuSearchQuery query)
    {
        return await _local.SearchAsync(query);
    }

    public async Task<IReadOnlyList<ReminderItem>> GetRemindersAsync(DateTime date, int days)
    {
        return await _local.GetRemindersAsync(date, days);
    }

    public Task<IReadOnlyList<ReminderSyncItem>> GetCustomRemindersAsync()
    {
        return _local.GetCustomRemindersAsync();
    }

    public async Task SaveCustomReminderAsync(ReminderSyncItem reminder)
    {
        await _local.SaveCustomReminderAsync(reminder);
        await TryAutomaticSyncAsync();
    }

    public async Task DeleteCustomReminderAsync(Guid id)
    {
        await _local.DeleteCustomReminderAsync(id);
        await TryAutomaticSyncAsync();
    }

    public async Task SaveMenuAsync(MenuRecord menu)
    {
        await _local.SaveMenuAsync(menu);
        // Templates get no menu sync state and skip the per-menu version protocol; only
        // non-template menus are marked changed.
        if (menu.IsTemplate)
        {
            await TryAutomaticSyncAsync();
            return;
        }
        await MarkMenuChangedAsync(menu.Id);
        await TryAutomaticSyncAsync();
    }

    public async Task DeleteMenuAsync(Guid id)
    {
        // Template status is checked before deleting because the record can no longer be found
        // afterwards; deleting a template leaves no menu tombstone.
        var templates = await _local.GetMenusAsync(true);
        var isTemplate = templates.Any(menu => menu.Id == id);
        await _local.DeleteMenuAsync(id);
        if (isTemplate)
        {
            await TryAutomaticSyncAsync();
            return;
        }
        // The tombstone makes the next sync delete the cloud copy instead of downloading it again.
        await MarkMenuDeletedAsync(id);
        await TryAutomaticSyncAsync();
    }

    public Task<IReadOnlyList<MenuRecentAction>> GetRecentActionsAsync(int maximum = 10)
    {
        return _local.GetRecentActionsAsync(maximum);
    }

    public async Task RecordActionAsync(Guid menuId, MenuRecentActionType action)
    {
        await _local.RecordActionAsync(menuId, action);
        // A print action also writes a print record for one copy, passing the device name as the
        // device value.
        if (action == MenuRecentActionType.Printed)
            await _local.RecordPrintAsync(menuId, "Menu", 1, DeviceName);
        await TryAutomaticSyncAsync();
    }

    public async Task UpsertRecentActionAsync(MenuRecentAction action)
    {
        await _local.UpsertRecentActionAsync(action);
        await TryAutomaticSyncAsync();
    }

    public Task<IReadOnlyList<ContinuityGroup>> GetContinuityGroupsAsync(int? maximum = null)
    {
        return _local.GetContinuityGroupsAsync(maximum);
    }

    public Task<ContinuityGroup> CreateContinuityGroupAsync()
    {
        return _local.CreateContinuityGroupAsync();
    }

    public async Task<MenuRecord?> GetLatestContinuityMenuAsync(Guid continuityId)
    {
        // Uses the list overload with a maximum of one; an empty list gives null.
        return (await GetLatestContinuityMenusAsync(continuityId, 1)).FirstOrDefault();
    }

    public async Task<IReadOnlyList<MenuRecord>> GetLatestContinuityMenusAsync(Guid continuityId, int maximum)
    {
        return await _local.GetLatestContinuityMenusAsync(continuityId, maximum);
    }

    public Task<IReadOnlyList<TeamMenuGroup>> GetTeamsAsync()
    {
        return _local.GetTeamsAsync();
    }

    public Task SaveTeamAsync(TeamMenuGroup team)
    {
        return _local.SaveTeamAsync(team);
    }

    public Task<TeamMenuGroup> CopyTeamAsync(Guid teamId, DateTime? newStartDate)
    {
        return _local.CopyTeamAsync(teamId, newStartDate);
    }

    public Task CopyPreviousMealDishesAsync(Guid teamId, int mealIndex)
    {
        return _local.CopyPreviousMealDishesAsync(teamId, mealIndex);
    }

    public async Task<IReadOnlyList<DishCatalogItem>> GetDishCatalogAsync(string keyword = "")
    {
        return await _local.GetDishCatalogAsync(keyword);
    }

    public async Task<IReadOnlyList<DishSuggestion>> GetDishSuggestionsAsync(string keyword, int maximum = 10)
    {
        // Local mode delegates entirely; in Cloud mode suggestions are built here from saved menus
        // and the dish catalog.
        if (!await UseCloudAsync())
            return await _local.GetDishSuggestionsAsync(keyword, maximum);
        // In Cloud mode a blank keyword returns nothing, since every name would contain it.
        if (string.IsNullOrWhiteSpace(keyword))
            return Array.Empty<DishSuggestion>();
        var menus = await GetMenusAsync(false);
        var entries = await GetDishCatalogAsync();
        // Menu dishes come before catalog entries, so when a name occurs in both, group.First()
        // takes category, unit and notes from a menu dish. Only enabled catalog entries take part.
        var merged = new[]
        {
            menus.SelectMany(menu => menu.Dishes),
            entries.Where(x => x.IsEnabled).Select(x => new MenuDish { DishName = x.Name, Category = x.Category, Unit = x.Unit, Notes = x.Notes })
        };
        // Names group ignoring case and UsageCount is the group size. Order: exact match, then
        // prefix match, then higher usage, then name. For keyword "tofu", "Tofu" ranks before
        // "Tofu soup", which ranks before "Mapo tofu", whatever their counts.
        return merged.SelectMany(x => x).Where(x => x.DishName.Contains(keyword, StringComparison.OrdinalIgnoreCase)).GroupBy(x => x.DishName, StringComparer.OrdinalIgnoreCase)
            .Select(group => new DishSuggestion(group.First().DishName, group.First().Category, group.First().Unit, group.First().Notes, group.Count()))
            .OrderByDescending(x => x.Name.Equals(keyword, StringComparison.OrdinalIgnoreCase)).ThenByDescending(x => x.Name.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)).ThenByDescending(x => x.UsageCount).ThenBy(x => x.Name).Take(maximum).ToList();
    }

    public async Task SaveDishAsync(DishCatalogItem dish)
    {
        await _local.SaveDishAsync(dish);
        await TryAutomaticSyncAsync();
    }

    public async Task DeleteDishAsync(Guid id)
    {
        await _local.DeleteDishAsync(id);
        await TryAutomaticSyncAsync();
    }

    public async Task<IReadOnlyList<DishStatistic>> GetDishStatisticsAsync(string keyword = "")
    {
        return await _local.GetDishStatisticsAsync(keyword);
    }

    public Task BackupAsync()
    {
        return _local.BackupAsync();
    }

    public Task<IReadOnlyList<CustomerPreference>> GetCustomersAsync(string keyword = "")
    {
        return _local.GetCustomersAsync(keyword);
    }

    public async Task SaveCustomerAsync(CustomerPreference customer, bool mergeExisting = false)
    {
        await _local.SaveCustomerAsync(customer, mergeExisting);
        await TryAutomaticSyncAsync();
    }

    public async Task DeleteCustomerAsync(Guid id)
    {
        await _local.DeleteCustomerAsync(id);
        await TryAutomaticSyncAsync();
    }

    public Task<IReadOnlyList<MenuTypeRule>> GetMenuTypeRulesAsync()
    {
        return _local.GetMenuTypeRulesAsync();
    }

    public async Task SaveMenuTypeRuleAsync(MenuTypeRule rule)
    {
        await _local.SaveMenuTypeRuleAsync(rule);
        await TryAutomaticSyncAsync();
    }

    public async Task DeleteMenuTypeRuleAsync(Guid id)
    {
        await _local.DeleteMenuTypeRuleAsync(id);
        await TryAutomaticSyncAsync();
    }

    public Task<MenuType> RecognizeMenuTypeAsync(string text)
    {
        return _local.RecognizeMenuTypeAsync(text);
    }

    public Task<IReadOnlyList<MenuRule>> GetMenuRulesAsync()
    {
        return _local.GetMenuRulesAsync();
    }

    public async Task SaveMenuRuleAsync(MenuRule rule)
    {
        await _local.SaveMenuRuleAsync(rule);
        await TryAutomaticSyncAsync();
    }

    public async Task DeleteMenuRuleAsync(Guid id)
    {
        await _local.DeleteMenuRuleAsync(id);
        await TryAutomaticSyncAsync();
    }

    public Task<IReadOnlyList<MenuRuleHit>> GetMenuRuleHitLogsAsync(int maximum = 100)
    {
        return _local.GetMenuRuleHitLogsAsync(maximum);
    }

    public Task SaveMenuRuleHitLogAsync(MenuRuleHit hit)
    {
        return _local.SaveMenuRuleHitLogAsync(hit);
    }

    public Task ClearMenuRuleHitLogsAsync()
    {
        return _local.ClearMenuRuleHitLogsAsync();
    }

    public Task<IReadOnlyList<CommonNote>> GetCommonNotesAsync(bool includeDisabled = false, string keyword = "")
    {
        return _local.GetCommonNotesAsync(includeDisabled, keyword);
    }

    public async Task SaveCommonNoteAsync(CommonNote note)
    {
        await _local.SaveCommonNoteAsync(note);
        await TryAutomaticSyncAsync();
    }

    public async Task UseCommonNoteAsync(Guid id)
    {
        await _local.UseCommonNoteAsync(id);
        await TryAutomaticSyncAsync();
    }

    public async Task DeleteCommonNoteAsync(Guid id)
    {
        await _local.DeleteCommonNoteAsync(id);
        await TryAutomaticSyncAsync();
    }

    /// <summary>
    /// Draft operations here write locally without triggering sync.
    /// </summary>
    public Task SaveDraftAsync(MenuRecord menu)
    {
        return _local.SaveDraftAsync(menu);
    }

    public Task<IReadOnlyList<MenuDraft>> GetDraftsAsync()
    {
        return _local.GetDraftsAsync();
    }

    public Task DeleteDraftAsync(Guid menuId)
    {
        return _local.DeleteDraftAsync(menuId);
    }

    public Task<MenuDraft> RenameDraftAsync(Guid menuId, string name)
    {
        return _local.RenameDraftAsync(menuId, name);
    }

    public Task<MenuDraft> CopyDraftAsync(Guid menuId)
    {
        return _local.CopyDraftAsync(menuId);
    }

    public async Task MoveMenuToRecycleBinAsync(Guid menuId)
    {
        await _local.MoveMenuToRecycleBinAsync(menuId);
        // Moving a menu to the recycle bin counts as a deletion for menu sync, so the next run
        // deletes the cloud copy.
        await MarkMenuDeletedAsync(menuId);
        await TryAutomaticSyncAsync();
    }

    public Task MoveDraftToRecycleBinAsync(Guid menuId)
    {
        return _local.MoveDraftToRecycleBinAsync(menuId);
    }

    public Task<IReadOnlyList<RecycleBinItem>> GetRecycleBinItemsAsync()
    {
        return _local.GetRecycleBinItemsAsync();
    }

    public Task<IReadOnlyList<RecycleBinSyncItem>> GetRecycleBinSyncItemsAsync()
    {
        return _local.GetRecycleBinSyncItemsAsync();
    }

    public async Task SaveRecycleBinSyncItemAsync(RecycleBinSyncItem item)
    {
        await _local.SaveRecycleBinSyncItemAsync(item);
        await TryAutomaticSyncAsync();
    }

    public async Task<RecycleBinItem?> RestoreRecycleBinItemAsync(Guid id)
    {
        var restored = await _local.RestoreRecycleBinItemAsync(id);
        // Only restored menus are marked changed, which raises their local version and clears the
        // tombstone so the menu is uploaded again; other kinds trigger no sync here.
        if (restored?.Kind == RecycleBinItemKind.Menu)
        {
            await MarkMenuChangedAsync(restored.OriginalId);
            await TryAutomaticSyncAsync();
        }
        return restored;
    }

    public async Task DeleteRecycleBinItemAsync(Guid id)
    {
        await _local.DeleteRecycleBinItemAsync(id);
        await TryAutomaticSyncAsync();
    }

    public async Task ClearRecycleBinAsync()
    {
        await _local.ClearRecycleBinAsync();
        await TryAutomaticSyncAsync();
    }

    public Task PurgeExpiredRecycleBinItemsAsync(DateTime? now = null)
    {
        return _local.PurgeExpiredRecycleBinItemsAsync(now);
    }

    public Task<bool> GetRecycleBinEnabledAsync()
    {
        return _local.GetRecycleBinEnabledAsync();
    }

    public Task SetRecycleBinEnabledAsync(bool enabled)
    {
        return _local.SetRecycleBinEnabledAsync(enabled);
    }

    public Task<IReadOnlyList<WorkspaceSyncItem>> GetWorkspaceSyncItemsAsync()
    {
        return _local.GetWorkspaceSyncItemsAsync();
    }

    public async Task SaveWorkspaceSyncItemAsync(WorkspaceSyncItem item)
    {
        await _local.SaveWorkspaceSyncItemAsync(item);
        await TryAutomaticSyncAsync();
    }

    public async Task DeleteWorkspaceSyncItemAsync(Guid id)
    {
        await _local.DeleteWorkspaceSyncItemAsync(id);
        await TryAutomaticSyncAsync();
    }

    public async Task RecordExportAsync(Guid menuId, string fileType, string deviceId)
    {
        await _local.RecordExportAsync(menuId, fileType, deviceId);
        await TryAutomaticSyncAsync();
    }

    public async Task RecordPrintAsync(Guid menuId, string printType, int printCount, string deviceId)
    {
        await _local.RecordPrintAsync(menuId, printType, printCount, deviceId);
        await TryAutomaticSyncAsync();
    }

    /// <summary>
    /// Loads settings if needed and reports whether Cloud is the active mode.
    /// </summary>
    private async Task<bool> UseCloudAsync()
    {
        await InitializeAsync();
        return Mode == MenuDataSourceMode.Cloud;
    }

    public async Task<MenuSyncDashboard> GetSyncDashboardAsync()
    {
        await InitializeAsync();
        // Records from all contributors are keyed by category and client id; a later contributor's
        // record with the same key replaces an earlier one.
        var businessRecords = new Dictionary<BusinessRecordKey, WorkspaceSyncRecord>();
        foreach (var contributor in _workspaceSyncContributors)
            foreach (var record in await contributor.ReadAllAsync())
                businessRecords[CreateBusinessKey(record.Category, record.ClientId)] = record;
        var localBusinessRecords = businessRecords.Values.ToList();
        // Pending business changes are tracked states whose local side differs (deletion flag
        // changed, payload hash changed, or record gone while the state says not deleted) plus
        // local records with no state yet. One edited record and two new ones give 3.
        var pendingBusiness = _businessSyncStates.Count(state => {
            var key = CreateBusinessKey(state.Category, state.ClientId);
            if (businessRecords.TryGetValue(key, out var record))
                return state.IsDeleted != record.IsDeleted || (!record.IsDeleted && state.PayloadHash != HashPayload(record.Payload));
            return !state.IsDeleted;
        }) + localBusinessRecords.Count(record => FindBusinessState(CreateBusinessKey(record.Category, record.ClientId)) is null);
        var categories = localBusinessRecords.GroupBy(record => record.Category)
            .Select(group => new BusinessSyncCategorySummary(group.Key, group.Count())).ToList();
        // Menus are inserted first and dishes appended last, with counts read from the local store
        // rather than from contributors.
        categories.Insert(0, new("menus", (await _local.GetMenusAsync(false)).Count));
        categories.Add(new("dishes", (await _local.GetDishCatalogAsync()).Count));
        // The pending total adds dirty menu states to pending business changes; logs are cut to
        // the newest 100, and only pending conflicts are listed, newest first.
        return new MenuSyncDashboard(
            Mode == MenuDataSourceMode.Cloud ? "云端服务器" : "本地数据库",
            SyncStatus,
            LastSyncAt,
            _syncStates.Count(state => state.IsDirty) + pendingBusiness,
            DeviceId,
            _syncLogs.OrderByDescending(entry => entry.StartedAt).Take(100).ToList(),
            _syncConflicts.Where(conflict => conflict.Resolution == MenuSyncConflictResolution.Pending)
                .OrderByDescending(conflict => conflict.DetectedAt).ToList(),
            _businessSyncConflicts.Where(conflict => conflict.Resolution == MenuSyncConflictResolution.Pending)
                .OrderByDescending(conflict => conflict.DetectedAt).ToList(),
            categories);
    }

    public async Task MarkMenuChangedAsync(Guid menuId)
    {
        await InitializeAsync();
        await _syncLock.WaitAsync();
        try
        {
            var state = GetOrCreateSyncState(menuId);
            // Math.Max keeps the version at least 1: a new state at 0 becomes 1, an existing 4
            // becomes 5. Clearing IsDeleted cancels an earlier tombstone when a deleted menu is
            // saved again.
            state.LocalVersion = Math.Max(1, state.LocalVersion + 1);
            state.IsDirty = true;
            state.IsDeleted = false;
            state.UpdatedDevice = DeviceId;
            // Persisting inside the lock keeps the saved JSON matching the in-memory lists at this
            // moment.
            await PersistSyncMetadataAsync();
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task MarkMenuDeletedAsync(Guid menuId)
    {
        await InitializeAsync();
        await _syncLock.WaitAsync();
        try
        {
            var state = GetOrCreateSyncState(menuId);
            // Differs from MarkMenuChangedAsync only in setting IsDeleted, which makes the upload
            // loop delete the cloud copy instead of sending content.
            state.LocalVersion = Math.Max(1, state.LocalVersion + 1);
            state.IsDirty = true;
            state.IsDeleted = true;
            state.UpdatedDevice = DeviceId;
            await PersistSyncMetadataAsync();
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<long> GetEntityServerVersionAsync(string entityType, Guid entityId)
    {
        await InitializeAsync();
        await _syncLock.WaitAsync();
        try
        {
            // "menus" is compared ordinally, so any other text, including other casing, is looked
            // up as a business category. A missing state gives 0, the same as a never-synced
            // entity.
            return string.Equals(entityType, "menus", StringComparison.Ordinal)
                ? FindSyncState(entityId)?.ServerVersion ?? 0
                : FindBusinessState(CreateBusinessKey(entityType, entityId))?.ServerVersion ?? 0;
        }
        finally { _syncLock.Release(); }
    }

    public async Task UseEntityEditBaseVersionAsync(string entityType, Guid entityId, long serverVersion)
    {
        await InitializeAsync();
        await _syncLock.WaitAsync();
        try
        {
            if (string.Equals(entityType, "menus", StringComparison.Ordinal))
            {
                // Records the server version an edit is based on without marking anything dirty,
                // so a later upload sends it as the expected version; a menu state is created if
                // none exists.
                GetOrCreateSyncState(entityId).ServerVersion = serverVersion;
            }
            else
            {
                var key = CreateBusinessKey(entityType, entityId);
                var state = FindBusinessState(key) ?? new BusinessSyncState { Category = entityType, ClientId = entityId };
                // Adds the state only when it was created just above, so an existing entry is not
                // listed twice.
                if (_businessSyncStates.All(item => item != state)) _businessSyncStates.Add(state);
                state.ServerVersion = serverVersion;
            }
            await PersistSyncMetadataAsync();
        }
        finally { _syncLock.Release(); }
    }

    public async Task<MenuCloudSnapshot?> GetLatestMenuSnapshotAsync(Guid menuId, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        // Null in Local mode, when the menu is not on the server, or when the server copy is
        // deleted. The whole sync list is fetched and matched by client id or by the stable id
        // derived from the server id.
        if (Mode != MenuDataSourceMode.Cloud)
            return null;
        EnsureCloudConfigured();
        var cloudMenu = (await _api.GetMenusForSyncAsync(ApiAddress, cancellationToken))
            .FirstOrDefault(menu => MatchesClientId(menu, menuId));
        // The snapshot's time is the server sync time, falling back to the update time when the
        // server gave none.
        return cloudMenu is null || cloudMenu.IsDeleted
            ? null
            : new MenuCloudSnapshot(FromCloudMenu(cloudMenu), cloudMenu.MenuVersion, cloudMenu.UpdatedDevice ?? string.Empty, cloudMenu.SyncTime ?? cloudMenu.UpdatedAt);
    }

    public async Task ApplyLatestMenuSnapshotAsync(MenuCloudSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            // 实时协同复用正式同步的快照格式；成功后只消除当前点击相关的待发送状态。
            await _local.SaveMenuAsync(CloneForSync(snapshot.Menu));
            var state = GetOrCreateSyncState(snapshot.Menu.Id);
            state.IsDeleted = false;
            MarkSynchronized(state, snapshot.Version, snapshot.UpdatedAt.LocalDateTime);
            _syncConflicts.RemoveAll(conflict => conflict.MenuId == snapshot.Menu.Id && conflict.Resolution == MenuSyncConflictResolution.Pending && conflict.CloudVersion <= snapshot.Version);
            await PersistSyncMetadataAsync();
        }
        finally { _syncLock.Release(); }
    }

    public async Task<MenuSyncConflict> RegisterRealtimeMenuConflictAsync(MenuRecord localMenu, MenuCloudSnapshot cloud, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            // One pending conflict per menu and cloud version; registering the same pair again
            // returns the existing entry unchanged.
            var existing = _syncConflicts.FirstOrDefault(item => item.MenuId == localMenu.Id && item.CloudVersion == cloud.Version && item.Resolution == MenuSyncConflictResolution.Pending);
            if (existing != null) return existing;
            var state = GetOrCreateSyncState(localMenu.Id);
            // Both menus are stored as deep copies so later edits to the passed objects do not
            // alter the conflict; LocalVersion is at least 1.
            var conflict = new MenuSyncConflict { MenuId = localMenu.Id, MenuName = localMenu.Name, LocalMenu = CloneForSync(localMenu), CloudMenu = CloneForSync(cloud.Menu), LocalVersion = Math.Max(1, state.LocalVersion), CloudVersion = cloud.Version };
            _syncConflicts.Add(conflict);
            await PersistSyncMetadataAsync();
            return conflict;
        }
        finally { _syncLock.Release(); }
    }

    public async Task<MenuSyncResult> SynchronizeAsync(IProgress<MenuSyncProgress>? progress = null, bool isAutomatic = false, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        // Local mode returns success with zero counts without taking the lock or writing a log
        // entry.
        if (Mode != MenuDataSourceMode.Cloud)
            return new MenuSyncResult(true, 0, 0, 0, "当前为本地模式，无需同步。");
        // Taken before the try, so finally only releases a lock that was acquired; a cancellation
        // during the wait reaches the caller with no log entry.
        await _syncLock.WaitAsync(cancellationToken);
        var logEntry = new MenuSyncLogEntry { DeviceName = DeviceName };
        // The entry is added before work starts and filled in on success or failure; the list
        // keeps 200 entries at most, dropping the oldest.
        _syncLogs.Insert(0, logEntry);
        if (_syncLogs.Count > 200)
            _syncLogs.RemoveRange(200, _syncLogs.Count - 200);
        int uploaded = 0, downloaded = 0, added = 0, updated = 0;
        string? syncBackupPath = null;
        // Set before the first local write of cloud data, so the catch blocks know whether the
        // backup must be restored.
        var cloudChangesApplied = false;
        try
        {
            EnsureCloudConfigured();
            // The start time, not the end time, becomes LastSyncAt, so cloud changes made while
            // this run is in progress fall inside the next run's window.
            var syncStartedAt = DateTime.Now;
            // The backup is taken before any change and is restored only when cloud data was
            // written locally and the run then fails.
            syncBackupPath = await _local.CreateSyncBackupAsync();
            SyncStatus = "正在检查同步状态";
            progress?.Report(new MenuSyncProgress("正在检查同步状态...", 0, 0));
            var localMenus = (await _local.GetMenusAsync(false)).ToDictionary(menu => menu.Id);
            var cloudMenus = (await _api.GetMenusForSyncAsync(ApiAddress, cancellationToken)).ToList();
            // Dishes are handled before menus because menu items refer to server dish ids; the
            // returned list grows as ToCloudWriteModelAsync creates missing dishes.
            var cloudDishes = await SynchronizeDishesAsync(cancellationToken);
            // Server menus without a client id are keyed by StableGuid(id, 1), the same id
            // FromCloudMenu gives them locally. ToDictionary throws on a duplicate key, which the
            // general catch turns into a failed run.
            var cloudByClientId = cloudMenus.ToDictionary(menu => menu.ClientId ?? StableGuid(menu.Id, 1), menu => menu);
            // Saved menus with no state become dirty at version 1 with ServerVersion 0, so menus
            // written without MarkMenuChangedAsync are still offered for upload.
            foreach (var menu in localMenus.Values.Where(menu => FindSyncState(menu.Id) is null))
                _syncStates.Add(new MenuSyncState { MenuId = menu.Id, LocalVersion = 1, IsDirty = true, UpdatedDevice = DeviceId });
            var pending = _syncStates.Where(state => state.IsDirty).ToList();
            // The progress total counts the upload queue plus the first cloud list; the download
            // loop keeps counting from the same counter.
            var total = pending.Count + cloudMenus.Count;
            var current = 0;
            foreach (var state in pending)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new MenuSyncProgress("正在同步菜单...", ++current, total));
                // Menus with an unresolved conflict are skipped, tombstones included, until the
                // user resolves them.
                if (HasPendingConflict(state.MenuId))
                    continue;
                localMenus.TryGetValue(state.MenuId, out var localMenu);
                cloudByClientId.TryGetValue(state.MenuId, out var cloudMenu);
                // The cloud version must equal the version the local edit was based on; anything
                // else means the server copy changed elsewhere. With state.ServerVersion 3 and
                // cloud version 4 this is a conflict. A menu absent from the cloud never enters
                // this branch.
                if (cloudMenu is not null && cloudMenu.MenuVersion != state.ServerVersion)
                {
                    // 复制迁移或旧版本可能让内容已完全一致但版本元数据落后；这是
                    // 成功的语义等价更新，继续按版本冲突会把全部第一次同步误判为失败。
                    if (state.ServerVersion == 0 && !state.IsDeleted && localMenu is not null
                        && MenusHaveSamePayload(localMenu, cloudMenu))
                    {
                        // The contents already match, so the cloud version is adopted without
                        // uploading.
                        MarkSynchronized(state, cloudMenu.MenuVersion, cloudMenu.SyncTime?.LocalDateTime);
                        continue;
                    }
                    // The conflict keeps both sides; the state stays dirty and is skipped by the
                    // check above until the conflict is resolved.
                    AddConflict(state, localMenu, cloudMenu);
                    continue;
                }
                try
                {
                    if (state.IsDeleted)
                    {
                        // A tombstone deletes the cloud copy only when one exists and is not
                        // already deleted; otherwise the state is just marked synchronized.
                        if (cloudMenu is not null && !cloudMenu.IsDeleted)
                        {
                            await _api.DeleteMenuAsync(ApiAddress, cloudMenu.Id, cloudMenu.MenuVersion, DeviceId, cancellationToken);
                            uploaded++;
                            updated++;
                            // The cached cloud model is moved one version on and flagged deleted,
                            // so MarkSynchronized records one above the version sent: a delete
                            // sent at version 4 records ServerVersion 5.
                            cloudMenu.MenuVersion++;
                            cloudMenu.IsDeleted = true;
                        }
                        MarkSynchronized(state, cloudMenu?.MenuVersion ?? state.ServerVersion, DateTime.Now);
                    }
                    else if (localMenu is not null)
                    {
                        // The expected version is the cloud version just checked, or null for a
                        // menu not yet on the server; a version conflict from the client is caught
                        // below.
                        var request = await ToCloudWriteModelAsync(localMenu, cloudDishes, cloudMenu?.MenuVersion, cancellationToken);
                        // A menu not yet on the server is created; otherwise it is updated by
                        // server id.
                        var saved = cloudMenu is null
                            ? await _api.CreateMenuAsync(ApiAddress, request, cancellationToken)
                            : await _api.UpdateMenuAsync(ApiAddress, cloudMenu.Id, request, cancellationToken);
                        uploaded++;
                        if (cloudMenu is null) added++; else updated++;
                        // The saved model replaces the map entry, so later lookups in this run see
                        // the new server state.
                        cloudByClientId[state.MenuId] = saved;
                        MarkSynchronized(state, saved.MenuVersion, saved.SyncTime?.LocalDateTime);
                    }
                }
                catch (MenuCloudVersionConflictException)
                {
                    // On a version conflict the full list is fetched again so the conflict holds
                    // the latest cloud copy; a menu missing from it gives a conflict with no cloud
                    // menu.
                    var latest = (await _api.GetMenusForSyncAsync(ApiAddress, cancellationToken))
                        .FirstOrDefault(menu => MatchesClientId(menu, state.MenuId));
                    AddConflict(state, localMenu, latest);
                }
            }
            // Fetched again after uploads so the download pass sees the versions this run's own
            // writes produced.
            cloudMenus = (await _api.GetMenusForSyncAsync(ApiAddress, cancellationToken)).ToList();
            // 本地待发送菜单可能已经把菜品编号补齐并上传；刷新本地眯影后，同一轮下载
            // 即可把这批编号同步回来，而不是等下一次手动同步。
            localMenus = (await _local.GetMenusAsync(false)).ToDictionary(menu => menu.Id);
            foreach (var cloudMenu in cloudMenus)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new MenuSyncProgress("正在下载云端变化...", ++current, total));
                var menuId = cloudMenu.ClientId ?? StableGuid(cloudMenu.Id, 1);
                var state = FindSyncState(menuId);
                // Menus still dirty, whose upload failed or was skipped, and menus with a pending
                // conflict are not downloaded, so local edits are never overwritten here.
                if (state is { IsDirty: true } || HasPendingConflict(menuId))
                    continue;
                // Versions at or below the recorded server version are already applied; this also
                // skips menus this run just uploaded, since MarkSynchronized stored their new
                // version.
                if (state is not null && cloudMenu.MenuVersion <= state.ServerVersion)
                    continue;
                // A cloud deletion removes the local menu only when it exists locally; the state
                // is advanced below either way.
                if (cloudMenu.IsDeleted)
                {
                    if (localMenus.ContainsKey(menuId))
                    {
                        // Raised before the write, so a failure inside the write still triggers
                        // the backup restore.
                        cloudChangesApplied = true;
                        await _local.DeleteMenuAsync(menuId);
                        updated++;
                    }
                }
                else
                {
                    if (localMenus.ContainsKey(menuId))
                        updated++;
                    else
                        added++;
                    cloudChangesApplied = true;
                    await _local.SaveMenuAsync(FromCloudMenu(cloudMenu));
                }
                // Menus seen for the first time get a state here; LocalVersion is raised to at
                // least the cloud version and the deletion flag copied from the cloud.
                state ??= GetOrCreateSyncState(menuId);
                state.LocalVersion = Math.Max(state.LocalVersion, cloudMenu.MenuVersion);
                state.IsDeleted = cloudMenu.IsDeleted;
                MarkSynchronized(state, cloudMenu.MenuVersion, cloudMenu.SyncTime?.LocalDateTime);
                // Counts every applied cloud version, including deletions of menus that never
                // existed locally.
                downloaded++;
            }
            // The callback sets the same flag the catch blocks read when the business pass writes
            // cloud data locally.
            var business = await SynchronizeBusinessDataAsync(progress, () => cloudChangesApplied = true, cancellationToken);
            uploaded += business.Uploaded;
            downloaded += business.Downloaded;
            added += business.Added;
            updated += business.Updated;
            LastSyncAt = syncStartedAt;
            // Pending conflicts of both kinds, including ones left from earlier runs, decide the
            // status text and the log status.
            var conflictCount = _syncConflicts.Count(conflict => conflict.Resolution == MenuSyncConflictResolution.Pending)
                + _businessSyncConflicts.Count(conflict => conflict.Resolution == MenuSyncConflictResolution.Pending);
            SyncStatus = conflictCount == 0 ? "已同步" : $"发现 {conflictCount} 条冲突";
            logEntry.UploadedCount = uploaded;
            logEntry.DownloadedCount = downloaded;
            logEntry.Status = conflictCount == 0 ? "成功" : "成功（有冲突）";
            logEntry.CompletedAt = DateTime.Now;
            // Saved in round-trip "O" form, which InitializeAsync parses back.
            await _local.SetModuleSettingAsync(LastSyncSettingKey, LastSyncAt!.Value.ToString("O"));
            await PersistSyncMetadataAsync();
            logEntry.CategorySummary = business.CategorySummary;
            _logger.Log(AppLogLevel.Information, "MenuAssistant", "MenuSync", $"同步完成：上传 {uploaded}，下载 {downloaded}，冲突 {conflictCount}。{business.CategorySummary}");
            return new MenuSyncResult(true, uploaded, downloaded, conflictCount, $"同步完成：新增 {added} 条，更新 {updated} 条。", AddedCount: added, UpdatedCount: updated);
        }
        catch (Exception exception) when (exception is MenuCloudException or HttpRequestException or OperationCanceledException)
        {
            // Network, cloud and cancellation failures are treated as being offline; any other
            // exception goes to the next catch. Both restore the backup only if cloud data was
            // written locally, persist metadata and return a failure result rather than throwing.
            await RestoreCloudChangesIfNeededAsync(cloudChangesApplied, syncBackupPath);
            // MenuCloudException carries its own user message; the other kinds get a generic
            // connection message.
            var message = exception is MenuCloudException cloudException ? cloudException.UserMessage : "服务器连接失败，请检查网络或服务器状态。";
            SyncStatus = "离线，等待同步";
            logEntry.UploadedCount = uploaded;
            logEntry.DownloadedCount = downloaded;
            logEntry.Status = "失败";
            logEntry.ErrorMessage = message;
            logEntry.CompletedAt = DateTime.Now;
            await PersistSyncMetadataAsync();
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "MenuSync", message, exception);
            return new MenuSyncResult(false, uploaded, downloaded, 0, "同步未完成，本地数据已保留。", message);
        }
        catch (Exception exception)
        {
            await RestoreCloudChangesIfNeededAsync(cloudChangesApplied, syncBackupPath);
            SyncStatus = "同步失败，等待重试";
            logEntry.UploadedCount = uploaded;
            logEntry.DownloadedCount = downloaded;
            logEntry.Status = "失败";
            logEntry.ErrorMessage = "同步处理失败，本地数据已保留。";
            logEntry.CompletedAt = DateTime.Now;
            await PersistSyncMetadataAsync();
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "MenuSync", "同步处理失败，本地数据已保留。", exception);
            return new MenuSyncResult(false, uploaded, downloaded, 0, "同步处理失败，本地数据已保留。", "同步处理失败，本地数据已保留。");
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<MenuSyncResult> ResolveConflictAsync(Guid conflictId, MenuSyncConflictResolution resolution, IProgress<MenuSyncProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        // Pending is not a choice; it returns a failed result without changing anything.
        if (resolution == MenuSyncConflictResolution.Pending)
            return new MenuSyncResult(false, 0, 0, 0, "请选择使用本地版本或云端版本。");
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            // Only a pending conflict can be resolved; an unknown or already resolved id throws
            // MenuCloudException, which is not caught here and reaches the caller.
            var conflict = _syncConflicts.FirstOrDefault(item => item.Id == conflictId && item.Resolution == MenuSyncConflictResolution.Pending)
                ?? throw new MenuCloudException("同步冲突不存在或已经处理。");
            var state = GetOrCreateSyncState(conflict.MenuId);
            if (resolution == MenuSyncConflictResolution.UseCloud)
            {
                // No cloud menu means the server copy was missing or deleted, so taking the cloud
                // side deletes the local menu.
                if (conflict.CloudMenu is null)
                    await _local.DeleteMenuAsync(conflict.MenuId);
                else
                    await _local.SaveMenuAsync(conflict.CloudMenu);
                // The local state is made to match the cloud side; nothing is uploaded.
                state.LocalVersion = Math.Max(state.LocalVersion, conflict.CloudVersion);
                state.IsDeleted = conflict.CloudMenu is null;
                MarkSynchronized(state, conflict.CloudVersion, DateTime.Now);
            }
            else
            {
                // No local snapshot means the local side was a deletion, which is kept as a
                // tombstone for the next sync.
                if (conflict.LocalMenu is not null)
                    await _local.SaveMenuAsync(CloneForSync(conflict.LocalMenu));
                // ServerVersion takes the conflict's cloud version so the next upload passes the
                // version check in SynchronizeAsync. LocalVersion rises: state 3 and conflict 5
                // give max(4, 5) = 5.
                state.ServerVersion = conflict.CloudVersion;
                state.IsDirty = true;
                state.IsDeleted = conflict.LocalMenu is null;
                state.LocalVersion = Math.Max(state.LocalVersion + 1, conflict.LocalVersion);
                state.UpdatedDevice = DeviceId;
            }
            conflict.Resolution = resolution;
            var pendingConflictCount = _syncConflicts.Count(item => item.Resolution == MenuSyncConflictResolution.Pending);
            SyncStatus = pendingConflictCount == 0 ? "已同步" : $"发现 {pendingConflictCount} 条冲突";
            await PersistSyncMetadataAsync();
        }
        finally
        {
            _syncLock.Release();
        }
        // The lock is released first because SynchronizeAsync takes the same non-reentrant lock;
        // choosing the local side pushes it at once, while the cloud side needs no sync.
        return resolution == MenuSyncConflictResolution.UseLocal
            ? await SynchronizeAsync(progress, cancellationToken: cancellationToken)
            : new MenuSyncResult(true, 0, 1, 0, "已采用云端版本。");
    }

    public async Task<MenuSyncResult> ResolveConflictWithMenuAsync(Guid conflictId, MenuRecord mergedMenu, IProgress<MenuSyncProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            var conflict = _syncConflicts.FirstOrDefault(item => item.Id == conflictId && item.Resolution == MenuSyncConflictResolution.Pending)
                ?? throw new MenuCloudException("菜单冲突不存在或已经处理。");
            // The merged menu replaces the local copy and is pushed as a local edit based on the
            // conflict's cloud version.
            await _local.SaveMenuAsync(CloneForSync(mergedMenu));
            var state = GetOrCreateSyncState(conflict.MenuId);
            state.ServerVersion = conflict.CloudVersion;
            // Both versions step past earlier values: state 3 and conflict local version 5 give
            // max(4, 6) = 6.
            state.LocalVersion = Math.Max(state.LocalVersion + 1, conflict.LocalVersion + 1);
            state.IsDirty = true;
            state.IsDeleted = false;
            state.UpdatedDevice = DeviceId;
            conflict.Resolution = MenuSyncConflictResolution.UseLocal;
            await PersistSyncMetadataAsync();
        }
        finally
        {
            _syncLock.Release();
        }
        return await SynchronizeAsync(progress, cancellationToken: cancellationToken);
    }

    public async Task<MenuSyncResult> ResolveAllConflictsWithCloudAsync(IProgress<MenuSyncProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        // Checked before the lock and outside the try, so an invalid address throws to the caller
        // instead of giving a failed result.
        EnsureCloudConfigured();
        await _syncLock.WaitAsync(cancellationToken);
        var cloudChangesApplied = false;
        string? syncBackupPath = null;
        try
        {
            var menuConflicts = _syncConflicts.Where(conflict => conflict.Resolution == MenuSyncConflictResolution.Pending).ToList();
            var businessConflicts = _businessSyncConflicts.Where(conflict => conflict.Resolution == MenuSyncConflictResolution.Pending).ToList();
            // With nothing pending, no backup is made and nothing is fetched.
            if (menuConflicts.Count == 0 && businessConflicts.Count == 0)
                return new MenuSyncResult(true, 0, 0, 0, "没有待处理的同步冲突。");
            syncBackupPath = await _local.CreateSyncBackupAsync();
            // Current server data is used instead of the copies stored in the conflicts, so the
            // newest server version wins.
            var cloudMenus = (await _api.GetMenusForSyncAsync(ApiAddress, cancellationToken)).ToDictionary(menu => menu.ClientId ?? StableGuid(menu.Id, 1));
            var cloudRecords = await GetBusinessSyncRecordsAsync(null, cancellationToken);
            var cloudRecordMap = cloudRecords.ToDictionary(record => CreateBusinessKey(record.Category, record.ClientId));
            var total = menuConflicts.Count + businessConflicts.Count;
            var current = 0;
            var applied = 0;
            foreach (var conflict in menuConflicts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new MenuSyncProgress("正在采用云端菜单版本...", ++current, total));
                cloudMenus.TryGetValue(conflict.MenuId, out var cloudMenu);
                var state = GetOrCreateSyncState(conflict.MenuId);
                // A menu missing from the server or deleted there is deleted locally; the recorded
                // version falls back to the conflict's cloud version when the menu is gone.
                if (cloudMenu is null || cloudMenu.IsDeleted)
                {
                    await _local.DeleteMenuAsync(conflict.MenuId);
                    // MarkSynchronized does not touch IsDeleted, so it is set explicitly after.
                    MarkSynchronized(state, cloudMenu?.MenuVersion ?? conflict.CloudVersion, cloudMenu?.SyncTime?.LocalDateTime);
                    state.IsDeleted = true;
                }
                else
                {
                    await _local.SaveMenuAsync(FromCloudMenu(cloudMenu));
                    MarkSynchronized(state, cloudMenu.MenuVersion, cloudMenu.SyncTime?.LocalDateTime);
                    state.IsDeleted = false;
                }
                conflict.Resolution = MenuSyncConflictResolution.UseCloud;
                cloudChangesApplied = true;
                applied++;
            }
            foreach (var conflict in businessConflicts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new MenuSyncProgress("正在采用云端业务资料版本...", ++current, total));
                var key = CreateBusinessKey(conflict.Category, conflict.ClientId);
                // The conflict is marked resolved even when the cloud record is absent or no
                // contributor claims its category; only applied records add to the count.
                if (cloudRecordMap.TryGetValue(key, out var cloudRecord))
                {
                    var contributor = FindWorkspaceContributor(cloudRecord.Category);
                    if (contributor is not null)
                    {
                        await contributor.ApplyAsync(cloudRecord.Category, cloudRecord.ClientId, cloudRecord.Payload, cloudRecord.IsDeleted);
                        // The stored hash comes from what the contributor reads back after
                        // applying, so later change detection compares against the locally stored
                        // form.
                        MarkBusinessSynchronized(cloudRecord, cloudRecord.IsDeleted ? string.Empty : await contributor.ReadPayloadAsync(cloudRecord.Category, cloudRecord.ClientId) ?? string.Empty);
                        cloudChangesApplied = true;
                        applied++;
                    }
                }
                conflict.Resolution = MenuSyncConflictResolution.UseCloud;
            }
            SyncStatus = "已同步";
            await PersistSyncMetadataAsync();
            _logger.Log(AppLogLevel.Information, "MenuAssistant", "MenuSync", $"已批量采用云端版本：菜单 {menuConflicts.Count} 条，业务资料 {businessConflicts.Count} 条。");
            return new MenuSyncResult(true, 0, applied, 0, $"已采用云端版本：菜单 {menuConflicts.Count} 条，业务资料 {businessConflicts.Count} 条。", AddedCount: applied, UpdatedCount: 0);
        }
        catch (Exception exception)
        {
            // Any failure restores the backup if cloud data was already written, and the method
            // reports failure instead of throwing.
            await RestoreCloudChangesIfNeededAsync(cloudChangesApplied, syncBackupPath);
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "MenuSyncBulkCloud", "批量采用云端版本失败，本地数据已恢复。", exception);
            return new MenuSyncResult(false, 0, 0, 0, "批量处理失败，本地数据已恢复。", "批量处理失败，本地数据已恢复。");
        }
        finally
        {
            _syncLock.Release();
        }
    }

    public async Task<MenuSyncResult> ResolveBusinessConflictAsync(Guid conflictId, MenuSyncConflictResolution resolution, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        // Here Pending throws, unlike the menu version, which returns a failed result.
        if (resolution == MenuSyncConflictResolution.Pending) throw new ArgumentOutOfRangeException(nameof(resolution));
        // SingleOrDefault throws if more than one pending conflict has the id; no match throws
        // InvalidOperationException with a user message.
        var conflict = _businessSyncConflicts.SingleOrDefault(item => item.Id == conflictId && item.Resolution == MenuSyncConflictResolution.Pending)
            ?? throw new InvalidOperationException("业务资料同步冲突不存在或已处理。");
        EnsureCloudConfigured();
        // Fetched without a time filter so the latest cloud copy is found however old it is.
        var cloudRecords = await GetBusinessSyncRecordsAsync(null, cancellationToken);
        var latest = cloudRecords.SingleOrDefault(record => record.ClientId == conflict.ClientId && record.Category == conflict.Category);
        if (resolution == MenuSyncConflictResolution.UseCloud)
        {
            if (latest is not null)
            {
                var contributor = FindWorkspaceContributor(latest.Category);
                if (contributor is not null)
                {
                    await contributor.ApplyAsync(latest.Category, latest.ClientId, latest.Payload, latest.IsDeleted);
                    MarkBusinessSynchronized(latest, latest.IsDeleted ? string.Empty : await contributor.ReadPayloadAsync(latest.Category, latest.ClientId) ?? string.Empty);
                }
            }
        }
        else
        {
            // A blank local payload is sent as a deletion; the expected version is the current
            // cloud record's version, so the write is based on what the server holds now.
            var request = new CloudBusinessSyncWriteModel(conflict.ClientId, conflict.Category, conflict.LocalPayload, 1, string.IsNullOrWhiteSpace(conflict.LocalPayload), latest?.RecordVersion, DeviceId);
            var saved = await _api.UpsertBusinessSyncRecordAsync(ApiAddress, request, cancellationToken);
            // The server's returned record supplies the new version, and the hash is taken from
            // the local payload that was sent.
            MarkBusinessSynchronized(saved, saved.IsDeleted ? string.Empty : conflict.LocalPayload);
        }
        conflict.Resolution = resolution;
        await PersistSyncMetadataAsync();
        // The result counts one upload for UseLocal or one download for UseCloud.
        return new MenuSyncResult(true, resolution == MenuSyncConflictResolution.UseLocal ? 1 : 0, resolution == MenuSyncConflictResolution.UseCloud ? 1 : 0, 0, resolution == MenuSyncConflictResolution.UseLocal ? "已采用本地业务资料版本。" : "已采用云端业务资料版本。");
    }

    public async Task<MenuSyncResult> ResolveBusinessConflictWithPayloadAsync(Guid conflictId, string mergedPayload, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        // The merge must be non-blank, parseable JSON; both checks throw ArgumentException before
        // any network call.
        if (string.IsNullOrWhiteSpace(mergedPayload)) throw new ArgumentException("合并内容不能为空。", nameof(mergedPayload));
        try { using var _ = JsonDocument.Parse(mergedPayload); }
        catch (JsonException exception) { throw new ArgumentException("合并内容不是有效的 JSON 数据。", nameof(mergedPayload), exception); }

        var conflict = _businessSyncConflicts.SingleOrDefault(item => item.Id == conflictId && item.Resolution == MenuSyncConflictResolution.Pending)
            ?? throw new InvalidOperationException("业务资料同步冲突不存在或已处理。");
        EnsureCloudConfigured();
        var records = await GetBusinessSyncRecordsAsync(null, cancellationToken);
        var latest = records.SingleOrDefault(record => record.ClientId == conflict.ClientId && record.Category == conflict.Category);
        // The merge is uploaded first, always as not deleted, then applied locally if a
        // contributor claims the category.
        var saved = await _api.UpsertBusinessSyncRecordAsync(ApiAddress, new CloudBusinessSyncWriteModel(
            conflict.ClientId, conflict.Category, mergedPayload, 1, false, latest?.RecordVersion, DeviceId), cancellationToken);
        var contributor = FindWorkspaceContributor(conflict.Category);
        if (contributor is not null)
            await contributor.ApplyAsync(conflict.Category, conflict.ClientId, mergedPayload, false);
        MarkBusinessSynchronized(saved, mergedPayload);
        conflict.Resolution = MenuSyncConflictResolution.UseLocal;
        await PersistSyncMetadataAsync();
        return new MenuSyncResult(true, 1, 0, 0, "已保存手动合并后的业务资料版本。");
    }

    /// <summary>
    /// Returns true in Local mode without syncing; in Cloud mode runs a full sync and reports only
    /// whether it succeeded.
    /// </summary>
    private async Task<bool> TryAutomaticSyncAsync()
    {
        if (!await UseCloudAsync())
            return true;
        return (await SynchronizeAsync(isAutomatic: true)).IsSuccess;
    }

    public async Task NotifyLocalChangeAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        // Logged on every call, even in Local mode, before the mode check.
        _logger.Log(AppLogLevel.Information, "MenuAssistant", "OperationTriggeredSync", $"正式业务操作触发同步：{entityType}/{entityId}。");
        if (!await UseCloudAsync()) return;
        await SynchronizeAsync(isAutomatic: true, cancellationToken: cancellationToken);
    }

    public async Task RefreshFromCloudAsync(CancellationToken cancellationToken = default)
    {
        if (!await UseCloudAsync()) return;
        await SynchronizeAsync(isAutomatic: true, cancellationToken: cancellationToken);
    }

    public async Task<bool> HasPendingConflictAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            return string.Equals(entityType, "menus", StringComparison.Ordinal)
                ? HasPendingConflict(entityId)
                : HasPendingBusinessConflict(CreateBusinessKey(entityType, entityId));
        }
        finally { _syncLock.Release(); }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Only the first call proceeds, even if it finds Local mode, so switching to Cloud later
        // does not rerun the startup sync.
        if (Interlocked.Exchange(ref _startupSyncStarted, 1) != 0) return;
        await InitializeAsync();
        if (Mode != MenuDataSourceMode.Cloud)
            return;
        _logger.Log(AppLogLevel.Information, "MenuAssistant", "StartupSync", "软件启动，开始增量同步。");
        var result = await SynchronizeAsync(isAutomatic: true, cancellationToken: cancellationToken);
        // Logs the success message, or the error message at warning level on failure.
        _logger.Log(result.IsSuccess ? AppLogLevel.Information : AppLogLevel.Warning, "MenuAssistant", "StartupSync", result.IsSuccess ? result.Message : result.ErrorMessage);
    }

    public async Task<AppShutdownResult> PrepareShutdownAsync(CancellationToken cancellationToken = default)
    {
        await InitializeAsync();
        if (Mode != MenuDataSourceMode.Cloud)
            return AppShutdownResult.Success("当前为本地模式，无需云端同步。");
        _logger.Log(AppLogLevel.Information, "MenuAssistant", "ShutdownSync", "软件退出前开始增量同步。");
        // Unlike the other triggers this run is not marked automatic; the shutdown result carries
        // the counts or the error message.
        var result = await SynchronizeAsync(cancellationToken: cancellationToken);
        return result.IsSuccess
            ? AppShutdownResult.Success($"数据已同步：上传 {result.UploadedCount} 条，下载 {result.DownloadedCount} 条。")
            : AppShutdownResult.Failure("部分数据尚未同步。", result.ErrorMessage);
    }

    /// <summary>
    /// Reconciles business records in two passes. The first walks every key known from local
    /// records or saved states: unchanged keys are skipped, local-only changes are uploaded,
    /// cloud-only changes are applied through the owning contributor, and changes on both sides
    /// become conflicts. The second applies cloud records with no local record and no state.
    /// Returns the counts and a per-category summary.
    /// </summary>
    private async Task<(int Uploaded, int Downloaded, int Added, int Updated, string CategorySummary)> SynchronizeBusinessDataAsync(IProgress<MenuSyncProgress>? progress, Action cloudChangesApplied, CancellationToken cancellationToken)
    {
        int uploaded = 0, downloaded = 0, added = 0, updated = 0;
        var localRecords = new Dictionary<BusinessRecordKey, WorkspaceSyncRecord>();
        foreach (var contributor in _workspaceSyncContributors)
            foreach (var record in await contributor.ReadAllAsync())
                localRecords[CreateBusinessKey(record.Category, record.ClientId)] = record;

        // Only cloud records updated since five seconds before the last sync start are fetched, so
        // records updated right before that moment are fetched again rather than missed; a null
        // LastSyncAt fetches everything.
        var cloudRecords = (await GetBusinessSyncRecordsAsync(LastSyncAt?.AddSeconds(-5), cancellationToken))
            .ToDictionary(record => CreateBusinessKey(record.Category, record.ClientId));
        // Keys from saved states are included so records that contributors no longer return, such
        // as local deletions, are still visited and their deletion uploaded.
        var candidates = localRecords.Keys.Union(_businessSyncStates.Select(state => CreateBusinessKey(state.Category, state.ClientId))).ToArray();
        var current = 0;
        foreach (var key in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new MenuSyncProgress("正在同步业务资料...", ++current, candidates.Length));
            localRecords.TryGetValue(key, out var localRecord);
            cloudRecords.TryGetValue(key, out var cloudRecord);
            var state = FindBusinessState(key);
            if (HasPendingBusinessConflict(key))
                continue;
            // A missing local record counts as deleted, with an empty payload and hash.
            var isDeleted = localRecord is null || localRecord.IsDeleted;
            var localPayload = isDeleted ? string.Empty : localRecord!.Payload;
            var hash = isDeleted ? string.Empty : HashPayload(localPayload);
            // Local change: no state yet, deletion flag differs, or the payload hash differs from
            // the last synchronized one.
            var localChanged = state is null || state.IsDeleted != isDeleted || (!isDeleted && state.PayloadHash != hash);
            // Cloud change: the filtered cloud set holds the record and it is untracked or has a
            // higher version than recorded.
            var changedOnCloud = cloudRecord is not null && (state is null || cloudRecord.RecordVersion > state.ServerVersion);
            // Changes on both sides are a conflict, except a record new on both sides with
            // identical payloads, which falls through to an upload. A record created on two
            // devices with the same JSON and no state is uploaded rather than flagged.
            if (localChanged && changedOnCloud && (state is not null || isDeleted || cloudRecord is null || hash != HashPayload(cloudRecord.Payload)))
            {
                AddBusinessConflict(key, localPayload, cloudRecord?.Payload ?? string.Empty, state?.ServerVersion ?? 0, cloudRecord?.RecordVersion ?? 0);
                continue;
            }
            if (localChanged)
            {
                try
                {
                    // A deletion is sent with payload "{}" and the deleted flag; the expected
                    // version is the recorded server version, or null for a new record.
                    var saved = await _api.UpsertBusinessSyncRecordAsync(ApiAddress, new CloudBusinessSyncWriteModel(key.ClientId, key.Category, isDeleted ? "{}" : localPayload, 1, isDeleted, state?.ServerVersion, DeviceId), cancellationToken);
                    // The hash is taken from the local payload as read, matching what the next run
                    // compares against.
                    MarkBusinessSynchronized(saved, localPayload);
                    uploaded++;
                    if (state is null) added++; else updated++;
                }
                catch (MenuCloudVersionConflictException)
                {
                    // On a version conflict the unfiltered record set is fetched so the conflict
                    // holds the latest cloud payload.
                    var latest = (await GetBusinessSyncRecordsAsync(null, cancellationToken))
                        .FirstOrDefault(record => record.ClientId == key.ClientId && record.Category == key.Category);
                    AddBusinessConflict(key, localPayload, latest?.Payload ?? string.Empty, state?.ServerVersion ?? 0, latest?.RecordVersion ?? 0);
                }
                continue;
            }
            // Reached only when nothing changed locally; records unchanged on cloud, or whose
            // category no contributor claims, are skipped and left for a later run.
            if (!changedOnCloud || cloudRecord is null)
                continue;
            var contributor = FindWorkspaceContributor(cloudRecord.Category);
            if (contributor is null)
                continue;
            // Raised before the contributor writes, so a failure during apply still triggers the
            // backup restore.
            cloudChangesApplied();
            await contributor.ApplyAsync(cloudRecord.Category, cloudRecord.ClientId, cloudRecord.Payload, cloudRecord.IsDeleted);
            MarkBusinessSynchronized(cloudRecord, cloudRecord.IsDeleted ? string.Empty : await contributor.ReadPayloadAsync(cloudRecord.Category, cloudRecord.ClientId) ?? string.Empty);
            downloaded++;
            if (state is null) added++; else updated++;
        }
        // Of the cloud records with no local record, only untracked ones without a pending
        // conflict are applied; tracked ones were handled in the first pass.
        foreach (var cloudRecord in cloudRecords.Values.Where(record => !localRecords.ContainsKey(CreateBusinessKey(record.Category, record.ClientId))))
        {
            var key = CreateBusinessKey(cloudRecord.Category, cloudRecord.ClientId);
            if (FindBusinessState(key) is not null || HasPendingBusinessConflict(key))
                continue;
            var contributor = FindWorkspaceContributor(cloudRecord.Category);
            if (contributor is null)
                continue;
            cloudChangesApplied();
            await contributor.ApplyAsync(cloudRecord.Category, cloudRecord.ClientId, cloudRecord.Payload, cloudRecord.IsDeleted);
            MarkBusinessSynchronized(cloudRecord, cloudRecord.IsDeleted ? string.Empty : await contributor.ReadPayloadAsync(cloudRecord.Category, cloudRecord.ClientId) ?? string.Empty);
            downloaded++;
            added++;
        }
        // Counts local records per category, sorted by category key and shown with display names.
        var summaryText = string.Join("，", localRecords.Values.GroupBy(record => record.Category).OrderBy(group => group.Key).Select(group => $"{CategoryDisplay(group.Key)} {group.Count()}条"));
        return (uploaded, downloaded, added, updated, summaryText);
    }

    /// <summary>
    /// Linear scan; a state matches when both category text and client id are equal.
    /// </summary>
    private BusinessSyncState? FindBusinessState(BusinessRecordKey key)
    {
        return _businessSyncStates.FirstOrDefault(state => state.ClientId == key.ClientId && state.Category == key.Category);
    }

    private IWorkspaceSyncContributor? FindWorkspaceContributor(string category)
    {
        return _workspaceSyncContributors.FirstOrDefault(contributor => contributor.CanHandle(category));
    }

    private bool HasPendingBusinessConflict(BusinessRecordKey key)
    {
        return _businessSyncConflicts.Any(conflict => conflict.ClientId == key.ClientId && conflict.Category == key.Category && conflict.Resolution == MenuSyncConflictResolution.Pending);
    }

    /// <summary>
    /// Keeps one pending conflict per key, inserting new ones at the front so the newest comes
    /// first.
    /// </summary>
    private void AddBusinessConflict(BusinessRecordKey key, string localPayload, string cloudPayload, long localVersion, long cloudVersion)
    {
        if (HasPendingBusinessConflict(key))
            return;
        _businessSyncConflicts.Insert(0, new BusinessSyncConflict
        {
            ClientId = key.ClientId,
            Category = key.Category,
            LocalPayload = localPayload,
            CloudPayload = cloudPayload,
            LocalVersion = localVersion,
            CloudVersion = cloudVersion
        });
    }

    /// <summary>
    /// Creates the state if needed, then records server version, deletion flag, update time and the
    /// hash of the given payload that later change detection compares with.
    /// </summary>
    private void MarkBusinessSynchronized(CloudBusinessSyncRecord record, string payload)
    {
        var key = CreateBusinessKey(record.Category, record.ClientId);
        var state = FindBusinessState(key);
        if (state is null)
        {
            state = new BusinessSyncState { ClientId = key.ClientId, Category = key.Category };
            _businessSyncStates.Add(state);
        }
        state.ServerVersion = record.RecordVersion;
        state.PayloadHash = HashPayload(payload);
        state.IsDeleted = record.IsDeleted;
        state.SyncTime = record.UpdatedAt.LocalDateTime;
    }

    private static BusinessRecordKey CreateBusinessKey(string category, Guid clientId)
    {
        return new BusinessRecordKey(category, clientId);
    }

    /// <summary>
    /// Reads pages of 250 until a short page arrives: 600 records come as 250, 250 and 100, while
    /// exactly 500 needs a third request that returns an empty page.
    /// </summary>
    private async Task<IReadOnlyList<CloudBusinessSyncRecord>> GetBusinessSyncRecordsAsync(DateTime? updatedAfter, CancellationToken cancellationToken)
    {
        var records = new List<CloudBusinessSyncRecord>();
        var skip = 0;
        while (true)
        {
            var page = await _api.GetBusinessSyncRecordsAsync(ApiAddress, updatedAfter, skip, 250, cancellationToken);
            records.AddRange(page);
            if (page.Count < 250)
                return records;
            skip += 250;
        }
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes as uppercase hex; used only for equality, so any whitespace or
    /// key-order difference in the JSON counts as a change.
    /// </summary>
    private static string HashPayload(string payload)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Maps category keys to display labels for the sync summary; unknown keys are shown unchanged.
    /// </summary>
    private static string CategoryDisplay(string category)
    {
        return category switch
        {
            "customers" => "客户",
            "dishes" => "菜品",
            "templates" => "模板",
            "drafts" => "草稿",
            "common-notes" => "常用备注",
            "menu-type-rules" => "菜单类型规则",
            "favorites" => "收藏",
            "recent-actions" => "最近操作",
            "low-cost-teams" => "低餐标团队",
            "low-cost-templates" => "低餐标模板",
            "reminders" => "提醒",
            "print-history" => "打印记录",
            "export-history" => "导出记录",
            "template-favorites" => "模板收藏",
            "dish-favorites" => "菜品收藏",
            "workspace-preferences" => "工作区偏好",
            "recycle-bin" => "回收站",
            _ => category
        };
    }

    /// <summary>
    /// Value-equality key for dictionaries and unions; two keys match only when category text and
    /// client id both match.
    /// </summary>
    private readonly record struct BusinessRecordKey(string Category, Guid ClientId);

    /// <summary>
    /// Pushes catalog dishes whose business state already records the current payload (same hash,
    /// not deleted, no pending conflict) but whose cloud dish payload differs; untracked dishes are
    /// skipped. Returns the cloud dish list for menu uploads.
    /// </summary>
    private async Task<List<CloudDishModel>> SynchronizeDishesAsync(CancellationToken cancellationToken)
    {
        var cloudDishes = (await _api.GetDishesAsync(ApiAddress, cancellationToken)).ToList();
        foreach (var dish in await _local.GetDishCatalogAsync())
        {
            var key = CreateBusinessKey("dishes", dish.Id);
            var state = FindBusinessState(key);
            var json = JsonSerializer.Serialize(dish, JsonOptions);
            if (state is null || state.IsDeleted || state.PayloadHash != HashPayload(json) || HasPendingBusinessConflict(key))
                continue;
            var cloud = cloudDishes.FirstOrDefault(item => item.ClientId == dish.Id);
            if (cloud is not null && string.Equals(cloud.ClientPayload, json, StringComparison.Ordinal))
                continue;
            // CreateDishAsync serves both new and existing dishes; the result replaces the list
            // entry with the same server id or is appended.
            var saved = await _api.CreateDishAsync(ApiAddress, new CloudDishWriteModel(dish.Name, dish.Category, dish.Notes, dish.Id, dish.MainIngredients, dish.Unit, dish.IsEnabled, JsonSerializer.Serialize(dish, JsonOptions)), cancellationToken);
            var index = cloudDishes.FindIndex(item => item.Id == saved.Id);
            if (index >= 0)
                cloudDishes[index] = saved;
            else
                cloudDishes.Add(saved);
        }
        return cloudDishes;
    }

    /// <summary>
    /// Builds the write model for one menu, resolving each named dish to a server dish and creating
    /// the ones the server lacks.
    /// </summary>
    private async Task<CloudMenuWriteModel> ToCloudWriteModelAsync(MenuRecord menu, List<CloudDishModel> cloudDishes, long? expectedVersion, CancellationToken cancellationToken)
    {
        var itemRequests = new List<CloudMenuItemWriteModel>();
        var mealType = MenuMealPeriod.Normalize(menu.MealPeriod);
        // A blank meal period becomes a fixed label, so every item carries a meal type.
        if (string.IsNullOrWhiteSpace(mealType)) mealType = "无";
        // Dishes with blank names are left out, and items go in SortOrder.
        foreach (var dish in menu.Dishes.Where(item => !string.IsNullOrWhiteSpace(item.DishName)).OrderBy(item => item.SortOrder))
        {
            // Matches first by client id, then by trimmed name ignoring case; a created dish joins
            // the shared list, so later menus in the same run reuse it.
            var cloudDish = cloudDishes.FirstOrDefault(item => item.ClientId == dish.Id)
                ?? cloudDishes.FirstOrDefault(item => item.Name.Equals(dish.DishName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (cloudDish is null)
            {
                cloudDish = await _api.CreateDishAsync(ApiAddress, new CloudDishWriteModel(dish.DishName.Trim(), dish.Category, dish.Notes, dish.Id, null, dish.Unit, true, null), cancellationToken);
                cloudDishes.Add(cloudDish);
            }
            // A quantity of zero or less is sent as 1.
            itemRequests.Add(new CloudMenuItemWriteModel(cloudDish.Id, mealType, dish.Quantity <= 0 ? 1 : dish.Quantity, dish.SortOrder, dish.Id, dish.Category, dish.Unit, dish.Notes, dish.Annotation));
        }
        return ToCloudWriteModel(menu, itemRequests, expectedVersion, DeviceId);
    }

    /// <summary>
    /// New states start at version 0, not dirty, stamped with the current device.
    /// </summary>
    private MenuSyncState GetOrCreateSyncState(Guid menuId)
    {
        var existing = FindSyncState(menuId);
        if (existing is not null)
            return existing;
        existing = new MenuSyncState { MenuId = menuId, UpdatedDevice = DeviceId };
        _syncStates.Add(existing);
        return existing;
    }

    private MenuSyncState? FindSyncState(Guid menuId)
    {
        return _syncStates.FirstOrDefault(state => state.MenuId == menuId);
    }

    private bool HasPendingConflict(Guid menuId)
    {
        return _syncConflicts.Any(conflict => conflict.MenuId == menuId && conflict.Resolution == MenuSyncConflictResolution.Pending);
    }

    /// <summary>
    /// The cloud version falls back to the recorded server version when the cloud copy is gone, and
    /// one pending conflict is kept per menu and cloud version. A deleted or missing cloud menu is
    /// stored as no cloud menu, which ResolveConflictAsync treats as a deletion.
    /// </summary>
    private void AddConflict(MenuSyncState state, MenuRecord? localMenu, CloudMenuModel? cloudMenu)
    {
        var cloudVersion = cloudMenu?.MenuVersion ?? state.ServerVersion;
        if (_syncConflicts.Any(conflict => conflict.MenuId == state.MenuId && conflict.CloudVersion == cloudVersion && conflict.Resolution == MenuSyncConflictResolution.Pending))
            return;
        _syncConflicts.Add(new MenuSyncConflict
        {
            MenuId = state.MenuId,
            MenuName = localMenu?.Name ?? cloudMenu?.Name ?? "已删除菜单",
            LocalMenu = localMenu is null ? null : CloneForSync(localMenu),
            CloudMenu = cloudMenu is null || cloudMenu.IsDeleted ? null : FromCloudMenu(cloudMenu),
            LocalVersion = state.LocalVersion,
            CloudVersion = cloudVersion
        });
    }

    /// <summary>
    /// Clears the dirty flag and never lowers LocalVersion: local 5 and server 3 keep 5, local 2
    /// and server 4 give 4. SyncTime defaults to now.
    /// </summary>
    private static void MarkSynchronized(MenuSyncState state, long serverVersion, DateTime? syncTime)
    {
        state.ServerVersion = serverVersion;
        state.LocalVersion = Math.Max(state.LocalVersion, serverVersion);
        state.IsDirty = false;
        state.SyncTime = null == syncTime ? DateTime.Now : syncTime.Value;
    }

    /// <summary>
    /// Compares content only: both menus are round-tripped with the same JSON options and the local
    /// copy takes the cloud timestamps before the serialized texts are compared. A blank or
    /// unreadable cloud payload counts as different.
    /// </summary>
    private static bool MenusHaveSamePayload(MenuRecord localMenu, CloudMenuModel cloudMenu)
    {
        if (string.IsNullOrWhiteSpace(cloudMenu.ClientPayload)) return false;
        try
        {
            var cloudMenuRecord = JsonSerializer.Deserialize<MenuRecord>(cloudMenu.ClientPayload, JsonOptions);
            if (cloudMenuRecord is null) return false;
            localMenu = CloneForSync(localMenu); cloudMenuRecord = CloneForSync(cloudMenuRecord);
            localMenu.CreatedAt = cloudMenuRecord.CreatedAt;
            localMenu.UpdatedAt = cloudMenuRecord.UpdatedAt;
            return JsonSerializer.Serialize(localMenu, JsonOptions) == JsonSerializer.Serialize(cloudMenuRecord, JsonOptions);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Deep copy through JSON, so the result shares no objects with the input; a null result
    /// throws.
    /// </summary>
    private static MenuRecord CloneForSync(MenuRecord menu)
    {
        var json = JsonSerializer.Serialize(menu, JsonOptions);
        return JsonSerializer.Deserialize<MenuRecord>(json, JsonOptions) ?? throw new InvalidOperationException("菜单同步快照创建失败。");
    }

    /// <summary>
    /// Blank settings and unreadable JSON both return default; the latter is also logged as a
    /// warning.
    /// </summary>
    private async Task<T?> ReadSettingAsync<T>(string key)
    {
        var value = await _local.GetModuleSettingAsync(key);
        if (string.IsNullOrWhiteSpace(value))
            return default;
        try
        {
            return JsonSerializer.Deserialize<T>(value, JsonOptions);
        }
        catch (JsonException exception)
        {
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "MenuSync", "同步设置 " + key + " 无法读取，已使用空状态。", exception);
            return default;
        }
    }

    /// <summary>
    /// Rewrites all five lists on every call, whatever changed.
    /// </summary>
    private async Task PersistSyncMetadataAsync()
    {
        await _local.SetModuleSettingAsync(SyncStatesSettingKey, JsonSerializer.Serialize(_syncStates, JsonOptions));
        await _local.SetModuleSettingAsync(SyncLogsSettingKey, JsonSerializer.Serialize(_syncLogs, JsonOptions));
        await _local.SetModuleSettingAsync(SyncConflictsSettingKey, JsonSerializer.Serialize(_syncConflicts, JsonOptions));
        await _local.SetModuleSettingAsync(BusinessSyncStatesSettingKey, JsonSerializer.Serialize(_businessSyncStates, JsonOptions));
        await _local.SetModuleSettingAsync(BusinessSyncConflictsSettingKey, JsonSerializer.Serialize(_businessSyncConflicts, JsonOptions));
    }

    private async Task RestoreCloudChangesIfNeededAsync(bool cloudChangesApplied, string? syncBackupPath)
    {
        // Does nothing unless cloud data was written locally and a backup path exists.
        if (!cloudChangesApplied || string.IsNullOrWhiteSpace(syncBackupPath))
            return;
        try
        {
            // After the restore, in-memory lists are dropped and the loaded flag cleared so
            // InitializeAsync reloads the metadata now stored. When called during a sync _syncLock
            // is held, but InitializeAsync waits only on _initializeLock, so it does not wait on
            // itself.
            await _local.RestoreSyncBackupAsync(syncBackupPath);
            _syncStates = new List<MenuSyncState>();
            _syncLogs = new List<MenuSyncLogEntry>();
            _syncConflicts = new List<MenuSyncConflict>();
            _businessSyncStates = new();
            _businessSyncConflicts = new();
            _settingsLoaded = false;
            await InitializeAsync();
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "MenuSync", "Cloud changes were reverted from the sync backup.");
        }
        catch (Exception restoreException)
        {
            // A restore failure is logged and swallowed, so the caller still returns its own
            // failure result.
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "MenuSyncRestore", "Unable to restore the sync backup.", restoreException);
        }
    }

    /// <summary>
    /// Validates only in Cloud mode; in Local mode any stored address passes.
    /// </summary>
    private void EnsureCloudConfigured()
    {
        if (Mode != MenuDataSourceMode.Cloud)
            return;
        ValidateApiAddress(ApiAddress);
    }

    /// <summary>
    /// Requires an absolute URI with scheme http or https; anything else throws MenuCloudException
    /// with a user message.
    /// </summary>
    private static void ValidateApiAddress(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new MenuCloudException("服务器地址无效，请填写完整的 HTTP 或 HTTPS 地址。");
    }

    /// <summary>
    /// Prefers the client payload snapshot and overrides its id, timestamps and device from server
    /// fields; a missing or unreadable payload falls back to mapping server fields.
    /// </summary>
    private static MenuRecord FromCloudMenu(CloudMenuModel cloud)
    {
        if (!string.IsNullOrWhiteSpace(cloud.ClientPayload))
        {
            try
            {
                if (JsonSerializer.Deserialize<MenuRecord>(cloud.ClientPayload, JsonOptions) is { } payload)
                {
                    // The server's client id, when present, wins over the id inside the snapshot.
                    payload.Id = cloud.ClientId ?? payload.Id;
                    payload.CreatedAt = cloud.CreatedAt.LocalDateTime;
                    payload.UpdatedAt = cloud.UpdatedAt.LocalDateTime;
                    payload.LastModifiedDeviceId = cloud.UpdatedDevice ?? string.Empty;
                    return payload;
                }
            }
            catch (JsonException)
            {
                // 旧版本或非本客户端创建的菜单可能没有快照；退回到已下载字段。
            }
        }
        // Fallback mapping: blank names get a generated name with the server id, PricePerPerson
        // falls back to MealStandard, meal and table counts are at least 1, and items without a
        // client id get StableGuid kind 2 so they cannot collide with menu ids.
        var menuType = ParseMenuType(cloud.MenuType);
        return new MenuRecord
        {
            Id = cloud.ClientId ?? StableGuid(cloud.Id, 1),
            Name = String.IsNullOrWhiteSpace(cloud.Name) ? $"云端菜单-{cloud.Id}" : cloud.Name,
            MenuType = menuType,
            CustomerName = cloud.CustomerName ?? string.Empty,
            CustomerId = cloud.CustomerId,
            Location = cloud.Location ?? string.Empty,
            GuestCount = cloud.PeopleCount,
            PriceMode = Enum.TryParse<PriceMode>(cloud.PriceMode, true, out var priceMode) ? priceMode : PriceMode.Total,
            TotalPrice = cloud.TotalPrice,
            PricePerPerson = cloud.PricePerPerson ?? cloud.MealStandard,
            MealCount = Math.Max(1, cloud.MealCount),
            UseDate = cloud.Date.ToDateTime(TimeOnly.MinValue),
            UseTime = cloud.UseTime ?? string.Empty,
            Notes = cloud.Notes ?? string.Empty,
            MenuNumber = cloud.MenuNumber ?? string.Empty,
            TableCount = Math.Max(1, cloud.TableCount),
            MealPeriod = MenuMealPeriod.Normalize(cloud.MealPeriod),
            RawHeader = cloud.RawHeader ?? string.Empty,
            RawMenuText = cloud.RawMenuText ?? string.Empty,
            InternalNotes = cloud.InternalNotes ?? cloud.Remark ?? string.Empty,
            TeamName = cloud.TeamName ?? string.Empty,
            BookingPerson = cloud.BookingPerson ?? string.Empty,
            UnifiedNotes = cloud.UnifiedNotes ?? string.Empty,
            HasEscortMeal = cloud.HasEscortMeal,
            EscortLocation = cloud.EscortLocation ?? string.Empty,
            EscortGuestCount = cloud.EscortGuestCount,
            ShowMealStandardOnOutput = cloud.ShowMealStandardOnOutput,
            ContinuityId = cloud.ContinuityId,
            ContinuityName = cloud.ContinuityName ?? string.Empty,
            CreatedAt = cloud.CreatedAt.LocalDateTime,
            UpdatedAt = cloud.UpdatedAt.LocalDateTime,
            LastModifiedDeviceId = cloud.UpdatedDevice ?? string.Empty,
            Dishes = cloud.Items.OrderBy(x => x.SortOrder).Select(item => new MenuDish
            {
                Id = item.ClientId ?? StableGuid(item.Id, 2),
                DishName = item.DishName,
                Category = item.Category ?? item.DishCategory ?? "热菜",
                SortOrder = item.SortOrder,
                Quantity = item.Quantity,
                Unit = item.Unit ?? "份",
                Notes = item.Notes ?? string.Empty,
                Annotation = item.Annotation ?? string.Empty
            }).ToList()
        };
    }

    private static DishCatalogItem FromCloudDish(CloudDishModel cloud)
    {
        if (!string.IsNullOrWhiteSpace(cloud.ClientPayload))
        {
            try
            {
                if (JsonSerializer.Deserialize<DishCatalogItem>(cloud.ClientPayload, JsonOptions) is { } payload)
                {
                    payload.Id = cloud.ClientId ?? payload.Id;
                    return payload;
                }
            }
            catch (JsonException)
            {
                // 旧云端数据仍使用字段映射；完整快照只是精确恢复本客户端的扩展资料。
            }
        }

        return new DishCatalogItem
        {
            Id = cloud.ClientId ?? StableGuid(cloud.Id, 3),
            Name = cloud.Name,
            Category = cloud.Category ?? "热菜",
            MainIngredients = cloud.MainIngredients ?? string.Empty,
            Unit = cloud.Unit ?? "份",
            Notes = cloud.Remark ?? string.Empty,
            IsEnabled = cloud.IsEnabled
        };
    }

    private static CloudMenuWriteModel ToCloudWriteModel(MenuRecord menu, IReadOnlyCollection<CloudMenuItemWriteModel> items, long? expectedVersion = null, string? updatedDevice = null)
    {
        // Unit price is PricePerPerson if set, else TotalPrice divided by guests, else TotalPrice
        // or 0. A total of 500 with 10 guests gives 50; 500 with 0 guests gives 500; no prices
        // gives 0.
        var unitPrice = menu.PricePerPerson
            ?? (menu.GuestCount > 0 && menu.TotalPrice.HasValue
                ? menu.TotalPrice.Value / menu.GuestCount
                : menu.TotalPrice ?? 0);
        // The whole menu also goes as ClientPayload, which FromCloudMenu and MenusHaveSamePayload
        // read back.
        return new CloudMenuWriteModel
        {
            Date = DateOnly.FromDateTime(menu.UseDate ?? DateTime.Today),
            MenuType = menu.MenuType.ToString(),
            PeopleCount = menu.GuestCount,
            MealStandard = unitPrice,
            Remark = menu.InternalNotes,
            Items = items,
            ClientId = menu.Id,
            Name = menu.Name,
            CustomerName = menu.CustomerName,
            CustomerId = menu.CustomerId,
            Location = menu.Location,
            PriceMode = menu.PriceMode.ToString(),
            TotalPrice = menu.TotalPrice,
            PricePerPerson = menu.PricePerPerson,
            MealCount = Math.Max(1, menu.MealCount),
            UseTime = menu.UseTime,
            Notes = menu.Notes,
            MenuNumber = menu.MenuNumber,
            TableCount = Math.Max(1, menu.TableCount),
            MealPeriod = MenuMealPeriod.Normalize(menu.MealPeriod),
            RawHeader = menu.RawHeader,
            RawMenuText = menu.RawMenuText,
            InternalNotes = menu.InternalNotes,
            TeamName = menu.TeamName,
            BookingPerson = menu.BookingPerson,
            UnifiedNotes = menu.UnifiedNotes,
            HasEscortMeal = menu.HasEscortMeal,
            EscortLocation = menu.EscortLocation,
            EscortGuestCount = menu.EscortGuestCount,
                ShowMealStandardOnOutput = menu.ShowMealStandardOnOutput,
            ContinuityId = menu.ContinuityId,
            ContinuityName = menu.ContinuityName,
            ClientPayload = JsonSerializer.Serialize(menu, JsonOptions),
            ExpectedVersion = expectedVersion,
            UpdatedDevice = updatedDevice
        };
    }

    /// <summary>
    /// A server menu matches by its client id or by the stable id derived from its server id, the
    /// id given to menus that had no client id.
    /// </summary>
    private static bool MatchesClientId(CloudMenuModel menu, Guid clientId)
    {
        return menu.ClientId == clientId || StableGuid(menu.Id, 1) == clientId;
    }

    /// <summary>
    /// Deterministic id: the 64-bit id's bytes, in machine byte order, fill the first eight bytes
    /// and kind fills the last, so the same id and kind always give the same Guid. Id 42 with kind
    /// 1 on a little-endian machine gives 42, fourteen zeros, then 1. Kind 1 is used for menus and
    /// kind 2 for menu items.
    /// </summary>
    private static Guid StableGuid(long id, byte kind)
    {
        var bytes = new byte[16];
        BitConverter.GetBytes(id).CopyTo(bytes, 0);
        bytes[15] = kind;
        return new Guid(bytes);
    }

    /// <summary>
    /// Tries enum names ignoring case, then a fixed set of display labels; anything else becomes
    /// Individual.
    /// </summary>
    private static MenuType ParseMenuType(string value)
    {
        return Enum.TryParse<MenuType>(value, true, out var type)
            ? type
            : value switch
            {
                "团队菜单" => MenuType.Team,
                "快餐菜单" => MenuType.FastFood,
                "低餐标菜单" => MenuType.Budget,
                "自助餐菜单" => MenuType.Buffet,
                "早餐菜单" => MenuType.Breakfast,
                _ => MenuType.Individual
            };
    }

    private static decimal CalculateServings(MenuRecord menu, MenuDish dish)
    {
        var quantity = dish.Quantity <= 0 ? 1 : dish.Quantity;
        var tables = Math.Max(1, menu.TableCount);

        return dish.DishName.Contains("位上", StringComparison.Ordinal)
            || dish.DishName.Contains("各客", StringComparison.Ordinal)
            || dish.DishName.Contains("分餐", StringComparison.Ordinal)
            ? quantity * Math.Max(0, menu.GuestCount) * tables
            : quantity * tables;
    }
}

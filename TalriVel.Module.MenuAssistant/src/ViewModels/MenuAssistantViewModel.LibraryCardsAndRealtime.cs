/*
 * Builds the menu-library cards and handles realtime collaboration for the editor. The library
 * part splits a multi-meal menu into one card per meal, matches search keywords, sizes the cards
 * and parses numeric range filters. The realtime part records which entity is being edited
 * (`_activeEditEntityType`, `_activeEditEntityId`, display name and a JSON fingerprint baseline),
 * reports enter and leave to `_realtime`, and reacts to presence, version and connection events.
 * Presence and version events set two notices, and `UpdateEditorCollaborationNotice` merges them
 * into the banner. `BeginFormalEntityEditAsync` must run first: it syncs and sets
 * `_editorServerVersion`, which the presence call and the later version checks rely on.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;
using TalriVel.Module.MenuAssistant.Views;
using MenuTextPresentation = TalriVel.Module.MenuAssistant.Services.MenuTextPresentation;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Returns the UseDate of the menu with the lowest LibraryMealIndex. Menus without an index
    /// sort last as int.MaxValue, and an empty sequence gives null.
    /// </summary>
    private static DateTime? GetLibraryGroupFirstDate(IEnumerable<MenuRecord> menus) =>
        menus.OrderBy(menu => menu.LibraryMealIndex ?? int.MaxValue).FirstOrDefault()?.UseDate;

    private static bool MatchesLibrarySearch(MenuRecord menu, string keyword)
    {
        // A null, empty or whitespace keyword matches every menu, so an empty search box shows the
        // whole library.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return true;
        }

        // The keyword is trimmed before matching, so " abc " matches "abc". It is compared
        // case-insensitively against the text fields, the effective menu text and each meal plan's
        // raw text.
        var term = keyword.Trim();
        return menu.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
            || menu.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase)
            || menu.TeamName.Contains(term, StringComparison.OrdinalIgnoreCase)
            || menu.BookingPerson.Contains(term, StringComparison.OrdinalIgnoreCase)
            || menu.Location.Contains(term, StringComparison.OrdinalIgnoreCase)
            || menu.MenuNumber.Contains(term, StringComparison.OrdinalIgnoreCase)
            || EffectiveMenuText(menu).Contains(term, StringComparison.OrdinalIgnoreCase)
            || menu.MealPlans.Any(plan => plan.RawMenuText.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns one meal of a multi-meal menu into a standalone card. The card takes the meal's Id and
    /// keeps the parent's Id in LibrarySourceMenuId, so ResolveLibrarySourceMenu can find the
    /// parent again.
    /// </summary>
    private static MenuRecord CreateMultiMealLibraryCard(MenuRecord menu, MenuMealPlan meal)
    {
        // The set name falls back from TeamName to CustomerName to Name. The first one that is not
        // blank wins.
        var setName = !string.IsNullOrWhiteSpace(menu.TeamName)
            ? menu.TeamName
            : !string.IsNullOrWhiteSpace(menu.CustomerName) ? menu.CustomerName : menu.Name;
        // The meal's own guest count is used only when it is positive. For example, a meal with 0
        // guests under a menu of 30 gives 30, and that count also drives the price resolution
        // below.
        var guestCount = meal.GuestCount > 0 ? meal.GuestCount : menu.GuestCount;
        var (totalPrice, pricePerPerson) = MultiMealSchedulingRules.ResolveLibraryPrices(menu, meal, guestCount);
        // Only the menu text extracted from the meal's raw text is kept, trimmed, as the card's
        // RawMenuText.
        var mealText = MenuTextPresentation.GetMenuText(meal.RawMenuText).Trim();
        // When the meal has its own escort meal, the escort location and count come from the meal;
        // otherwise they come from the parent. The flag is set if either the meal or the parent
        // has one.
        var hasEscortMeal = meal.HasEscortMeal;
        return new MenuRecord
        {
            Id = meal.Id,
            LibrarySourceMenuId = menu.Id,
            LibraryMealIndex = meal.MealIndex,
            LibrarySetName = setName,
            Name = $"{setName} · 第{meal.MealIndex}/{menu.MealCount}餐",
            MenuType = menu.MenuType,
            CustomerName = !string.IsNullOrWhiteSpace(menu.TeamName) ? menu.TeamName : menu.CustomerName,
            CustomerId = menu.CustomerId,
            Location = menu.Location,
            GuestCount = guestCount,
            PriceMode = menu.PriceMode,
            TotalPrice = totalPrice,
            PricePerPerson = pricePerPerson,
            ActualMealStandard = menu.ActualMealStandard,
            MealCount = menu.MealCount,
            UseDate = meal.UseDate ?? menu.UseDate,
            UseTime = menu.UseTime,
            Notes = menu.Notes,
            CreatedAt = menu.CreatedAt,
            UpdatedAt = menu.UpdatedAt,
            MenuNumber = menu.MenuNumber,
            TableCount = menu.TableCount,
            MealPeriod = meal.MealPeriod,
            RawMenuText = mealText,
            CustomerPreference = menu.CustomerPreference,
            InternalNotes = menu.InternalNotes,
            TeamName = menu.TeamName,
            BookingPerson = menu.BookingPerson,
            UnifiedNotes = menu.UnifiedNotes,
            HasEscortMeal = hasEscortMeal || menu.HasEscortMeal,
            EscortLocation = hasEscortMeal ? meal.EscortLocation : menu.EscortLocation,
            EscortGuestCount = hasEscortMeal ? meal.EscortGuestCount : menu.EscortGuestCount,
            ShowMealStandardOnOutput = menu.ShowMealStandardOnOutput,
            LastModifiedDeviceId = menu.LastModifiedDeviceId,
            MealPlans = []
        };
    }

    /// <summary>
    /// Cards built by CreateMultiMealLibraryCard carry the parent id. Ordinary menus have none and
    /// map to their own Id.
    /// </summary>
    private static Guid GetLibrarySourceMenuId(MenuRecord menu) => menu.LibrarySourceMenuId ?? menu.Id;

    private MenuRecord ResolveLibrarySourceMenu(MenuRecord menu)
    {
        var sourceId = GetLibrarySourceMenuId(menu);
        // Searches Records first, then _librarySource. If neither holds the id, the given menu
        // itself is returned, so the result is never null.
        return Records.FirstOrDefault(x => x.Id == sourceId) ?? _librarySource.FirstOrDefault(x => x.Id == sourceId) ?? menu;
    }

    /// <summary>
    /// Only team groups give a source. It is resolved from the first menu of the first meal in the
    /// group, and an empty or non-team group gives null.
    /// </summary>
    private MenuRecord? GetLibraryTeamSource(MenuLibraryDateGroup? group) =>
        group is not null && group.IsTeamGroup
            ? group.Meals.SelectMany(x => x.Menus).FirstOrDefault() is { } first ? ResolveLibrarySourceMenu(first) : null
            : null;

    private void UpdateLibraryCardHeights(IReadOnlyList<MenuLibraryDateGroup> groups)
    {
        foreach (var meal in groups.SelectMany(group => group.Meals))
        {
            // Every card in a meal row gets the same height, the tallest that any of them needs.
            // Fixed mode pins all cards to 396.
            var height = IsFixedMenuLibraryCardHeight
                ? 396
                : Math.Max(396, meal.Menus.Max(menu =>
                {
                    // Counts rows from header, display and footer text joined by newlines, with
                    // carriage returns removed so CRLF text is not counted twice.
                    var rows = string.Join("\n",
                        menu.LibraryHeaderText,
                        menu.LibraryDisplayText,
                        menu.LibraryFooterText)
                        .Replace("\r", string.Empty)
                        .Split('\n').Length;
                    // Each row beyond 15 adds 20 to the 396 base. For example, 18 rows gives 396 +
                    // 3 × 20 = 456, and 12 rows stays at 396.
                    return 396 + Math.Max(0, rows - 15) * 20d;
                }));
            foreach (var menu in meal.Menus)
            {
                menu.LibraryCardHeight = height;
            }
        }
    }

    /// <summary>
    /// A menu is undated when it is flagged as a preplan, or when it is not a template and has no
    /// UseDate.
    /// </summary>
    private static bool IsUndatedMenu(MenuRecord menu) =>
        menu.IsUndatedPreplan || (!menu.IsTemplate && !menu.UseDate.HasValue);

    private static NumericRange? BuildRange(string minimum, string maximum)
    {
        var low = MenuFilterParser.ParseRange(minimum);
        var high = MenuFilterParser.ParseRange(maximum);
        if (low is null && high is null)
        {
            return null;
        }

        // When only one side parses, that side's own Minimum and Maximum fill both ends. A missing
        // minimum becomes 0, and a missing maximum becomes the minimum.
        var minValue = low?.Minimum ?? high!.Minimum ?? 0;
        var maxValue = high?.Maximum ?? low!.Maximum ?? minValue;
        // Reversed input is swapped. For example, a minimum side of 50 and a maximum side of 20
        // gives the range 20 to 50.
        if (minValue > maxValue)
        {
            (minValue, maxValue) = (maxValue, minValue);
        }

        return new NumericRange(minValue, maxValue);
    }

    private static string NormalizeMealPeriod(string value) => MenuMealPeriod.Normalize(value);

    private static MenuDuplicateReview? TryReadDuplicateReview(string payload)
    {
        // Malformed JSON gives null instead of throwing. Only JsonException is caught.
        try
        {
            return JsonSerializer.Deserialize<MenuDuplicateReview>(payload);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static MenuSaveMetadata? TryReadMenuSaveMetadata(string payload)
    {
        // Same pattern as TryReadDuplicateReview: a payload that cannot be parsed gives null.
        try
        {
            return JsonSerializer.Deserialize<MenuSaveMetadata>(payload);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task SwitchEditorPresenceAsync(string entityType, Guid entityId, string displayName)
    {
        // Releases the previous entity before recording the new one, so two entities are never
        // reported as open together.
        await LeaveEditorPresenceAsync();
        _activeEditEntityType = entityType;
        _activeEditEntityId = entityId;
        _activeEditDisplayName = displayName;
        // Captures the fingerprint baseline that HandleRealtimeVersionChangedAsync compares
        // against to detect unsaved local edits.
        _activeBusinessLoadedFingerprint = CurrentActiveBusinessFingerprint(entityType);
        _presenceNotice = string.Empty;
        _remoteVersionNotice = string.Empty;
        HasEditorConflict = false;
        UpdateEditorCollaborationNotice();
        // In local-only mode the method stops after updating local state, and no presence is sent.
        if (!UseCloudDataSource)
        {
            return;
        }

        try
        {
            // Sends _editorServerVersion, so that value must already be set for the new entity.
            // Failures are logged only, and editing continues.
            var presence = await _realtime.EnterEditAsync(entityType, entityId,
                _menuSync.DeviceId, _menuSync.DeviceName, displayName, _editorServerVersion);
            if (presence is not null)
            {
                ApplyPresenceUpdate(presence);
            }
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Warning, "MenuAssistant",
                "RealtimeEnterEdit", "无法实时上报编辑状态。", ex);
        }
    }

    private async Task LeaveEditorPresenceAsync()
    {
        // The entity is copied before the fields are cleared. Local state and the banner reset
        // even if the network call later fails.
        var entityType = _activeEditEntityType;
        var entityId = _activeEditEntityId;
        _activeEditEntityType = null;
        _activeEditEntityId = Guid.Empty;
        _activeEditDisplayName = string.Empty;
        _activeBusinessLoadedFingerprint = null;
        _presenceNotice = string.Empty;
        _remoteVersionNotice = string.Empty;
        HasEditorConflict = false;
        UpdateEditorCollaborationNotice();
        // Nothing is sent when no entity was being edited.
        if (entityType is null || entityId == Guid.Empty)
        {
            return;
        }

        try
        {
            await _realtime.LeaveEditAsync(entityType, entityId);
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Warning, "MenuAssistant",
                "RealtimeLeaveEdit", "无法实时上报退出编辑状态。", ex);
        }
    }

    private void OnRealtimePresenceChanged(object? sender, EntityPresenceUpdate update)
    {
        // Realtime events can arrive off the UI thread, so the update is marshalled before it
        // touches bound state.
        DispatchToUi(() => ApplyPresenceUpdate(update));
    }

    private void ApplyPresenceUpdate(EntityPresenceUpdate update)
    {
        // Updates for any entity other than the one being edited are ignored.
        if (!IsActiveEditor(update.EntityType, update.EntityId))
        {
            return;
        }

        // Leaves out this device and shows each other editor by name, or by device id when the
        // name is blank. Duplicates are removed case-insensitively.
        var others = update.Editors
            .Where(editor => !string.Equals(editor.DeviceId, _menuSync.DeviceId, StringComparison.OrdinalIgnoreCase))
            .Select(editor => string.IsNullOrWhiteSpace(editor.DeviceName) ? editor.DeviceId : editor.DeviceName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var notice = others.Length == 0
            ? string.Empty
            : $"【{_activeEditDisplayName}】正在由 {string.Join("、", others)} 编辑。你仍可查看，保存时会检查云端版本。";
        // A toast is shown only when the notice is non-empty and has changed. Repeated identical
        // updates do not re-notify, and clearing the notice only updates the banner.
        var shouldNotify = notice.Length > 0 && !string.Equals(notice, _presenceNotice, StringComparison.Ordinal);
        _presenceNotice = notice;
        UpdateEditorCollaborationNotice();
        if (shouldNotify)
        {
            _notifications.Show(_presenceNotice, NotificationLevel.Information);
        }
    }

    /// <summary>
    /// This handler is async void, so every exception is caught and logged here. Off the UI thread
    /// it awaits the dispatched inner task through Unwrap, so that task's failures also reach the
    /// catch.
    /// </summary>
    private async void OnRealtimeVersionChanged(object? sender, EntityVersionUpdate update)
    {
        try
        {
            if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            {
                await dispatcher.InvokeAsync(() => HandleRealtimeVersionChangedAsync(update)).Task.Unwrap();
            }
            else
            {
                await HandleRealtimeVersionChangedAsync(update);
            }
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Warning, "MenuAssistant",
                "RealtimeVersion", "处理云端版本通知失败。", ex);
        }
    }

    private async Task HandleRealtimeVersionChangedAsync(EntityVersionUpdate update)
    {
        // Changes saved by this same device are ignored.
        if (string.Equals(update.UpdatedDevice, _menuSync.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A change to an entity not being edited only queues a debounced sync.
        if (!IsActiveEditor(update.EntityType, update.EntityId))
        {
            QueueRealtimeSync();
            return;
        }

        // Versions equal to or older than the loaded one are stale and ignored.
        if (update.Version <= _editorServerVersion)
        {
            return;
        }

        // Local edits exist only when a baseline was captured and it differs from the current
        // fingerprint. Menus and templates use the editor fingerprint; other types use the
        // business fingerprint.
        var hasLocalChanges = update.EntityType is "menus" or "templates"
            ? !string.IsNullOrWhiteSpace(_editorLoadedFingerprint)
              && !string.Equals(_editorLoadedFingerprint, CurrentEditorFingerprint(), StringComparison.Ordinal)
            : !string.IsNullOrWhiteSpace(_activeBusinessLoadedFingerprint)
              && !string.Equals(_activeBusinessLoadedFingerprint, CurrentActiveBusinessFingerprint(update.EntityType), StringComparison.Ordinal);

        // Every type other than "menus", including "templates", takes this path. With local edits
        // only a notice is shown; without them the code syncs, reloads, then advances the version
        // and baseline.
        if (!string.Equals(update.EntityType, "menus", StringComparison.OrdinalIgnoreCase))
        {
            _remoteVersionNotice = hasLocalChanges
                ? $"【{_activeEditDisplayName}】的云端版本已更新，请先查看差异。"
                : string.Empty;
            UpdateEditorCollaborationNotice();
            if (!hasLocalChanges)
            {
                await RunSyncAsync(true, false);
                await ReloadActiveBusinessEditorAsync(update.EntityType, update.EntityId);
                _editorServerVersion = update.Version;
                _activeBusinessLoadedFingerprint = CurrentActiveBusinessFingerprint(update.EntityType);
                _notifications.Show($"【{_activeEditDisplayName}】已自动刷新到云端最新版本。", NotificationLevel.Information);
            }
            return;
        }

        // For menus, a null snapshot is treated as the menu having been deleted in the cloud.
        var snapshot = await _menuSync.GetLatestMenuSnapshotAsync(update.EntityId);
        if (snapshot is null)
        {
            _remoteVersionNotice = $"菜单【{Editor!.Name}】已在云端删除，请处理后再继续。";
            UpdateEditorCollaborationNotice();
            return;
        }

        // With no local edits, the snapshot is applied and loaded, and the version baseline is
        // reset before the full refresh.
        if (!hasLocalChanges)
        {
            await _menuSync.ApplyLatestMenuSnapshotAsync(snapshot);
            LoadMenuEditor(snapshot.Menu);
            await SetEditorVersionBaselineAsync("menus");
            _remoteVersionNotice = string.Empty;
            UpdateEditorCollaborationNotice();
            await RefreshAllAsync();
            _notifications.Show($"菜单【{snapshot.Menu.Name}】已自动刷新到云端最新版本", NotificationLevel.Information);
            return;
        }

        // Builds a copy of the unsaved edits for conflict registration. In multi-meal mode it uses
        // the first meal's raw text and no dishes; otherwise it combines MenuText with the
        // internal notes.
        var localMenu = CloneMenu(Editor!, Editor!.Id, Editor.Name);
        localMenu.RawMenuText = IsMultiMealMode && MultiMealEditors.Count > 0
            ? MultiMealEditors[0].RawMenuText
            : MenuTextPresentation.Build(MenuText, Editor.InternalNotes);
        localMenu.Dishes = IsMultiMealMode
            ? []
            : EditorDishes.Select(CloneDish).ToList();
        localMenu.MealPlans = MultiMealEditors.Select(CloneMealPlan).ToList();
        var conflict = await _menuSync.RegisterRealtimeMenuConflictAsync(localMenu, snapshot);
        // The conflict is selected and flagged only if the service returns one, but the warning
        // notice is shown either way.
        if (conflict is not null)
        {
            SelectedSyncConflict = conflict;
            HasEditorConflict = true;
            await RefreshSyncCenterAsync();
        }

        _remoteVersionNotice = $"菜单【{Editor.Name}】云端已有新版本，请查看差异并处理冲突。";
        UpdateEditorCollaborationNotice();
        _notifications.Show(_remoteVersionNotice, NotificationLevel.Warning);
    }

    private void OnRealtimeConnectionStateChanged(object? sender, RealtimeConnectionState state)
    {
        DispatchToUi(() =>
        {
            // Any state not listed falls through to the failure text. Each transition to Connected
            // queues a sync.
            IsRealtimeConnected = state == RealtimeConnectionState.Connected;
            RealtimeConnectionStatus = state switch
            {
                RealtimeConnectionState.Disabled => "未启用",
                RealtimeConnectionState.Connecting => "正在连接",
                RealtimeConnectionState.Connected => "已连接",
                RealtimeConnectionState.Reconnecting => "实时连接中断，正在重新连接",
                _ => "连接失败"
            };
            if (state == RealtimeConnectionState.Connected)
            {
                QueueRealtimeSync();
            }
        });
    }

    private void QueueRealtimeSync()
    {
        // Debounce: each call cancels the pending timer. A sync runs only after 450 ms pass with
        // no newer call, so a burst of events becomes one sync.
        _realtimeSyncDebounce?.Cancel();
        _realtimeSyncDebounce?.Dispose();
        var cancellation = new CancellationTokenSource();
        _realtimeSyncDebounce = cancellation;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(450, cancellation.Token);
                if (!cancellation.IsCancellationRequested)
                {
                    await RunSyncAsync(isAutomatic: true, notify: false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private bool IsActiveEditor(string entityType, Guid entityId) =>
        _activeEditEntityId == entityId && string.Equals(_activeEditEntityType, entityType, StringComparison.OrdinalIgnoreCase);

    private async Task BeginFormalEntityEditAsync(string entityType, Guid entityId, string displayName)
    {
        // Syncs first, so the server version read next matches the latest data. Presence is set
        // last because it sends that version.
        await RunSyncAsync(true, false);
        _editorEntityType = entityType;
        _editorServerVersion = await _menuSync.GetEntityServerVersionAsync(entityType, entityId);
        await SwitchEditorPresenceAsync(entityType, entityId, displayName);
    }

    private string? CurrentActiveBusinessFingerprint(string entityType) =>
        (entityType switch
        {
            "customers" => (object?)CustomerEditor,
            "dishes" => CatalogEditor,
            "menu-type-rules" => MenuTypeRuleEditor,
            "templates" => Editor,
            _ => null
        }) is { } current
            ? JsonSerializer.Serialize(current)
            : null;

    private async Task ReloadActiveBusinessEditorAsync(string entityType, Guid entityId)
    {
        // Fetches the full list and copies the matching item into a new editor object. If the
        // entity is missing or the type is unknown, the editor is left unchanged.
        switch (entityType)
        {
            case "customers":
                if (await _service.GetCustomersAsync() is { } customers && customers.FirstOrDefault(item => item.Id == entityId) is { } customer)
                {
                    CustomerEditor = new CustomerPreference
                    {
                        Id = customer.Id,
                        Name = customer.Name,
                        Preference = customer.Preference,
                        Notes = customer.Notes,
                        UpdatedAt = customer.UpdatedAt
                    };
                }

                break;
            case "dishes":
                if (await _service.GetDishCatalogAsync() is { } dishes && dishes.FirstOrDefault(item => item.Id == entityId) is { } dish)
                {
                    CatalogEditor = new DishCatalogItem
                    {
                        Id = dish.Id,
                        Name = dish.Name,
                        Category = dish.Category,
                        MainIngredients = dish.MainIngredients,
                        Unit = dish.Unit,
                        Notes = dish.Notes,
                        IsEnabled = dish.IsEnabled
                    };
                }

                break;
            case "menu-type-rules":
                if (await _service.GetMenuTypeRulesAsync() is { } rules && rules.FirstOrDefault(item => item.Id == entityId) is { } rule)
                {
                    MenuTypeRuleEditor = new MenuTypeRule
                    {
                        Id = rule.Id,
                        MenuType = rule.MenuType,
                        Keywords = rule.Keywords,
                        IsEnabled = rule.IsEnabled,
                        Priority = rule.Priority
                    };
                }

                break;
            case "templates":
                if (await _service.GetMenusAsync(templates: true) is { } templates && templates.FirstOrDefault(item => item.Id == entityId) is { } template)
                {
                    LoadMenuEditor(template);
                }

                break;
        }
    }

    private void UpdateEditorCollaborationNotice()
    {
        // The remote-version notice takes precedence over the presence notice.
        EditorCollaborationMessage = !string.IsNullOrWhiteSpace(_remoteVersionNotice)
            ? _remoteVersionNotice
            : _presenceNotice;
        HasEditorCollaborationNotice = !string.IsNullOrWhiteSpace(EditorCollaborationMessage);
    }

    private static void DispatchToUi(Action action)
    {
        // Runs inline when there is no application dispatcher or the caller is already on the UI
        // thread. Otherwise the action is queued without waiting for it.
        if (Application.Current?.Dispatcher is not { } dispatcher || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.BeginInvoke(action);
    }

}

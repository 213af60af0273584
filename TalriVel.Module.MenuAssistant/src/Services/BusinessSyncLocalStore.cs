/*
 * Turns the module's locally stored business data into category-tagged JSON sync records, and
 * applies incoming records back to local storage, all through the injected MenuAssistantService.
 * ReadAllAsync builds a full snapshot and ReadPayloadAsync searches that snapshot. ApplyAsync
 * dispatches by category to typed saves and sends deletions to DeleteAsync. Categories without a
 * typed store are kept as generic workspace sync items. Record ids stay stable across reads and
 * devices, because they either come from the entity or are hashed from a fixed string by
 * DeterministicId.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed class BusinessSyncLocalStore : IWorkspaceSyncContributor
{
    /// <summary>
    /// Create and Read share this instance, so payloads written with web (camelCase) naming read
    /// back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly MenuAssistantService local;

    public BusinessSyncLocalStore(MenuAssistantService local)
    {
        this.local = local;
    }

    /// <summary>
    /// Rebuilds the entire snapshot on every call. Records made by Create always carry IsDeleted
    /// false; only stored workspace items pass their own deletion flag.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceSyncRecord>> ReadAllAsync()
    {
        var records = new List<WorkspaceSyncRecord>();
        records.AddRange((await local.GetCustomersAsync("")).Select(customer => Create(customer.Id, "customers", customer)));
        records.AddRange((await local.GetDishCatalogAsync("")).Select(dish => Create(dish.Id, "dishes", dish)));
        records.AddRange((await local.GetMenusAsync(true)).Select(template => Create(template.Id, "templates", template)));
        records.AddRange((await local.GetCommonNotesAsync(true, "")).Select(note => Create(note.Id, "common-notes", note)));
        // Seed rules (see IsSeedRule) and built-in menu rules are left out, so only rules created
        // locally are shared.
        records.AddRange((await local.GetMenuTypeRulesAsync()).Where(rule => !IsSeedRule(rule.Id)).Select(
            rule => Create(rule.Id, "menu-type-rules", rule)));
        records.AddRange((await local.GetMenuRulesAsync()).Where(rule => !MenuRuleDefaults.IsBuiltIn(rule)).Select(
            rule => Create(rule.Id, "menu-rules", rule)));

        // Both the non-template and the template lists are scanned, so a favorite on either kind
        // is reported. The record id is the menu id, which DeleteAsync later receives to clear the
        // flag.
        var menus = (await local.GetMenusAsync(false)).Concat(await local.GetMenusAsync(true)).ToList();
        records.AddRange(menus.Where(menu => menu.IsFavorite).Select(menu => Create(menu.Id, "favorites", new FavoritePayload(menu.Id, true))));
        // An action without an Id gets one hashed from its menu id, numeric action type and
        // round-trip timestamp. The same action therefore yields the same record id on every read
        // and every device.
        records.AddRange((await local.GetRecentActionsAsync(10_000)).Select(action =>
            Create(action.Id ?? DeterministicId($"{action.MenuId:N}|{(int)action.ActionType}|{action.OccurredAt:O}"), "recent-actions", action)));
        // Recycle-bin items are filtered by ShouldSynchronizeWorkspaceItem; every other stored
        // item passes through with its stored category, payload and deletion flag.
        records.AddRange((await local.GetWorkspaceSyncItemsAsync()).Where(ShouldSynchronizeWorkspaceItem).Select(item =>
            new WorkspaceSyncRecord(item.Id, item.Category, item.Payload, item.IsDeleted)));

        foreach (string key in new[]
        {
            "DefaultMealPeriod",
            "DefaultGuestCount",
            "DefaultMealStandard",
            "MenuDisplayPreferences",
            "MenuFormatLearningV1",
            "MenuImportHistoryV1"
        })
        {
            string? value = await local.GetModuleSettingAsync(key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                // The Id derives from the key alone, so each preference keeps one record across
                // reads; UpdatedAt stays fixed, since a read-time stamp would change the payload on
                // every read and make two devices conflict on every sync.
                var preference = new WorkspacePreferenceSyncItem(DeterministicId("workspace-preference:" + key), key, value, default);
                records.Add(Create(preference.Id, "workspace-preferences", preference));
            }
        }
        return records;
    }

    /// <summary>
    /// Listed categories with no case of their own in ApplyAsync or DeleteAsync are stored or
    /// removed as generic workspace sync items. A category not listed here is ignored by both.
    /// </summary>
    public bool CanHandle(string category) => category is
        "customers" or "templates" or "favorites" or "reminders" or "dishes" or "common-notes" or
        "menu-type-rules" or "menu-rules" or "recent-actions" or "export-history" or
        "dish-favorites" or "print-history" or "template-favorites" or "menu-save-metadata" or
        "workspace-preferences" or "recycle-bin" or "menu-duplicate-reviews";

    /// <summary>
    /// Returns null when no record matches. Each call runs every local query in ReadAllAsync again.
    /// </summary>
    public async Task<string?> ReadPayloadAsync(string category, Guid clientId)
        => (await ReadAllAsync()).FirstOrDefault(record => record.Category == category && record.ClientId == clientId)?.Payload;

    public async Task ApplyAsync(string category, Guid clientId, string payload, bool isDeleted)
    {
        if (isDeleted)
        {
            await DeleteAsync(category, clientId);
            return;
        }
        switch (category)
        {
            case "customers":
                await local.SaveCustomerAsync(Read<CustomerPreference>(payload), false);
                break;
            case "dishes":
                await local.SaveDishAsync(Read<DishCatalogItem>(payload));
                break;
            case "templates":
                var template = Read<MenuRecord>(payload);
                // Forced to true, so the record is saved as a template whatever flag its payload
                // holds.
                template.IsTemplate = true;
                await local.SaveMenuAsync(template);
                break;
            case "common-notes":
                await local.SaveCommonNoteAsync(Read<CommonNote>(payload));
                break;
            case "menu-type-rules":
                await local.SaveMenuTypeRuleAsync(Read<MenuTypeRule>(payload));
                break;
            case "menu-rules":
                await local.SaveMenuRuleAsync(Read<MenuRule>(payload));
                break;
            case "favorites":
                var favorite = Read<FavoritePayload>(payload);
                // Only the menu id is used and the payload's flag is ignored; un-favoriting
                // arrives as a deletion instead.
                await local.SetFavoriteAsync(favorite.MenuId, true);
                break;
            case "recent-actions":
                await local.UpsertRecentActionAsync(Read<MenuRecentAction>(payload));
                break;
            case "workspace-preferences":
                var preference = Read<WorkspacePreferenceSyncItem>(payload);
                await local.SetModuleSettingAsync(preference.Key, preference.Value);
                // The raw payload is also kept as a workspace item stamped with the payload's own
                // UpdatedAt, so the stored copy matches what the other device sent.
                await local.SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(
                    clientId, category, payload, preference.UpdatedAt, Environment.MachineName, false));
                break;
            case "recycle-bin":
                var recycleItem = Read<RecycleBinSyncItem>(payload);
                // Draft entries are dropped without saving, which mirrors ReadAllAsync sharing
                // only Menu-kind recycle-bin items.
                if (recycleItem.Kind == RecycleBinItemKind.Draft)
                {
                    return;
                }
                await local.SaveRecycleBinSyncItemAsync(recycleItem);
                await local.SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(
                    clientId, category, payload, recycleItem.DeletedAt, recycleItem.DeletedDevice, false));
                break;
            default:
                // Time and device are taken from this machine at apply time, not from the payload.
                if (CanHandle(category))
                {
                    await local.SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(
                        clientId, category, payload, DateTime.Now, Environment.MachineName, false));
                }
                break;
        }
    }

    private async Task DeleteAsync(string category, Guid clientId)
    {
        switch (category)
        {
            case "customers": await local.DeleteCustomerAsync(clientId); break;
            case "dishes": await local.DeleteDishAsync(clientId); break;
            case "templates": await local.DeleteMenuAsync(clientId); break;
            case "common-notes": await local.DeleteCommonNoteAsync(clientId); break;
            case "menu-type-rules": await local.DeleteMenuTypeRuleAsync(clientId); break;
            case "menu-rules": await local.DeleteMenuRuleAsync(clientId); break;
            case "favorites": await local.SetFavoriteAsync(clientId, false); break;
            case "recycle-bin": await local.DeleteRecycleBinItemAsync(clientId); break;
            default:
                if (CanHandle(category)) await local.DeleteWorkspaceSyncItemAsync(clientId);
                break;
        }
    }

    private static WorkspaceSyncRecord Create<T>(Guid id, string category, T value)
        => new(id, category, JsonSerializer.Serialize(value, JsonOptions), false);

    /// <summary>
    /// A JSON null payload deserializes to null and becomes an InvalidDataException; malformed JSON
    /// throws JsonException from the serializer. Either way, ApplyAsync fails before anything is
    /// saved.
    /// </summary>
    private static T Read<T>(string payload)
        => JsonSerializer.Deserialize<T>(payload, JsonOptions) ?? throw new InvalidDataException("无法读取 " + typeof(T).Name + " 同步数据。");

    private static Guid DeterministicId(string value)
    {
        // MD5 gives exactly the 16 bytes the Guid constructor needs. Equal input strings give
        // equal Guids, so a given preference key always maps to one id on every device.
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Format N is 32 hex digits without hyphens, so this matches ids whose first 20 digits are
    /// zero.
    /// </summary>
    private static bool IsSeedRule(Guid id) => id.ToString("N").StartsWith("00000000000000000000", StringComparison.Ordinal);

    private sealed record FavoritePayload(Guid MenuId, bool IsFavorite);

    /// <summary>
    /// Items outside the recycle bin always pass. Recycle-bin items pass only when their payload
    /// parses and is of Menu kind, so an unreadable entry is skipped instead of failing the whole
    /// read.
    /// </summary>
    private static bool ShouldSynchronizeWorkspaceItem(WorkspaceSyncItem item)
    {
        if (!string.Equals(item.Category, "recycle-bin", StringComparison.Ordinal)) return true;
        try { return Read<RecycleBinSyncItem>(item.Payload).Kind == RecycleBinItemKind.Menu; }
        catch (InvalidDataException) { return false; }
        catch (JsonException) { return false; }
    }
}

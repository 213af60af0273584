/*
 * Stores recycle-bin entries, module settings and workspace sync records in one SQLite database,
 * and backs up or restores that database by copying its file. Each public method that touches the
 * database calls InitializeAsync, opens its own connection and runs one statement, mostly
 * parameterised upserts keyed on Id or SettingKey. AddRecycleBinItemAsync writes a recycle-bin row
 * and, for menus only, a workspace sync row with the same Id. Restoring or deleting an entry
 * removes its row and marks that Id's workspace row deleted. Print and export history, draft
 * renaming and draft copying also go through these workspace and draft methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed partial class MenuAssistantService : IMenuAssistantService
{
    /// <summary>
    /// Maps each stored row through ToRecycleBinItem and returns them newest deletion first.
    /// </summary>
    public async Task<IReadOnlyList<RecycleBinItem>> GetRecycleBinItemsAsync()
    {
        var syncItems = await GetRecycleBinSyncItemsAsync();
        return syncItems.Select(ToRecycleBinItem).OrderByDescending(item => item.DeletedAt).ToList();
    }

    public async Task<IReadOnlyList<RecycleBinSyncItem>> GetRecycleBinSyncItemsAsync()
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            "SELECT Id,ItemKind,OriginalId,Name,MenuText,Payload,DeletedAt,DeletedDevice,DeleteReason,RestoredAt "
            + "FROM RecycleBinItems ORDER BY DeletedAt DESC";
        var items = new List<RecycleBinSyncItem>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Columns are read by position in SELECT order. Ids are parsed from Guid text and
            // dates from the "O" strings written by SaveRecycleBinSyncItemAsync. A NULL
            // DeletedDevice or DeleteReason becomes an empty string, while a NULL RestoredAt stays
            // null.
            items.Add(new RecycleBinSyncItem(
                Guid.Parse(reader.GetString(0)),
                (RecycleBinItemKind)reader.GetInt32(1),
                Guid.Parse(reader.GetString(2)),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                DateTime.Parse(reader.GetString(6)),
                reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9))));
        }
        return items;
    }

    /// <summary>
    /// Upsert on Id: a new Id inserts a row and an existing Id overwrites every column. Dates are
    /// written in round-trip "O" format so the readers can parse them back with DateTime.Parse.
    /// </summary>
    public async Task SaveRecycleBinSyncItemAsync(RecycleBinSyncItem item)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await ExecuteAsync(connection,
            "INSERT INTO RecycleBinItems(Id,ItemKind,OriginalId,Name,MenuText,Payload,DeletedAt,DeletedDevice,DeleteReason,RestoredAt) "
            + "VALUES($id,$kind,$original,$name,$text,$payload,$deleted,$device,$reason,$restored) "
            + "ON CONFLICT(Id) DO UPDATE SET ItemKind=$kind,OriginalId=$original,Name=$name,MenuText=$text,Payload=$payload,"
            + "DeletedAt=$deleted,DeletedDevice=$device,DeleteReason=$reason,RestoredAt=$restored",
            ("$id", item.Id.ToString()), ("$kind", (int)item.Kind), ("$original", item.OriginalId.ToString()), ("$name", item.Name),
            ("$text", item.MenuText), ("$payload", item.Payload), ("$deleted", item.DeletedAt.ToString("O")),
            ("$device", item.DeletedDevice), ("$reason", item.DeleteReason),
            ("$restored", item.RestoredAt?.ToString("O")));
    }

    /// <summary>
    /// Returns null when no entry has this Id. Because Id is the conflict key, at most one row can
    /// match, so SingleOrDefault sees zero or one.
    /// </summary>
    public async Task<RecycleBinItem?> RestoreRecycleBinItemAsync(Guid id)
    {
        var syncItems = await GetRecycleBinSyncItemsAsync();
        var syncItem = syncItems.SingleOrDefault(item => item.Id == id);
        if (syncItem is null)
        {
            return null;
        }
        // A payload of JSON null deserialises to null and raises InvalidDataException. Malformed
        // JSON throws from JsonSerializer itself, before anything is saved.
        var menu = JsonSerializer.Deserialize<MenuRecord>(syncItem.Payload)
            ?? throw new InvalidDataException("回收站数据无法恢复。");
        // A Menu entry is restored as a saved menu, and any other kind is restored as a draft.
        if (syncItem.Kind == RecycleBinItemKind.Menu)
        {
            await SaveMenuAsync(menu);
        }
        else
        {
            await SaveDraftAsync(menu);
        }

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // The entry is removed only after the menu or draft was saved, so a failed save leaves it
        // in the bin. This step opens its connection without calling InitializeAsync, relying on
        // the call already made through GetRecycleBinSyncItemsAsync.
        await ExecuteAsync(connection, "DELETE FROM RecycleBinItems WHERE Id=$id", ("$id", id.ToString()));
        // This is an UPDATE, so for draft entries, which never get a workspace row, it changes
        // nothing.
        await DeleteWorkspaceSyncItemAsync(id);
        // The stored row is already gone, so this RestoredAt value exists only in the returned
        // item.
        return ToRecycleBinItem(syncItem with { RestoredAt = DateTime.Now });
    }

    public async Task DeleteRecycleBinItemAsync(Guid id)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await ExecuteAsync(connection, "DELETE FROM RecycleBinItems WHERE Id=$id", ("$id", id.ToString()));
        await DeleteWorkspaceSyncItemAsync(id);
    }

    public async Task ClearRecycleBinAsync()
    {
        var syncItems = await GetRecycleBinSyncItemsAsync();
        // Ids are collected before the table is emptied so that each matching workspace row can
        // still be marked deleted afterwards.
        var ids = syncItems.Select(item => item.Id).ToList();
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await ExecuteAsync(connection, "DELETE FROM RecycleBinItems");
        foreach (var id in ids)
        {
            // Each call opens its own connection and stamps its own UpdatedAt, so clearing n
            // entries takes n separate updates.
            await DeleteWorkspaceSyncItemAsync(id);
        }
    }

    public async Task PurgeExpiredRecycleBinItemsAsync(DateTime? now = null)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // The optional now parameter fixes the reference time for expiry, and it defaults to the
        // local current time.
        await PurgeExpiredRecycleBinItemsAsync(connection, now ?? DateTime.Now);
    }

    public async Task<bool> GetRecycleBinEnabledAsync()
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT SettingValue FROM MenuSettings WHERE SettingKey='RecycleBinEnabled'";
        var value = await cmd.ExecuteScalarAsync();
        // The recycle bin is enabled by default: a missing row returns true. Only a stored value
        // equal to "false", in any case, disables it, so text such as "no" or "0" still counts as
        // enabled.
        return value is null || !string.Equals(Convert.ToString(value), "false", StringComparison.OrdinalIgnoreCase);
    }

    public async Task SetRecycleBinEnabledAsync(bool enabled)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // Writes the literal "true" or "false" that GetRecycleBinEnabledAsync compares against.
        await ExecuteAsync(connection,
            "INSERT INTO MenuSettings(SettingKey,SettingValue) VALUES('RecycleBinEnabled',$value) "
            + "ON CONFLICT(SettingKey) DO UPDATE SET SettingValue=$value",
            ("$value", enabled ? "true" : "false"));
    }

    public async Task<string?> GetModuleSettingAsync(string key)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT SettingValue FROM MenuSettings WHERE SettingKey=$key";
        cmd.Parameters.AddWithValue("$key", key);
        var value = await cmd.ExecuteScalarAsync();
        // A missing key makes ExecuteScalar return null, which is passed on as null. Callers
        // therefore get null rather than an empty string.
        return value is null ? null : Convert.ToString(value);
    }

    /// <summary>
    /// Shares the MenuSettings table with the recycle-bin switch, so the key "RecycleBinEnabled"
    /// passed here overwrites that setting too.
    /// </summary>
    public async Task SetModuleSettingAsync(string key, string value)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await ExecuteAsync(connection,
            "INSERT INTO MenuSettings(SettingKey,SettingValue) VALUES($key,$value) "
            + "ON CONFLICT(SettingKey) DO UPDATE SET SettingValue=$value",
            ("$key", key), ("$value", value));
    }

    public async Task<IReadOnlyList<WorkspaceSyncItem>> GetWorkspaceSyncItemsAsync()
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand();
        // Rows marked deleted are returned as well, with IsDeleted true, so callers see deletions
        // alongside live items.
        cmd.CommandText = "SELECT Id,Category,Payload,UpdatedAt,DeviceId,IsDeleted FROM WorkspaceSyncItems ORDER BY UpdatedAt";
        var items = new List<WorkspaceSyncItem>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            items.Add(new WorkspaceSyncItem(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                DateTime.Parse(reader.GetString(3)),
                reader.GetString(4),
                reader.GetInt32(5) == 1));
        }
        return items;
    }

    public async Task SaveWorkspaceSyncItemAsync(WorkspaceSyncItem item)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await ExecuteAsync(connection,
            "INSERT INTO WorkspaceSyncItems(Id,Category,Payload,UpdatedAt,DeviceId,IsDeleted) "
            + "VALUES($id,$category,$payload,$updated,$device,$deleted) "
            + "ON CONFLICT(Id) DO UPDATE SET Category=$category,Payload=$payload,UpdatedAt=$updated,DeviceId=$device,IsDeleted=$deleted",
            ("$id", item.Id.ToString()), ("$category", item.Category), ("$payload", item.Payload),
            ("$updated", item.UpdatedAt.ToString("O")), ("$device", item.DeviceId), ("$deleted", item.IsDeleted ? 1 : 0));
    }

    /// <summary>
    /// Soft delete: the row is kept, IsDeleted is set to 1 and UpdatedAt is moved to now so the
    /// deletion is the newest change to it. An Id with no row updates nothing and raises no error.
    /// </summary>
    public async Task DeleteWorkspaceSyncItemAsync(Guid id)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await ExecuteAsync(connection,
            "UPDATE WorkspaceSyncItems SET IsDeleted=1,UpdatedAt=$updated WHERE Id=$id",
            ("$id", id.ToString()), ("$updated", DateTime.Now.ToString("O")));
    }

    public Task RecordPrintAsync(Guid menuId, string printType, int printCount, string deviceId)
    {
        // printCount is clamped to at least 1, so 0 or -3 are recorded as 1. The workspace row
        // reuses the history Id and uses PrintedAt as its UpdatedAt, under the category
        // "print-history".
        var item = new PrintHistorySyncItem(Guid.NewGuid(), menuId, DateTime.Now, printType, Math.Max(1, printCount), deviceId);
        return SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(item.Id, "print-history", JsonSerializer.Serialize(item), item.PrintedAt, deviceId, false));
    }

    public Task RecordExportAsync(Guid menuId, string fileType, string deviceId)
    {
        // Follows the same pattern as RecordPrintAsync, using the category "export-history" and
        // ExportedAt as the timestamp.
        var item = new ExportHistorySyncItem(Guid.NewGuid(), menuId, DateTime.Now, fileType, deviceId);
        return SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(item.Id, "export-history", JsonSerializer.Serialize(item), item.ExportedAt, deviceId, false));
    }

    public async Task<MenuDraft> RenameDraftAsync(Guid menuId, string name)
    {
        // Trimming happens before validation. "  Lunch  " is saved as "Lunch", a whitespace-only
        // name is rejected, and the 100-character limit applies to the trimmed text.
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100)
        {
            throw new InvalidOperationException("草稿名称不能为空且不能超过 100 个字符。");
        }

        // Changes the loaded record in place and saves it, then reads the drafts again so the
        // result shows what SaveDraftAsync actually stored.
        var draft = (await GetDraftsAsync()).SingleOrDefault(x => x.Menu.Id == menuId)
            ?? throw new InvalidOperationException("草稿不存在或已被删除。");

        draft.Menu.Name = name;
        await SaveDraftAsync(draft.Menu);
        return (await GetDraftsAsync()).Single(x => x.Menu.Id == menuId);
    }

    public async Task<MenuDraft> CopyDraftAsync(Guid menuId)
    {
        var drafts = await GetDraftsAsync();
        var source = drafts.SingleOrDefault(x => x.Menu.Id == menuId)
            ?? throw new InvalidOperationException("草稿不存在或已被删除。");

        // Name clashes are checked case-insensitively against all draft names. Example: for source
        // "Lunch", if "Lunch（副本）" and "lunch（副本） 2" both exist, the loop tries suffix 2, then 3,
        // and picks "Lunch（副本） 3".
        var existingNames = (await GetDraftsAsync()).Select(x => x.Menu.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var baseName = source.Menu.Name + "（副本）";
        var name = baseName;
        var index = 2;
        while (existingNames.Contains(name))
        {
            name = $"{baseName} {index}";
            index++;
        }

        // The new Id makes the copy a separate draft. The dish list is rebuilt through CloneDish,
        // so the copy does not share the source's list. Properties not set here keep their
        // MenuRecord defaults.
        var copy = new MenuRecord
        {
            Id = Guid.NewGuid(),
            Name = name,
            MenuType = source.Menu.MenuType,
            CustomerName = source.Menu.CustomerName,
            CustomerId = source.Menu.CustomerId,
            Location = source.Menu.Location,
            GuestCount = source.Menu.GuestCount,
            PriceMode = source.Menu.PriceMode,
            TotalPrice = source.Menu.TotalPrice,
            PricePerPerson = source.Menu.PricePerPerson,
            MealCount = source.Menu.MealCount,
            UseDate = source.Menu.UseDate,
            UseTime = source.Menu.UseTime,
            Notes = source.Menu.Notes,
            Dishes = source.Menu.Dishes.Select(CloneDish).ToList()
        };
        await SaveDraftAsync(copy);
        // Reads the drafts again after saving and returns the stored copy, not the object built
        // above.
        return (await GetDraftsAsync()).Single(x => x.Menu.Id == copy.Id);
    }

    public async Task BackupAsync()
    {
        await CreateSyncBackupAsync();
    }

    /// <summary>
    /// Opens the live database with FileShare.ReadWrite so the copy is not blocked by other open
    /// handles. The target name carries a local timestamp down to milliseconds, and the method
    /// returns the full path of the new file.
    /// </summary>
    public async Task<string> CreateSyncBackupAsync()
    {
        await InitializeAsync();
        var directory = DataBackupDirectory;
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, $"menu-assistant-{DateTime.Now:yyyyMMddHHmmssfff}.db");
        await using var source = File.Open(DatabasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        await using var dest = File.Create(target);
        await source.CopyToAsync(dest);
        return target;
    }

    public async Task RestoreSyncBackupAsync(string backupPath)
    {
        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
        {
            throw new FileNotFoundException("同步备份不存在。", backupPath);
        }
        // Yields so the caller gets control back before the synchronous file operations below run.
        await Task.Yield();
        // The backup is first copied beside the database and then moved over it, so the database
        // path is never left holding a partly written copy.
        var temp = DatabasePath + ".restore";
        File.Copy(backupPath, temp, overwrite: true);
        File.Move(temp, DatabasePath, overwrite: true);
        // The old -wal and -shm sidecar files are removed so SQLite does not combine the previous
        // database's log with the restored file.
        foreach (var extra in new[] { "-wal", "-shm" })
        {
            var path = DatabasePath + extra;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// The entry gets a fresh Id, separate from originalId. The device name comes from
    /// Environment.MachineName and the delete reason is fixed text. Only Menu entries get a
    /// workspace row, and it shares the entry's Id, which lets RestoreRecycleBinItemAsync and
    /// DeleteRecycleBinItemAsync mark it deleted by that Id.
    /// </summary>
    private async Task AddRecycleBinItemAsync(RecycleBinItemKind kind, Guid originalId, string name, string menuText, string payload)
    {
        var item = new RecycleBinSyncItem(
            Guid.NewGuid(),
            kind,
            originalId,
            name,
            menuText,
            payload,
            DateTime.Now,
            Environment.MachineName,
            "用户删除",
            null);
        await SaveRecycleBinSyncItemAsync(item);
        if (kind == RecycleBinItemKind.Menu)
        {
            await SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(
                item.Id,
                "recycle-bin",
                JsonSerializer.Serialize(item),
                item.DeletedAt,
                item.DeletedDevice,
                false));
        }
    }
}

/*
 * Stores and reads customer preferences, menu-type keyword rules, menu rules with their hit log,
 * reusable notes, and menu drafts in SQLite. Each public method calls InitializeAsync and then
 * opens its own connection, so no connection or transaction is shared between calls. Writes are
 * mostly upserts keyed by Id, by Name for customers, or by MenuId for drafts. Dates are written as
 * round-trip "O" strings and read back with DateTime.Parse. RecognizeMenuTypeAsync is built on
 * GetMenuTypeRulesAsync, and MoveDraftToRecycleBinAsync chains GetDraftsAsync,
 * AddRecycleBinItemAsync and DeleteDraftAsync.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed partial class MenuAssistantService : IMenuAssistantService
{
    public async Task SaveCustomerAsync(CustomerPreference customer, bool mergeExisting = false)
    {
        // The name is trimmed on the caller's object before the blank check, so a name of only
        // spaces returns without touching the database.
        customer.Name = customer.Name.Trim(); if (string.IsNullOrWhiteSpace(customer.Name)) return; await InitializeAsync();
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        // With merging on, the first stored customer whose name equals this one ignoring case
        // gives its Id, and its Preference and Notes are combined through MergeText, so the upsert
        // below updates that row.
        if (mergeExisting) { var e = (await GetCustomersAsync(customer.Name)).FirstOrDefault(x => x.Name.Equals(customer.Name, StringComparison.OrdinalIgnoreCase)); if (e is not null) { customer.Id = e.Id; customer.Preference = MergeText(e.Preference, customer.Preference); customer.Notes = MergeText(e.Notes, customer.Notes); } }
        customer.UpdatedAt = DateTime.Now;
        // The conflict target is Name and Id is not in the update list, so an existing row keeps
        // its Id. Without merging, the stored Preference and Notes are replaced outright.
        await ExecuteAsync(c,"INSERT INTO CustomerPreferences(Id,Name,Preference,Notes,UpdatedAt) VALUES($id,$name,$preference,$notes,$updated) ON CONFLICT(Name) DO UPDATE SET Preference=$preference,Notes=$notes,UpdatedAt=$updated;",("$id",customer.Id.ToString()),("$name",customer.Name),("$preference",customer.Preference),("$notes",customer.Notes),("$updated",customer.UpdatedAt.ToString("O")));
    }
    public async Task DeleteCustomerAsync(Guid id) { await InitializeAsync(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); await ExecuteAsync(c,"DELETE FROM CustomerPreferences WHERE Id=$id",("$id",id.ToString())); }
    public async Task<IReadOnlyList<MenuTypeRule>> GetMenuTypeRulesAsync()
    {
        await InitializeAsync(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); await using var cmd=c.CreateCommand();
        // Rows come back by ascending Priority, then MenuType. RecognizeMenuTypeAsync returns the
        // first enabled rule that matches, so a lower Priority wins.
        cmd.CommandText="SELECT Id,MenuType,Keywords,IsEnabled,Priority FROM MenuTypeRules ORDER BY Priority,MenuType";
        // MenuType is stored as its integer value and cast back. IsEnabled is true only for the
        // stored value 1.
        var list=new List<MenuTypeRule>(); await using var r=await cmd.ExecuteReaderAsync(); while(await r.ReadAsync()) list.Add(new(){Id=Guid.Parse(r.GetString(0)),MenuType=(MenuType)r.GetInt32(1),Keywords=r.GetString(2),IsEnabled=r.GetInt32(3)==1,Priority=r.GetInt32(4)});
        return list;
    }
    public async Task SaveMenuTypeRuleAsync(MenuTypeRule rule)
    {
        // Only the whole Keywords string is trimmed here. It is split into single keywords when
        // RecognizeMenuTypeAsync runs.
        await InitializeAsync(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); await ExecuteAsync(c,"INSERT INTO MenuTypeRules(Id,MenuType,Keywords,IsEnabled,Priority) VALUES($id,$type,$keywords,$enabled,$priority) ON CONFLICT(Id) DO UPDATE SET MenuType=$type,Keywords=$keywords,IsEnabled=$enabled,Priority=$priority;",("$id",rule.Id.ToString()),("$type",(int)rule.MenuType),("$keywords",rule.Keywords.Trim()),("$enabled",rule.IsEnabled?1:0),("$priority",rule.Priority));
    }
    public async Task DeleteMenuTypeRuleAsync(Guid id){await InitializeAsync();await using var c=new SqliteConnection(ConnectionString);await c.OpenAsync();await ExecuteAsync(c,"DELETE FROM MenuTypeRules WHERE Id=$id",("$id",id.ToString()));}
    public async Task<IReadOnlyList<MenuRule>> GetMenuRulesAsync()
    {
        await InitializeAsync(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); await using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT Id,Name,Category,IsEnabled,MatchContent,MatchMode,Action,Priority,UpdatedAt FROM MenuRules ORDER BY Category,Priority,Name";
        var list=new List<MenuRule>(); await using var reader=await cmd.ExecuteReaderAsync(); while(await reader.ReadAsync()) list.Add(new(){Id=Guid.Parse(reader.GetString(0)),Name=reader.GetString(1),Category=(MenuRuleCategory)reader.GetInt32(2),IsEnabled=reader.GetInt32(3)==1,MatchContent=reader.GetString(4),MatchMode=(MenuRuleMatchMode)reader.GetInt32(5),Action=(MenuRuleAction)reader.GetInt32(6),Priority=reader.GetInt32(7),UpdatedAt=DateTime.Parse(reader.GetString(8))});
        return list;
    }
    public async Task SaveMenuRuleAsync(MenuRule rule)
    {
        // Name and MatchContent are trimmed and UpdatedAt is stamped on the passed object, so the
        // caller sees the values that were stored.
        await InitializeAsync(); rule.Name=rule.Name.Trim(); rule.MatchContent=rule.MatchContent.Trim(); rule.UpdatedAt=DateTime.Now; await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync();
        // Category, MatchMode and Action are stored as integers and cast back to their enums by
        // GetMenuRulesAsync.
        await ExecuteAsync(c,"INSERT INTO MenuRules(Id,Name,Category,IsEnabled,MatchContent,MatchMode,Action,Priority,UpdatedAt) VALUES($id,$name,$category,$enabled,$match,$mode,$action,$priority,$updated) ON CONFLICT(Id) DO UPDATE SET Name=$name,Category=$category,IsEnabled=$enabled,MatchContent=$match,MatchMode=$mode,Action=$action,Priority=$priority,UpdatedAt=$updated",("$id",rule.Id.ToString()),("$name",rule.Name),("$category",(int)rule.Category),("$enabled",rule.IsEnabled?1:0),("$match",rule.MatchContent),("$mode",(int)rule.MatchMode),("$action",(int)rule.Action),("$priority",rule.Priority),("$updated",rule.UpdatedAt.ToString("O")));
    }
    public async Task DeleteMenuRuleAsync(Guid id){await InitializeAsync();await using var c=new SqliteConnection(ConnectionString);await c.OpenAsync();await ExecuteAsync(c,"DELETE FROM MenuRules WHERE Id=$id",("$id",id.ToString()));}
    public async Task<IReadOnlyList<MenuRuleHit>> GetMenuRuleHitLogsAsync(int maximum=100)
    {
        // The requested count is clamped to 1..1000, so 0 reads one row and 5000 reads 1000, which
        // matches the cap kept by SaveMenuRuleHitLogAsync.
        await InitializeAsync(); maximum=Math.Clamp(maximum,1,1000); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync(); await using var cmd=c.CreateCommand();
        cmd.CommandText="SELECT Id,RuleId,RuleName,Input,Result,MatchedAt FROM MenuRuleHitLogs ORDER BY MatchedAt DESC LIMIT $limit"; cmd.Parameters.AddWithValue("$limit",maximum);
        var list=new List<MenuRuleHit>(); await using var reader=await cmd.ExecuteReaderAsync(); while(await reader.ReadAsync()) list.Add(new(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),reader.GetString(2),reader.GetString(3),reader.GetString(4),DateTime.Parse(reader.GetString(5)))); return list;
    }
    public async Task SaveMenuRuleHitLogAsync(MenuRuleHit hit)
    {
        await InitializeAsync(); await using var c=new SqliteConnection(ConnectionString); await c.OpenAsync();
        // Reusing an existing hit Id replaces that row instead of adding a new one.
        await ExecuteAsync(c,"INSERT OR REPLACE INTO MenuRuleHitLogs(Id,RuleId,RuleName,Input,Result,MatchedAt) VALUES($id,$rule,$name,$input,$result,$at)",("$id",hit.Id.ToString()),("$rule",hit.RuleId.ToString()),("$name",hit.RuleName),("$input",hit.Input),("$result",hit.Result),("$at",hit.MatchedAt.ToString("O")));
        // After every write, only the 1000 newest rows by MatchedAt are kept. Inserting a 1001st
        // hit removes the oldest one.
        await ExecuteAsync(c,"DELETE FROM MenuRuleHitLogs WHERE Id NOT IN (SELECT Id FROM MenuRuleHitLogs ORDER BY MatchedAt DESC LIMIT 1000)");
    }
    public async Task ClearMenuRuleHitLogsAsync(){await InitializeAsync();await using var c=new SqliteConnection(ConnectionString);await c.OpenAsync();await ExecuteAsync(c,"DELETE FROM MenuRuleHitLogs");}
    public async Task<MenuType> RecognizeMenuTypeAsync(string? text)
    {
        // Null or blank text returns Individual without reading any rules.
        if(string.IsNullOrWhiteSpace(text))return MenuType.Individual;
        // The keyword list is split on ASCII and full-width commas and semicolons and on line
        // breaks, then trimmed, and empty parts are dropped. For example, "party, banquet;;lunch"
        // gives party, banquet and lunch. The text "Company BANQUET" then matches without regard
        // to case, and the rule's MenuType is returned.
        foreach(var rule in (await GetMenuTypeRulesAsync()).Where(x=>x.IsEnabled)) if(rule.Keywords.Split([',','，',';','；','\r','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Any(keyword=>text.Contains(keyword,StringComparison.OrdinalIgnoreCase)))return rule.MenuType;
        return MenuType.Individual;
    }
    public async Task<IReadOnlyList<CommonNote>> GetCommonNotesAsync(bool includeDisabled = false, string keyword = "")
    {
        await InitializeAsync();
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        // $all=1 skips the enabled filter. The keyword is wrapped in % signs, so an empty keyword
        // matches every note. Favorites come first, then notes with higher UsageCount, then the
        // most recently used.
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT * FROM CommonNotes WHERE ($all=1 OR IsEnabled=1) AND Content LIKE $keyword ORDER BY IsFavorite DESC,UsageCount DESC,LastUsedAt DESC";
        cmd.Parameters.AddWithValue("$all", includeDisabled ? 1 : 0); cmd.Parameters.AddWithValue("$keyword", "%" + keyword + "%");
        // Columns are read by position from SELECT *, so this depends on the table's column order.
        // A NULL LastUsedAt becomes null.
        var list = new List<CommonNote>(); await using var r = await cmd.ExecuteReaderAsync(); while (await r.ReadAsync()) list.Add(new() { Id = Guid.Parse(r.GetString(0)), Content = r.GetString(1), UsageCount = r.GetInt32(2), LastUsedAt = r.IsDBNull(3) ? null : DateTime.Parse(r.GetString(3)), IsFavorite = r.GetInt32(4) == 1, IsEnabled = r.GetInt32(5) == 1, CreatedAt = DateTime.Parse(r.GetString(6)), UpdatedAt = DateTime.Parse(r.GetString(7)) });
        return list;
    }
    public async Task SaveCommonNoteAsync(CommonNote note)
    {
        await InitializeAsync();
        note.UpdatedAt = DateTime.Now;
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        // VALUES has no column list, so the parameters must follow the table's column order.
        // CreatedAt is left out of the update, so an existing note keeps its creation time, while
        // UsageCount and LastUsedAt are overwritten by the caller's values.
        await ExecuteAsync(c, "INSERT INTO CommonNotes VALUES($id,$content,$usage,$last,$favorite,$enabled,$created,$updated) ON CONFLICT(Id) DO UPDATE SET Content=$content,UsageCount=$usage,LastUsedAt=$last,IsFavorite=$favorite,IsEnabled=$enabled,UpdatedAt=$updated;", ("$id", note.Id.ToString()), ("$content", note.Content), ("$usage", note.UsageCount), ("$last", note.LastUsedAt?.ToString("O")), ("$favorite", note.IsFavorite ? 1 : 0), ("$enabled", note.IsEnabled ? 1 : 0), ("$created", note.CreatedAt.ToString("O")), ("$updated", note.UpdatedAt.ToString("O")));
    }
    public async Task UseCommonNoteAsync(Guid id)
    {
        await InitializeAsync();
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        // The count is incremented in SQL rather than from a loaded copy. An unknown id updates
        // nothing and raises no error.
        await ExecuteAsync(c, "UPDATE CommonNotes SET UsageCount=UsageCount+1,LastUsedAt=$now,UpdatedAt=$now WHERE Id=$id", ("$id", id.ToString()), ("$now", DateTime.Now.ToString("O")));
    }
    public async Task DeleteCommonNoteAsync(Guid id)
    {
        await InitializeAsync();
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        await ExecuteAsync(c, "DELETE FROM CommonNotes WHERE Id=$id", ("$id", id.ToString()));
    }
    public async Task SaveDraftAsync(MenuRecord menu)
    {
        await InitializeAsync();
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        // CreatedAt is set only while it still has its default value. UpdatedAt is also used as
        // the draft's SavedAt.
        menu.UpdatedAt = DateTime.Now; if (menu.CreatedAt == default) menu.CreatedAt = menu.UpdatedAt;
        var json = JsonSerializer.Serialize(menu);
        // The whole menu is stored as one JSON payload. Because the conflict target is MenuId,
        // each menu keeps at most one draft, and saving again replaces it.
        await ExecuteAsync(c, "INSERT INTO MenuDrafts VALUES($id,$payload,$saved) ON CONFLICT(MenuId) DO UPDATE SET Payload=$payload,SavedAt=$saved", ("$id", menu.Id.ToString()), ("$payload", json), ("$saved", menu.UpdatedAt.ToString("O")));
    }
    public async Task<IReadOnlyList<MenuDraft>> GetDraftsAsync()
    {
        await InitializeAsync();
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT Payload,SavedAt FROM MenuDrafts ORDER BY SavedAt DESC";
        var list = new List<MenuDraft>(); await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // A payload that deserializes to null, such as the JSON literal null, is skipped and
            // not returned.
            var menu = JsonSerializer.Deserialize<MenuRecord>(r.GetString(0));
            if (menu is not null) list.Add(new MenuDraft(menu, DateTime.Parse(r.GetString(1))));
        }
        return list;
    }
    public async Task DeleteDraftAsync(Guid menuId)
    {
        await InitializeAsync();
        await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
        await ExecuteAsync(c, "DELETE FROM MenuDrafts WHERE MenuId=$id", ("$id", menuId.ToString()));
    }
    public async Task MoveDraftToRecycleBinAsync(Guid menuId)
    {
        // Every draft is loaded and filtered in memory. If no draft has this id, an
        // InvalidOperationException is thrown before anything changes.
        var draft = (await GetDraftsAsync()).SingleOrDefault(x => x.Menu.Id == menuId) ?? throw new InvalidOperationException("草稿不存在或已被删除。");
        // The recycle-bin entry gets both the clipboard text and a JSON copy of the menu. It is
        // added before the draft is deleted, so if adding fails, the draft is still there.
        await AddRecycleBinItemAsync(RecycleBinItemKind.Draft, draft.Menu.Id, draft.Menu.Name, MenuClipboardText.Build(draft.Menu), JsonSerializer.Serialize(draft.Menu));
        await DeleteDraftAsync(menuId);
    }
}

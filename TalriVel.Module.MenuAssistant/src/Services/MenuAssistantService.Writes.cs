/*
 * Reads and writes the menu module's SQLite tables for built-in recognition rules, menu usage,
 * continuity groups, menus, team groups, meals, meal plans, dishes and the dish catalog. Guids are
 * stored as strings, booleans as 1/0, enums as ints and timestamps as round-trip "O" strings.
 * Every write except the rule seeding runs inside the caller's transaction. Continuity is the only
 * multi-step flow: SaveContinuityAsync decides a group, replaces the menu's link through
 * UpsertContinuityLinkAsync, stamps the group and copies its name back onto the MenuRecord.
 */
using TalriVel.Module.MenuAssistant.Models;
using Microsoft.Data.Sqlite;
namespace TalriVel.Module.MenuAssistant.Services;
public sealed partial class MenuAssistantService : IMenuAssistantService
{
    /// <summary>
    /// INSERT OR IGNORE leaves any row that already matches a key untouched, so running the seed
    /// again adds only missing built-in rules. Each row gets the current local time as UpdatedAt,
    /// and no transaction is attached.
    /// </summary>
    private static async Task SeedBuiltInRecognitionRulesAsync(SqliteConnection connection)
    {
        foreach (var rule in MenuRuleDefaults.BuiltInRecognitionRules)
            await ExecuteAsync(connection, """
INSERT OR IGNORE INTO MenuRules(Id,Name,Category,IsEnabled,MatchContent,MatchMode,Action,Priority,UpdatedAt)
VALUES($id,$name,$category,$enabled,$match,$mode,$action,$priority,$updated)
""", ("$id", rule.Id.ToString()), ("$name", rule.Name), ("$category", (int)rule.Category),
 ("$enabled", rule.IsEnabled ? 1 : 0), ("$match", rule.MatchContent), ("$mode", (int)rule.MatchMode),
 ("$action", (int)rule.Action), ("$priority", rule.Priority), ("$updated", DateTime.Now.ToString("O")));
    }
    /// <summary>
    /// COUNT without GROUP BY always yields exactly one row. With no recent actions the menu gets
    /// UsageCount 0 and a null LastUsedAt, because MAX returns NULL. EXISTS yields 1 or 0, and only
    /// 1 sets IsFavorite.
    /// </summary>
    private static async Task PopulateUsageAsync(SqliteConnection c, MenuRecord menu)
    {
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT COUNT(*), MAX(OccurredAt), EXISTS(SELECT 1 FROM MenuFavorites WHERE MenuId=$id) FROM MenuRecentActions WHERE MenuId=$id";
        cmd.Parameters.AddWithValue("$id", menu.Id.ToString()); await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync()) { menu.UsageCount = r.GetInt32(0); menu.LastUsedAt = r.IsDBNull(1) ? null : DateTime.Parse(r.GetString(1)); menu.IsFavorite = r.GetInt32(2)==1; }
    }
    /// <summary>
    /// Only the first matching link is read. When the menu has no link, ContinuityId and
    /// ContinuityName keep whatever values they already had.
    /// </summary>
    private static async Task PopulateContinuityAsync(SqliteConnection c, MenuRecord menu)
    {
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT g.Id,g.DisplayName FROM MenuContinuityLinks l JOIN ContinuityGroups g ON g.Id=l.ContinuityId WHERE l.MenuId=$id";
        cmd.Parameters.AddWithValue("$id", menu.Id.ToString()); await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync()) { menu.ContinuityId=Guid.Parse(r.GetString(0)); menu.ContinuityName=r.GetString(1); }
    }
    /// <summary>
    /// An explicit ContinuityId on the menu is kept as is. Otherwise the menu may inherit one from
    /// the same customer's previous menu. In every case the menu's old link is replaced, and the
    /// menu's ContinuityId and ContinuityName are rewritten to match the database.
    /// </summary>
    private static async Task SaveContinuityAsync(SqliteConnection c, SqliteTransaction tx, MenuRecord menu)
    {
        Guid? continuityId = menu.ContinuityId;
        // Automatic linking needs all three conditions: no group chosen yet, a non-blank customer
        // name and a use date.
        if (continuityId is null && !string.IsNullOrWhiteSpace(menu.CustomerName) && menu.UseDate is DateTime useDate)
        {
            Guid? previousId = null, previousContinuityId = null;
            await using (var previous = c.CreateCommand())
            {
                previous.Transaction = tx;
                // Finds the latest other non-template menu for the same trimmed customer name
                // whose date is earlier, or equal but with a different meal period. COALESCE makes
                // a null period compare as empty. Example: for a dinner menu, a lunch menu on the
                // same day qualifies, another dinner that day does not, and any menu from the day
                // before does. Ties on the date go to the most recently updated menu.
                previous.CommandText = """
SELECT m.Id,l.ContinuityId
FROM Menus m
LEFT JOIN MenuContinuityLinks l ON l.MenuId=m.Id
WHERE m.Id<>$id AND m.IsTemplate=0 AND m.CustomerName=$customer AND m.UseDate IS NOT NULL
  AND date(m.UseDate)<=date($date) AND (date(m.UseDate)<date($date) OR COALESCE(m.MealPeriod,'')<>$period)
ORDER BY date(m.UseDate) DESC,m.UpdatedAt DESC LIMIT 1
""";
                Add(previous,("$id",menu.Id.ToString()),("$customer",menu.CustomerName.Trim()),("$date",useDate.ToString("O")),("$period",menu.MealPeriod));
                await using var reader = await previous.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    previousId = Guid.Parse(reader.GetString(0));
                    previousContinuityId = reader.IsDBNull(1) ? null : Guid.Parse(reader.GetString(1));
                }
            }
            if (previousId is not null)
            {
                // If the previous menu already belongs to a group, this menu joins it. If not, a
                // new group is created and the previous menu is linked to it too, so both menus
                // end up sharing one group.
                continuityId = previousContinuityId ?? await CreateCustomerContinuityAsync(c,tx,menu.CustomerName.Trim(),useDate);
                if (previousContinuityId is null) await UpsertContinuityLinkAsync(c,tx,previousId.Value,continuityId.Value);
            }
        }
        // The existing link is removed first, so a menu whose continuity ends up null is left with
        // no link at all.
        await DeleteByAsync(c,tx,"MenuContinuityLinks","MenuId",menu.Id);
        if (continuityId is null) { menu.ContinuityId=null; menu.ContinuityName=string.Empty; return; }
        await UpsertContinuityLinkAsync(c,tx,menu.Id,continuityId.Value);
        // Touches the group's LastUsedAt each time a menu is saved into it.
        await using var update=c.CreateCommand(); update.Transaction=tx; update.CommandText="UPDATE ContinuityGroups SET LastUsedAt=$used WHERE Id=$id";
        Add(update,("$id",continuityId.Value.ToString()),("$used",DateTime.Now.ToString("O"))); await update.ExecuteNonQueryAsync();
        await using var group=c.CreateCommand(); group.Transaction=tx; group.CommandText="SELECT DisplayName FROM ContinuityGroups WHERE Id=$id";
        group.Parameters.AddWithValue("$id",continuityId.Value.ToString());
        // DisplayName is read back from the group because an existing group's name is not held on
        // the menu.
        menu.ContinuityName=Convert.ToString(await group.ExecuteScalarAsync()) ?? string.Empty; menu.ContinuityId=continuityId;
    }
    private static async Task<Guid> CreateCustomerContinuityAsync(SqliteConnection c,SqliteTransaction tx,string customerName,DateTime useDate)
    {
        // The group name is the customer name followed by the use date written as year年month月day日
        // without zero padding, then 连续用餐. CreatedAt and LastUsedAt share a single timestamp.
        var now=DateTime.Now; var id=Guid.NewGuid(); var name=$"{customerName} {useDate:yyyy年M月d日}连续用餐";
        await using var insert=c.CreateCommand(); insert.Transaction=tx; insert.CommandText="INSERT INTO ContinuityGroups(Id,DisplayName,CustomerName,CreatedAt,LastUsedAt) VALUES($id,$name,$customer,$created,$used)";
        Add(insert,("$id",id.ToString()),("$name",name),("$customer",customerName),("$created",now.ToString("O")),("$used",now.ToString("O")));
        await insert.ExecuteNonQueryAsync(); return id;
    }
    /// <summary>
    /// The ON CONFLICT(MenuId) target means a menu holds at most one link. Linking an already
    /// linked menu moves it to the new group instead of adding a second row.
    /// </summary>
    private static async Task UpsertContinuityLinkAsync(SqliteConnection c,SqliteTransaction tx,Guid menuId,Guid continuityId)
    {
        await using var cmd=c.CreateCommand(); cmd.Transaction=tx;
        cmd.CommandText="INSERT INTO MenuContinuityLinks(MenuId,ContinuityId) VALUES($menu,$continuity) ON CONFLICT(MenuId) DO UPDATE SET ContinuityId=$continuity";
        Add(cmd,("$menu",menuId.ToString()),("$continuity",continuityId.ToString())); await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Runs without a transaction. The rule seeding uses it this way.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection c, string sql, params (string, object?)[] values)
    { await using var cmd=c.CreateCommand(); cmd.CommandText=sql; Add(cmd,values); await cmd.ExecuteNonQueryAsync(); }
    /// <summary>
    /// On conflict, every column except CreatedAt is overwritten, so the original creation time
    /// survives re-saves. RawMenuText is not in this statement at all and is written by
    /// UpdateRawMenuTextAsync.
    /// </summary>
    private static async Task UpsertMenuAsync(SqliteConnection c, SqliteTransaction tx, MenuRecord m)
    {
        await using var cmd=c.CreateCommand(); cmd.Transaction=tx;
        cmd.CommandText="INSERT INTO Menus(Id,Name,MenuType,CustomerName,Location,GuestCount,PriceMode,TotalPrice,PricePerPerson,MealCount,UseDate,UseTime,Notes,CreatedAt,UpdatedAt,IsTemplate,IsArchived,IsCompleted,MenuNumber,TableCount,MealPeriod,RawHeader,CustomerPreference,InternalNotes,TeamName,BookingPerson,UnifiedNotes,HasEscortMeal,EscortLocation,EscortGuestCount,ShowMealStandardOnOutput,CustomerId,IsUndatedPreplan,ActualMealStandard) VALUES($id,$name,$type,$customer,$location,$guests,$mode,$total,$per,$meals,$date,$time,$notes,$created,$updated,$template,$archived,$completed,$number,$tables,$period,$header,$preference,$internal,$teamName,$booking,$unified,$escort,$escortLocation,$escortGuests,$showStandard,$customerId,$undated,$actualStandard) ON CONFLICT(Id) DO UPDATE SET Name=$name,MenuType=$type,CustomerName=$customer,Location=$location,GuestCount=$guests,PriceMode=$mode,TotalPrice=$total,PricePerPerson=$per,MealCount=$meals,UseDate=$date,UseTime=$time,Notes=$notes,UpdatedAt=$updated,IsTemplate=$template,IsArchived=$archived,IsCompleted=$completed,MenuNumber=$number,TableCount=$tables,MealPeriod=$period,RawHeader=$header,CustomerPreference=$preference,InternalNotes=$internal,TeamName=$teamName,BookingPerson=$booking,UnifiedNotes=$unified,HasEscortMeal=$escort,EscortLocation=$escortLocation,EscortGuestCount=$escortGuests,ShowMealStandardOnOutput=$showStandard,CustomerId=$customerId,IsUndatedPreplan=$undated,ActualMealStandard=$actualStandard;";
        AddMenuParameters(cmd,m); await cmd.ExecuteNonQueryAsync();
    }
    private static async Task UpdateRawMenuTextAsync(SqliteConnection c, SqliteTransaction tx, MenuRecord menu)
    { await using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="UPDATE Menus SET RawMenuText=$text WHERE Id=$id"; Add(cmd,("$text",menu.RawMenuText),("$id",menu.Id.ToString())); await cmd.ExecuteNonQueryAsync(); }
    /// <summary>
    /// The insert has no column list, so the ten values must follow the TeamGroups column order.
    /// The update branch leaves CreatedAt unchanged, and null start or end dates are stored as
    /// NULL.
    /// </summary>
    private static async Task UpsertTeamAsync(SqliteConnection c, SqliteTransaction tx, TeamMenuGroup t)
    {
        await using var cmd=c.CreateCommand(); cmd.Transaction=tx;
        cmd.CommandText="INSERT INTO TeamGroups VALUES($id,$name,$guests,$count,$start,$end,$contact,$notes,$created,$updated) ON CONFLICT(Id) DO UPDATE SET TeamName=$name,GuestCount=$guests,TotalMealCount=$count,StartDate=$start,EndDate=$end,Contact=$contact,Notes=$notes,UpdatedAt=$updated;";
        Add(cmd,("$id",t.Id.ToString()),("$name",t.TeamName),("$guests",t.GuestCount),("$count",t.TotalMealCount),("$start",t.StartDate?.ToString("O")),("$end",t.EndDate?.ToString("O")),("$contact",t.Contact),("$notes",t.Notes),("$created",t.CreatedAt.ToString("O")),("$updated",t.UpdatedAt.ToString("O")));
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Table and column are spliced straight into the SQL text, and only the id is bound as a
    /// parameter.
    /// </summary>
    private static async Task DeleteByAsync(SqliteConnection c, SqliteTransaction tx, string table, string column, Guid id)
    { await using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=$"DELETE FROM {table} WHERE {column}=$id"; cmd.Parameters.AddWithValue("$id",id.ToString()); await cmd.ExecuteNonQueryAsync(); }
    /// <summary>
    /// Dishes are deleted before their meals because the subquery finds the meal ids through
    /// TeamMeals rows. Deleting the meals first would leave the dishes behind. Both statements
    /// share the single $id parameter.
    /// </summary>
    private static async Task DeleteTeamMealsAsync(SqliteConnection c, SqliteTransaction tx, Guid teamId)
    { await using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="DELETE FROM TeamMealDishes WHERE TeamMealId IN (SELECT Id FROM TeamMeals WHERE TeamMenuGroupId=$id); DELETE FROM TeamMeals WHERE TeamMenuGroupId=$id;"; cmd.Parameters.AddWithValue("$id",teamId.ToString()); await cmd.ExecuteNonQueryAsync(); }
    /// <summary>
    /// A positional insert whose eleven values must follow the TeamMeals column order. IsCompleted
    /// is stored as 1/0.
    /// </summary>
    private static async Task InsertMealAsync(SqliteConnection c, SqliteTransaction tx, TeamMeal m)
    { await using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO TeamMeals VALUES($id,$team,$index,$type,$date,$time,$location,$total,$per,$notes,$completed)"; Add(cmd,("$id",m.Id.ToString()),("$team",m.TeamMenuGroupId.ToString()),("$index",m.MealIndex),("$type",m.MealType),("$date",m.UseDate?.ToString("O")),("$time",m.UseTime),("$location",m.Location),("$total",m.TotalPrice),("$per",m.PricePerPerson),("$notes",m.Notes),("$completed",m.IsCompleted?1:0)); await cmd.ExecuteNonQueryAsync(); }
    private static async Task InsertMealPlanAsync(SqliteConnection c, SqliteTransaction tx, MenuMealPlan plan)
    {
        await using var cmd=c.CreateCommand(); cmd.Transaction=tx;
        cmd.CommandText="INSERT INTO MenuMealPlans(Id,MenuId,MealIndex,MealPeriod,RawMenuText,UseDate,GuestCount,TotalPrice,EscortLocation,EscortGuestCount) VALUES($id,$menu,$index,$period,$text,$date,$guests,$total,$escortLocation,$escortGuests)";
        // Negative guest counts are clamped to zero before storing. For example, a GuestCount of
        // -3 is written as 0, and the same applies to EscortGuestCount.
        Add(cmd,("$id",plan.Id.ToString()),("$menu",plan.MenuId.ToString()),("$index",plan.MealIndex),("$period",plan.MealPeriod),("$text",plan.RawMenuText),("$date",plan.UseDate?.ToString("O")),("$guests",Math.Max(0,plan.GuestCount)),("$total",plan.TotalPrice),("$escortLocation",plan.EscortLocation),("$escortGuests",Math.Max(0,plan.EscortGuestCount)));
        await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Serves any dish table that shares this nine-column layout. The owner id, a menu or a meal,
    /// fills the second column, and the table name is spliced into the SQL text.
    /// </summary>
    private static async Task InsertDishAsync(SqliteConnection c, SqliteTransaction tx, string table, string key, Guid ownerId, MenuDish d)
    { await using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=$"INSERT INTO {table} VALUES($id,$owner,$category,$name,$sort,$quantity,$unit,$notes,$annotation)"; Add(cmd,("$id",d.Id.ToString()),("$owner",ownerId.ToString()),("$category",d.Category),("$name",d.DishName),("$sort",d.SortOrder),("$quantity",d.Quantity),("$unit",d.Unit),("$notes",d.Notes),("$annotation",d.Annotation)); await cmd.ExecuteNonQueryAsync(); }
    /// <summary>
    /// The dish is inserted only when no catalog entry with the same trimmed name exists, compared
    /// with NOCASE. New entries are enabled and get their main ingredients from
    /// DishIngredientRecognizer. A fresh Guid is generated on every call even when nothing is
    /// inserted.
    /// </summary>
    private static async Task InsertCatalogDishIfMissingAsync(SqliteConnection c, SqliteTransaction tx, MenuDish dish)
    {
        await using var cmd=c.CreateCommand(); cmd.Transaction=tx;
        cmd.CommandText="INSERT INTO DishCatalog(Id,Name,Category,Unit,Notes,IsEnabled,MainIngredients) SELECT $id,$name,$category,$unit,$notes,1,$ingredients WHERE NOT EXISTS(SELECT 1 FROM DishCatalog WHERE Name=$name COLLATE NOCASE)";
        Add(cmd,("$id",Guid.NewGuid().ToString()),("$name",dish.DishName.Trim()),("$category",dish.Category),("$unit",dish.Unit),("$notes",dish.Notes),("$ingredients",DishIngredientRecognizer.Recognize(dish.DishName)));
        await cmd.ExecuteNonQueryAsync();
    }
}

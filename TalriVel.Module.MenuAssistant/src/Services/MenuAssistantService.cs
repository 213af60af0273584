/*
 * Persists reminders, menus, continuity groups, recent actions and team menus to a SQLite
 * database. Reminders go through the workspace sync store as JSON payloads under the "reminders"
 * category. Each database method calls InitializeAsync, then opens its own connection. Menus and
 * teams are saved inside one transaction that rolls back and rethrows on any exception. Child rows
 * such as dishes, meal plans and team meals are not diffed: they are deleted by parent id and
 * reinserted from the in-memory object. Reads load the parent rows first and then query each
 * record's children on the same connection.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Text.Json;
using System.Text;
using System.Net.Http;
using System.Linq;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services
{
    public sealed partial class MenuAssistantService : IMenuAssistantService
    {
        public async Task<IReadOnlyList<ReminderSyncItem>> GetCustomRemindersAsync()
        {
            // Soft-deleted sync items are excluded, and so are items of every other category.
            var reminderItems = (await GetWorkspaceSyncItemsAsync()).Where(i => i.Category == "reminders" && !i.IsDeleted);
            // Payloads that deserialize to null are dropped rather than returned. Malformed JSON
            // makes JsonSerializer throw, which fails the whole call.
            return reminderItems.Select(i => JsonSerializer.Deserialize<ReminderSyncItem>(i.Payload)).Where(i => i is not null).Cast<ReminderSyncItem>().OrderBy(i => i.ReminderDate).ToList();
        }
        public Task SaveCustomReminderAsync(ReminderSyncItem reminder)
        {
            // The with expression builds a copy, so the caller's reminder keeps its old UpdatedAt.
            // CreatedDevice is filled with this machine's name only when it is blank, so an
            // existing origin device is kept.
            var normalized = reminder with { UpdatedAt = DateTime.Now, CreatedDevice = string.IsNullOrWhiteSpace(reminder.CreatedDevice) ? Environment.MachineName : reminder.CreatedDevice };
            return SaveWorkspaceSyncItemAsync(new WorkspaceSyncItem(normalized.Id, "reminders", JsonSerializer.Serialize(normalized), normalized.UpdatedAt, Environment.MachineName));
        }
        /// <summary>
        /// Deletion goes by id alone and does not check that the item is a reminder.
        /// </summary>
        public Task DeleteCustomReminderAsync(Guid id) => DeleteWorkspaceSyncItemAsync(id);

        public async Task SaveMenuAsync(MenuRecord menu)
        {
            await InitializeAsync();
            // Both conditions must hold: a menu with MealCount 3 but no meal plans is saved
            // through the single-meal path.
            var isMultiMeal = menu.MealCount > 1 && menu.MealPlans.Count > 0;
            if (isMultiMeal)
            {
                // Multi-meal text is only extracted and trimmed. The single-meal branch instead
                // copies metadata parsed from the text onto the record and then rebuilds the text
                // from the record.
                menu.RawMenuText = MenuTextPresentation.GetMenuText(menu.RawMenuText).Trim();
            }
            else
            {
                MenuTextPresentation.ApplyTextMetadata(menu, menu.RawMenuText);
                menu.RawMenuText = MenuTextPresentation.Build(menu);
            }
            // An undated preplan clears the date on the menu and on every meal plan, so no plan
            // keeps a stale date.
            if (menu.IsUndatedPreplan)
            {
                menu.UseDate = null;
                foreach (var mealPlan in menu.MealPlans) mealPlan.UseDate = null;
            }
            if (!string.IsNullOrWhiteSpace(menu.MealPeriod)) menu.MealPeriod = MenuMealPeriod.Normalize(menu.MealPeriod);
            menu.UpdatedAt = DateTime.Now;
            // CreatedAt is set only while it is still default(DateTime), which is the first save.
            if (menu.CreatedAt == default) menu.CreatedAt = menu.UpdatedAt;
            // The transaction makes the upsert, the child replacement and the draft removal land
            // together or not at all.
            await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
            await using var tx = c.BeginTransaction();
            try
            {
                await UpsertMenuAsync(c, tx, menu);
                await UpdateRawMenuTextAsync(c, tx, menu);
                // Dish rows are replaced wholesale. Dishes with a blank name are skipped, so they
                // vanish from storage after the save.
                await DeleteByAsync(c, tx, "MenuDishes", "MenuId", menu.Id);
                foreach (var d in menu.Dishes.Where(d => !string.IsNullOrWhiteSpace(d.DishName)))
                {
                    d.MenuId = menu.Id;
                    await InsertDishAsync(c, tx, "MenuDishes", "MenuId", menu.Id, d);
                    // Each saved dish is also added to the catalog when it is missing.
                    await InsertCatalogDishIfMissingAsync(c, tx, d);
                }
                await DeleteByAsync(c, tx, "MenuMealPlans", "MenuId", menu.Id);
                // Plans with MealIndex 0 or below are dropped. The rest are inserted in index
                // order.
                foreach (var mealPlan in menu.MealPlans.Where(x => x.MealIndex > 0).OrderBy(x => x.MealIndex))
                {
                    mealPlan.MenuId = menu.Id;
                    mealPlan.MealPeriod = MenuMealPeriod.Normalize(mealPlan.MealPeriod);
                    // A throwaway MenuRecord is built so the same presentation builders can render
                    // one plan's text. The notes come from the parent menu.
                    var virtualMenu = new MenuRecord { RawMenuText = mealPlan.RawMenuText, HasEscortMeal = mealPlan.HasEscortMeal, EscortLocation = mealPlan.EscortLocation, EscortGuestCount = mealPlan.EscortGuestCount, UnifiedNotes = menu.UnifiedNotes, Notes = menu.Notes, InternalNotes = menu.InternalNotes };
                    mealPlan.RawMenuText = isMultiMeal ? MenuTextPresentation.BuildMultiMeal(virtualMenu) : MenuTextPresentation.Build(virtualMenu);
                    await InsertMealPlanAsync(c, tx, mealPlan);
                }
                await SaveContinuityAsync(c, tx, menu);
                // Drafts for this menu are removed only as part of a successful save.
                await DeleteByAsync(c, tx, "MenuDrafts", "MenuId", menu.Id);
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }
        public async Task DeleteMenuAsync(Guid id)
        {
            await InitializeAsync(); await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
            // The children are deleted before the parent row. The single $id parameter is bound
            // once and shared by all five statements.
            await ExecuteAsync(c, "DELETE FROM MenuRecentActions WHERE MenuId=$id; DELETE FROM MenuContinuityLinks WHERE MenuId=$id; DELETE FROM MenuMealPlans WHERE MenuId=$id; DELETE FROM MenuDishes WHERE MenuId=$id; DELETE FROM Menus WHERE Id=$id;", ("$id", id.ToString()));
        }
        public async Task MoveMenuToRecycleBinAsync(Guid menuId)
        {
            // Both menu sets returned by GetMenusAsync are searched. SingleOrDefault throws if the
            // id appears in more than one record.
            var menu = (await GetMenusAsync(false)).Concat(await GetMenusAsync(true)).SingleOrDefault(x => x.Id == menuId) ?? throw new InvalidOperationException("菜单不存在或已被删除。");
            // The menu is archived before it is deleted, so a failed archive leaves it in place.
            await ArchiveExternalMenuToRecycleBinAsync(menu);
            await DeleteMenuAsync(menuId);
        }

        public async Task ArchiveExternalMenuToRecycleBinAsync(MenuRecord menu)
        {
            // The item keeps both clipboard-style text and a full JSON snapshot of the menu.
            await AddRecycleBinItemAsync(RecycleBinItemKind.Menu, menu.Id, menu.Name, MenuClipboardText.Build(menu), JsonSerializer.Serialize(menu));
        }

        public async Task<IReadOnlyList<ContinuityGroup>> GetContinuityGroupsAsync(int? maximum = null)
        {
            await InitializeAsync();
            await using var c = new SqliteConnection(ConnectionString);
            await c.OpenAsync();
            await using var cmd = c.CreateCommand();
            // Only groups without a customer name are listed, most recently used first. LIMIT is
            // appended only when a maximum is given.
            cmd.CommandText = "SELECT Id,DisplayName,COALESCE(CustomerName,''),CreatedAt,LastUsedAt FROM ContinuityGroups WHERE CustomerName IS NULL OR CustomerName='' ORDER BY LastUsedAt DESC" + (maximum.HasValue ? " LIMIT $max" : string.Empty);
            if (maximum.HasValue) cmd.Parameters.AddWithValue("$max", maximum.Value);
            var groups = new List<ContinuityGroup>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) groups.Add(new ContinuityGroup(Guid.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), DateTime.Parse(r.GetString(3)), DateTime.Parse(r.GetString(4))));
            return groups;
        }
        public async Task<ContinuityGroup> CreateContinuityGroupAsync()
        {
            await InitializeAsync();
            await using var c = new SqliteConnection(ConnectionString);
            await c.OpenAsync();
            await using var tx = c.BeginTransaction();
            try
            {
                var max = 0;
                await using (var read = c.CreateCommand())
                {
                    // SUBSTR(DisplayName,5) skips the four-character prefix and reads the trailing
                    // number. For example, names ending in 3 and 7 give 7, so the new group is
                    // numbered 8. When no group matches, COALESCE yields 0, so the first group
                    // gets 1. The read shares the transaction with the insert below.
                    read.Transaction = tx; read.CommandText = "SELECT COALESCE(MAX(CAST(SUBSTR(DisplayName,5) AS INTEGER)),0) FROM ContinuityGroups WHERE DisplayName GLOB '连续用餐[0-9]*'"; max = Convert.ToInt32(await read.ExecuteScalarAsync());
                }
                var now = DateTime.Now;
                var group = new ContinuityGroup(Guid.NewGuid(), $"连续用餐{max + 1}", string.Empty, now, now);
                await using var insert = c.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = "INSERT INTO ContinuityGroups(Id,DisplayName,CustomerName,CreatedAt,LastUsedAt) VALUES($id,$name,NULL,$created,$used)";
                // The round-trip "O" format is what GetContinuityGroupsAsync parses back with
                // DateTime.Parse.
                Add(insert, ("$id", group.Id.ToString()), ("$name", group.DisplayName), ("$created", now.ToString("O")), ("$used", now.ToString("O")));
                await insert.ExecuteNonQueryAsync(); await tx.CommitAsync(); return group;
            }
            catch { await tx.RollbackAsync(); throw; }
        }
        public async Task<MenuRecord?> GetLatestContinuityMenuAsync(Guid continuityId)
            => (await GetLatestContinuityMenusAsync(continuityId, 1)).FirstOrDefault();
        public async Task<IReadOnlyList<MenuRecord>> GetLatestContinuityMenusAsync(Guid continuityId, int maximum)
        {
            await InitializeAsync();
            await using var c = new SqliteConnection(ConnectionString);
            await c.OpenAsync();
            await using var cmd = c.CreateCommand();
            // Replacing each comma prefixes every column but the first with "m.", and the literal
            // supplies the first one; for example, "Id,Name" becomes "m.Id,m.Name". This keeps the
            // columns unambiguous after the join.
            cmd.CommandText = "SELECT m." + MenuColumns.Replace(",", ",m.") + " FROM Menus m JOIN MenuContinuityLinks l ON l.MenuId=m.Id WHERE l.ContinuityId=$id ORDER BY m.UpdatedAt DESC LIMIT $max";
            // A maximum of 0 or less is raised to 1, so at least the latest menu can be returned.
            Add(cmd, ("$id", continuityId.ToString()), ("$max", Math.Max(1, maximum)));
            var menus = new List<MenuRecord>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) menus.Add(ReadMenu(r));
            // Dishes, meal plans, usage and continuity are filled in per menu on the same
            // connection, one round of queries per menu.
            foreach (var menu in menus)
            {
                menu.Dishes = (await GetDishesAsync(c, "MenuDishes", "MenuId", menu.Id)).ToList();
                menu.MealPlans = (await GetMealPlansAsync(c, menu.Id)).ToList();
                await PopulateUsageAsync(c, menu); await PopulateContinuityAsync(c, menu);
            }
            return menus;
        }

        /// <summary>
        /// A fresh Guid is passed each time, so every recorded action inserts a new row rather than
        /// updating one.
        /// </summary>
        public Task RecordActionAsync(Guid menuId, MenuRecentActionType action) => UpsertRecentActionAsync(new MenuRecentAction(menuId, string.Empty, action, DateTime.Now, Guid.NewGuid()));
        public async Task UpsertRecentActionAsync(MenuRecentAction action)
        {
            await InitializeAsync();
            // A null Id gets a new Guid. An existing Id hits ON CONFLICT and its row is
            // overwritten with the new menu, type and time.
            var id = action.Id ?? Guid.NewGuid();
            await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
            await ExecuteAsync(c, "INSERT INTO MenuRecentActions(Id,MenuId,ActionType,OccurredAt) VALUES($id,$menu,$action,$time) ON CONFLICT(Id) DO UPDATE SET MenuId=$menu,ActionType=$action,OccurredAt=$time", ("$id", id.ToString()), ("$menu", action.MenuId.ToString()), ("$action", (int)action.ActionType), ("$time", action.OccurredAt.ToString("O")));
        }
        public async Task<IReadOnlyList<MenuRecentAction>> GetRecentActionsAsync(int maximum = 10)
        {
            await InitializeAsync();
            await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
            // The inner join drops actions whose menu no longer exists.
            await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT a.Id,a.MenuId,m.Name,a.ActionType,a.OccurredAt,m.MealCount FROM MenuRecentActions a JOIN Menus m ON m.Id=a.MenuId ORDER BY a.OccurredAt DESC LIMIT $max"; cmd.Parameters.AddWithValue("$max", maximum);
            // When MealCount is above 1, the meal count is appended to the name; for example,
            // MealCount 3 yields the name followed by "（共3餐）".
            var list = new List<MenuRecentAction>(); await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(new MenuRecentAction(Guid.Parse(r.GetString(1)), r.GetInt32(5) > 1 ? $"{r.GetString(2)}（共{r.GetInt32(5)}餐）" : r.GetString(2), (MenuRecentActionType)r.GetInt32(3), DateTime.Parse(r.GetString(4)), Guid.Parse(r.GetString(0))));
            return list;
        }

        public async Task<IReadOnlyList<TeamMenuGroup>> GetTeamsAsync()
        {
            await InitializeAsync(); await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync();
            var teams = new List<TeamMenuGroup>(); await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT * FROM TeamGroups ORDER BY UpdatedAt DESC"; await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) teams.Add(ReadTeam(r));
            // Meals are loaded per team after the reader has produced all the team rows.
            foreach (var team in teams) team.Meals = (await GetMealsAsync(c, team.Id)).ToList(); return teams;
        }
        public async Task SaveTeamAsync(TeamMenuGroup team)
        {
            await InitializeAsync(); team.UpdatedAt = DateTime.Now; if (team.CreatedAt == default) team.CreatedAt = team.UpdatedAt;
            // A team with no meals gets TotalMealCount meals indexed from 1, dated one day apart
            // from StartDate. For example, a count of 3 gives the start day, the next day and the
            // day after. When StartDate is null, the dates stay null.
            if (team.Meals.Count == 0) team.Meals = Enumerable.Range(1, team.TotalMealCount).Select(i => new TeamMeal { MealIndex = i, UseDate = team.StartDate?.AddDays(i - 1) }).ToList();
            await using var c = new SqliteConnection(ConnectionString); await c.OpenAsync(); await using var tx = c.BeginTransaction();
            try
            {
                // Team meals are deleted and then reinserted, so the meal list replaces whatever
                // was stored.
                await UpsertTeamAsync(c, tx, team); await DeleteTeamMealsAsync(c, tx, team.Id);
                foreach (var meal in team.Meals.OrderBy(x => x.MealIndex))
                {
                    // Each meal's dishes are keyed by meal.Id. Dishes with a blank name are
                    // skipped.
                    meal.TeamMenuGroupId = team.Id; await InsertMealAsync(c, tx, meal);
                    foreach (var d in meal.Dishes.Where(x => !string.IsNullOrWhiteSpace(x.DishName))) await InsertDishAsync(c, tx, "TeamMealDishes", "TeamMealId", meal.Id, d);
                }
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }
    }
}

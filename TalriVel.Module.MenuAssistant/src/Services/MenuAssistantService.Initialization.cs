using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed partial class MenuAssistantService : IMenuAssistantService
{
    /// <summary>
    /// Any failure in the steps below is logged and rethrown as a single InvalidOperationException
    /// wrapping the original.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(Path.Combine(DataDirectory, "Exports"));
            // Runs before the existence check so that a moved legacy file is treated as an
            // existing database and is backed up and migrated.
            MigrateLegacyDatabaseIfNeeded();
            // A missing or zero-length file counts as new: its version is taken as 0, no backup is
            // made, and every version-gated step below runs against empty tables.
            bool createdOrEmpty = !File.Exists(DatabasePath) || new FileInfo(DatabasePath).Length == 0;
            long previousVersion = createdOrEmpty ? 0 : GetDatabaseVersion();
            // Only an existing database whose version is below the current schema is backed up.
            // File.Copy with overwrite false throws if a backup with the same second-resolution
            // timestamp already exists.
            if (!createdOrEmpty && previousVersion < CurrentSchemaVersion)
            {
                string backupDirectory = Path.Combine(DataBackupDirectory);
                Directory.CreateDirectory(backupDirectory);
                // The label only names the backup file: a stored version of 118 gives
                // meal-period-recycle-bin, and 125 gives multi-meal.
                string reason = previousVersion < 120 ? "meal-period-recycle-bin" : "multi-meal";
                string migrationBackup = Path.Combine(backupDirectory,
                    $"menu-assistant-before-v1.1.8-{reason}-{DateTime.Now:yyyyMMddHHmmss}.db");
                File.Copy(DatabasePath, migrationBackup, false);
            }
            await using var setup = new SqliteConnection(ConnectionString);
            // Core counts are captured only when an existing database is being upgraded, so a new
            // or already current database skips the later comparison.
            await setup.OpenAsync();
            (long, long, long)? countsBefore = createdOrEmpty || previousVersion >= CurrentSchemaVersion ? null : await GetCoreDataCountsAsync(setup);
            // IF NOT EXISTS leaves existing tables untouched, so columns added after a table was
            // first created must come from the Ensure calls that follow.
            await ExecuteAsync(setup, """
CREATE TABLE IF NOT EXISTS Menus(Id TEXT PRIMARY KEY, Name TEXT NOT NULL, MenuType INTEGER NOT NULL, CustomerName TEXT, Location TEXT, GuestCount INTEGER, PriceMode INTEGER, TotalPrice REAL, PricePerPerson REAL, MealCount INTEGER, UseDate TEXT NULL, UseTime TEXT, Notes TEXT, CreatedAt TEXT, UpdatedAt TEXT, IsTemplate INTEGER, IsArchived INTEGER, IsCompleted INTEGER);
CREATE TABLE IF NOT EXISTS MenuDishes(Id TEXT PRIMARY KEY, MenuId TEXT NOT NULL, Category TEXT, DishName TEXT, SortOrder INTEGER, Quantity REAL, Unit TEXT, Notes TEXT, Annotation TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS TeamGroups(Id TEXT PRIMARY KEY, TeamName TEXT, GuestCount INTEGER, TotalMealCount INTEGER, StartDate TEXT NULL, EndDate TEXT NULL, Contact TEXT, Notes TEXT, CreatedAt TEXT, UpdatedAt TEXT);
CREATE TABLE IF NOT EXISTS TeamMeals(Id TEXT PRIMARY KEY, TeamMenuGroupId TEXT, MealIndex INTEGER, MealType TEXT, UseDate TEXT NULL, UseTime TEXT, Location TEXT, TotalPrice REAL, PricePerPerson REAL, Notes TEXT, IsCompleted INTEGER);
CREATE TABLE IF NOT EXISTS TeamMealDishes(Id TEXT PRIMARY KEY, TeamMealId TEXT NOT NULL, Category TEXT, DishName TEXT, SortOrder INTEGER, Quantity REAL, Unit TEXT, Notes TEXT, Annotation TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS MenuRecentActions(Id TEXT PRIMARY KEY, MenuId TEXT NOT NULL, ActionType INTEGER NOT NULL, OccurredAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS MenuFavorites(MenuId TEXT PRIMARY KEY, CreatedAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS CommonNotes(Id TEXT PRIMARY KEY, Content TEXT NOT NULL, UsageCount INTEGER NOT NULL, LastUsedAt TEXT NULL, IsFavorite INTEGER NOT NULL, IsEnabled INTEGER NOT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS MenuDrafts(MenuId TEXT PRIMARY KEY, Payload TEXT NOT NULL, SavedAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS DishCatalog(Id TEXT PRIMARY KEY, Name TEXT, Category TEXT, Unit TEXT, Notes TEXT, IsEnabled INTEGER, MainIngredients TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS DishUsage(Name TEXT PRIMARY KEY, UsageCount INTEGER NOT NULL, LastUsedAt TEXT NULL);
CREATE TABLE IF NOT EXISTS CustomerPreferences(Id TEXT PRIMARY KEY, Name TEXT NOT NULL COLLATE NOCASE UNIQUE, Preference TEXT, Notes TEXT, UpdatedAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS MenuTypeRules(Id TEXT PRIMARY KEY, MenuType INTEGER NOT NULL, Keywords TEXT NOT NULL, IsEnabled INTEGER NOT NULL, Priority INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS MenuRules(Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Category INTEGER NOT NULL, IsEnabled INTEGER NOT NULL, MatchContent TEXT NOT NULL, MatchMode INTEGER NOT NULL, Action INTEGER NOT NULL, Priority INTEGER NOT NULL, UpdatedAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS MenuRuleHitLogs(Id TEXT PRIMARY KEY, RuleId TEXT NOT NULL, RuleName TEXT NOT NULL, Input TEXT NOT NULL, Result TEXT NOT NULL, MatchedAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ContinuityGroups(Id TEXT PRIMARY KEY, DisplayName TEXT NOT NULL UNIQUE, CustomerName TEXT NULL, CreatedAt TEXT NOT NULL, LastUsedAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS MenuContinuityLinks(MenuId TEXT PRIMARY KEY, ContinuityId TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS MenuMealPlans(Id TEXT PRIMARY KEY, MenuId TEXT NOT NULL, MealIndex INTEGER NOT NULL, MealPeriod TEXT NOT NULL, RawMenuText TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS RecycleBinItems(Id TEXT PRIMARY KEY, ItemKind INTEGER NOT NULL, OriginalId TEXT NOT NULL, Name TEXT NOT NULL, MenuText TEXT NOT NULL, Payload TEXT NOT NULL, DeletedAt TEXT NOT NULL, DeletedDevice TEXT NOT NULL DEFAULT '', DeleteReason TEXT NOT NULL DEFAULT '', RestoredAt TEXT NULL);
CREATE TABLE IF NOT EXISTS MenuSettings(SettingKey TEXT PRIMARY KEY, SettingValue TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS WorkspaceSyncItems(Id TEXT PRIMARY KEY, Category TEXT NOT NULL, Payload TEXT NOT NULL, UpdatedAt TEXT NOT NULL, DeviceId TEXT NOT NULL, IsDeleted INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS IX_WorkspaceSyncItems_CategoryUpdated ON WorkspaceSyncItems(Category,UpdatedAt);
""");
            // The backfill and indexes below reference columns that this CREATE TABLE text lacks,
            // such as EscortGuestCount, MealPeriod and MenuNumber, so they depend on these column
            // checks running first.
            await EnsureMenuWorkspaceColumnsAsync(setup);
            await EnsureMenuDishAnnotationColumnsAsync(setup);
            await EnsureMenuMealPlanColumnsAsync(setup);
            // Copies escort details from the parent menu into meal plans that have none. A plan
            // with EscortGuestCount 0 under a menu with 3 takes 3 and the menu's location, while
            // plans already above 0 are kept.
            if (previousVersion < 132)
                await ExecuteAsync(setup, """
UPDATE MenuMealPlans SET
EscortLocation=COALESCE((SELECT EscortLocation FROM Menus WHERE Menus.Id=MenuMealPlans.MenuId),''),
EscortGuestCount=COALESCE((SELECT EscortGuestCount FROM Menus WHERE Menus.Id=MenuMealPlans.MenuId),0)
WHERE COALESCE(EscortGuestCount,0)=0 AND COALESCE((SELECT EscortGuestCount FROM Menus WHERE Menus.Id=MenuMealPlans.MenuId),0)>0
""");
            await EnsureDishCatalogColumnsAsync(setup);
            await EnsureRecycleBinColumnsAsync(setup);
            await ExecuteAsync(setup, """
CREATE INDEX IF NOT EXISTS IX_Menus_TemplateArchivedUpdated ON Menus(IsTemplate,IsArchived,UpdatedAt DESC);
CREATE INDEX IF NOT EXISTS IX_Menus_UseDateMealRoom ON Menus(UseDate,MealPeriod,MenuNumber,IsTemplate,IsArchived);
CREATE INDEX IF NOT EXISTS IX_MenuDishes_MenuDishName ON MenuDishes(MenuId,DishName COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS IX_MenuDishes_DishName ON MenuDishes(DishName COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS IX_DishCatalog_NameCategoryIngredients ON DishCatalog(Name COLLATE NOCASE,Category COLLATE NOCASE,MainIngredients COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS IX_MenuRecentActions_MenuTime ON MenuRecentActions(MenuId,OccurredAt DESC);
CREATE INDEX IF NOT EXISTS IX_TeamMeals_GroupMealIndex ON TeamMeals(TeamMenuGroupId,MealIndex);
""");
            // Each gate runs once per upgrade. For example, a database at 125 runs the recycle-bin
            // backfill and the numbering and body-metadata steps but skips meal-period
            // normalization.
            if (previousVersion < 126) await BackfillRecycleBinSyncItemsAsync(setup);
            if (previousVersion < 119) await NormalizeMealPeriodsAsync(setup);
            if (previousVersion < 129) await MigrateLegacyNumberingRulesAsync(setup);
            if (previousVersion < 132) await MigrateMenuBodyMetadataAsync(setup);
            // Seeding and purging run on every start, not only on upgrades, and the purge is
            // judged against local time.
            await SeedBuiltInRecognitionRulesAsync(setup);
            await SeedMenuTypeRulesAsync(setup);
            await PurgeExpiredRecycleBinItemsAsync(setup, DateTime.Now);
            if (countsBefore is { } before)
            {
                (long, long, long) countsAfter = await GetCoreDataCountsAsync(setup);
                // A mismatch throws before user_version is written, so the database keeps its old
                // version and the backup made above remains.
                if (before != countsAfter) throw new InvalidOperationException("数据库迁移校验失败：现有菜单、顾客或菜品数据数量发生变化。");
            }
            await using var command = setup.CreateCommand();
            // Stamping the version last, in its own immediate transaction, marks the upgrade
            // complete only after every earlier step has succeeded.
            command.CommandText = $"BEGIN IMMEDIATE; PRAGMA user_version={CurrentSchemaVersion}; COMMIT;";
            await command.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            // The wrapper keeps the original exception as InnerException for callers.
            logService.Error("菜单助手：数据库初始化失败", ex);
            throw new InvalidOperationException("菜单助手数据库无法初始化。", ex);
        }
    }
}

using Microsoft.Data.Sqlite;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed partial class MenuAssistantService(IModulePathService paths, ILogService log) : IMenuAssistantService
{
    private readonly IModulePathService modulePathService = paths;
    private readonly ILogService logService = log;
    private const int CurrentSchemaVersion = 132;
    private const string MenuColumns = "Id,Name,MenuType,CustomerName,Location,GuestCount,PriceMode,TotalPrice,PricePerPerson,MealCount,UseDate,UseTime,Notes,CreatedAt,UpdatedAt,IsTemplate,IsArchived,IsCompleted,MenuNumber,TableCount,MealPeriod,RawHeader,CustomerPreference,InternalNotes,RawMenuText,TeamName,BookingPerson,UnifiedNotes,HasEscortMeal,EscortLocation,EscortGuestCount,ShowMealStandardOnOutput,CustomerId,IsUndatedPreplan,ActualMealStandard";
    private string DataDirectory => modulePathService.GetDataDirectory("MenuAssistant");

    /// <summary>
    /// When the application runs from a base directory containing that segment, backups go to a
    /// fixed folder. Otherwise the module path service decides.
    /// </summary>
    private string DataBackupDirectory => AppContext.BaseDirectory.Contains(@"\部署安装目录\", StringComparison.OrdinalIgnoreCase)
        ? Path.Combine(@"D:\自用软件\备份目录\TORRAVIA", "MenuAssistantData")
        : modulePathService.GetBackupDirectory("MenuAssistant");

    private string DatabasePath => Path.Combine(DataDirectory, "menu-assistant.db");

    private string LegacyDatabasePath => Path.Combine(modulePathService.GetModuleRoot("MenuAssistant"), "Data", "menu-assistant.db");
    /// <summary>
    /// With pooling off, the database file is released as soon as each connection is disposed.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString();
    private void MigrateLegacyDatabaseIfNeeded()
    {
        // Copy only when the new database is absent, the two paths really differ, and a legacy
        // file exists. The legacy file is left in place, so this runs at most once per data
        // directory.
        if (File.Exists(DatabasePath) || Path.GetFullPath(DatabasePath).Equals(Path.GetFullPath(LegacyDatabasePath), StringComparison.OrdinalIgnoreCase) || !File.Exists(LegacyDatabasePath)) return;
        File.Copy(LegacyDatabasePath, DatabasePath);
        logService.Information($"菜单助手数据库已从旧路径安全复制到：{DatabasePath}；旧数据库保留在：{LegacyDatabasePath}");
    }

    public async Task InitializeAsync()
    {
        MigrateLegacyDatabaseIfNeeded();
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(Path.Combine(DataDirectory, "AppImages"));
        await using var db = new SqliteConnection(ConnectionString);
        await db.OpenAsync();
        // CREATE TABLE IF NOT EXISTS never alters a table that already exists. Older databases
        // therefore get their later columns from the EnsureColumn calls below. user_version is
        // rewritten on every start.
        await ExecuteAsync(db, "PRAGMA journal_mode=WAL;CREATE TABLE IF NOT EXISTS Menus(Id TEXT PRIMARY KEY,Name TEXT,MenuType INTEGER,CustomerName TEXT,Location TEXT,GuestCount INTEGER,PriceMode INTEGER,TotalPrice DECIMAL,PricePerPerson DECIMAL,MealCount INTEGER,UseDate DATETIME,UseTime TEXT,Notes TEXT,CreatedAt DATETIME,UpdatedAt DATETIME,IsTemplate INTEGER,IsArchived INTEGER,IsCompleted INTEGER DEFAULT 0,MenuNumber TEXT,TableCount INTEGER,MealPeriod TEXT,RawHeader TEXT,CustomerPreference TEXT,InternalNotes TEXT,RawMenuText TEXT,TeamName TEXT,BookingPerson TEXT,UnifiedNotes TEXT,HasEscortMeal INTEGER DEFAULT 0,EscortLocation TEXT,EscortGuestCount INTEGER,ShowMealStandardOnOutput INTEGER DEFAULT 0,CustomerId TEXT,IsUndatedPreplan INTEGER DEFAULT 0,ActualMealStandard DECIMAL);CREATE TABLE IF NOT EXISTS MenuDishes(Id TEXT PRIMARY KEY,MenuId TEXT,DishName TEXT,CustomName TEXT,UnitPrice DECIMAL,Quantity REAL,Unit TEXT,TotalPrice DECIMAL,PriceUnit TEXT,Category TEXT,SortOrder INTEGER,DishKind TEXT,Source TEXT DEFAULT 'standard',OriginalMatchedText TEXT,ComboGroup TEXT,ChoiceGroup TEXT,IsOptionalDish INTEGER DEFAULT 0,FOREIGN KEY(MenuId) REFERENCES Menus(Id) ON DELETE CASCADE);CREATE TABLE IF NOT EXISTS MenuMealPlans(Id TEXT PRIMARY KEY,MenuId TEXT,MealIndex INTEGER,UseDate DATETIME,MealPeriod TEXT,TimeText TEXT,GuestCount INTEGER,Region TEXT,TableCount INTEGER,RawMenuText TEXT,Notes TEXT,PriceMode INTEGER,TotalPrice DECIMAL,PricePerPerson DECIMAL,Location TEXT,GuestCountDefaulted INTEGER DEFAULT 0,FOREIGN KEY(MenuId) REFERENCES Menus(Id) ON DELETE CASCADE);CREATE TABLE IF NOT EXISTS MealStandardCache(Id TEXT PRIMARY KEY,MealStandardKey TEXT,SourceMenuId TEXT,NormalizedSnapshot TEXT,DateValidityFlag INTEGER DEFAULT 0,ApprovedByGm INTEGER DEFAULT 0,ApprovedBy TEXT,ApprovedAt DATETIME);CREATE TABLE IF NOT EXISTS MenuUsageLog(Id TEXT PRIMARY KEY,TemplateMenuId TEXT,GeneratedMenuId TEXT,CrudeOilMenuId TEXT,MenuPackageSnapshotId TEXT,BomSnapshotId TEXT,LetterOutputId TEXT,MenuSizeCode TEXT,NormalizedMenuSnapshot TEXT,SourceMealPlanId TEXT,CreatedAt DATETIME NOT NULL,FOREIGN KEY(TemplateMenuId) REFERENCES Menus(Id) ON DELETE SET NULL);CREATE TABLE IF NOT EXISTS DishMaster(Id TEXT PRIMARY KEY,DishCode TEXT,CanonicalName TEXT NOT NULL,DishType TEXT,OfficialLifecycleStatus TEXT NOT NULL,BaseUnit TEXT,SingleServingWeightGram REAL,MaxPortionQuantity REAL,CanFraction INTEGER NOT NULL,OutputNameForCustomer TEXT,OutputNameForInternal TEXT,OutputNameForProcurement TEXT,EffectiveCost DECIMAL,CostSource TEXT,CostEffectiveDate TEXT,IsActive INTEGER NOT NULL,TextMatchingOnly INTEGER NOT NULL,SourceDish TEXT,CreatedAt DATETIME NOT NULL);CREATE TABLE IF NOT EXISTS DishRelation(Id TEXT PRIMARY KEY,DishA TEXT NOT NULL,DishB TEXT NOT NULL,RelationType TEXT NOT NULL,Strength REAL NOT NULL,SuggestedPairWeight REAL NOT NULL,Evidence TEXT,CanAutoUse INTEGER NOT NULL);CREATE TABLE IF NOT EXISTS PairingRule(Id TEXT PRIMARY KEY,TriggerDish TEXT NOT NULL,PairedDish TEXT NOT NULL,RecommendationType TEXT NOT NULL,Priority TEXT NOT NULL,Reason TEXT,SourceMenuOrTable TEXT,CanMapToDish INTEGER NOT NULL,RescueExistingMenu INTEGER NOT NULL,Territory TEXT,EndTime TEXT);CREATE TABLE IF NOT EXISTS HistoricalMenuRecipe(Id TEXT PRIMARY KEY,SourceMenuName TEXT,DataRegion TEXT,MealStandard DECIMAL,MealType TEXT,GuestBand TEXT,DishName TEXT,DishRatio DECIMAL,PricePerMeal DECIMAL,OfficialDishName TEXT,MappingStatus TEXT NOT NULL,OfficialDishId TEXT,EvidenceSource TEXT,SourceSheetName TEXT,SourceRange TEXT,OriginalText TEXT,ParseConfidence REAL,CanUseAsRule INTEGER NOT NULL,Notes TEXT);CREATE TABLE IF NOT EXISTS BomRuleAction(Id TEXT PRIMARY KEY,SourceDishName TEXT NOT NULL,ActionType TEXT NOT NULL,TargetDishNameOrBom TEXT NOT NULL,OfficialDishId TEXT,Quantity REAL,QuantityUnit TEXT,WeightGram REAL,StepOrAppliesTo TEXT,IsStandardDish INTEGER NOT NULL,EvidenceSource TEXT,Confidence REAL NOT NULL,Notes TEXT);CREATE TABLE IF NOT EXISTS BomRecipeHeader(Id TEXT PRIMARY KEY,RecipeCode TEXT NOT NULL,RecipeName TEXT NOT NULL,RecipeType TEXT NOT NULL,BaseQuantity REAL,BaseUnit TEXT,ServingSize REAL,ApplicableSceneTags TEXT,ApplicableForm TEXT,Version INTEGER,RecommendedCost DECIMAL);CREATE TABLE IF NOT EXISTS BomRecipeItem(Id TEXT PRIMARY KEY,RecipeId TEXT NOT NULL,PlaceholderCode TEXT NOT NULL,ItemType TEXT NOT NULL,DefaultQuantity REAL,Unit TEXT,IsOptional INTEGER NOT NULL,IsBaseStapleOrBread INTEGER NOT NULL,PriceSource TEXT,PriceSourceId TEXT);CREATE TABLE IF NOT EXISTS TemplateRecommendation(Id TEXT PRIMARY KEY,SourceMenuName TEXT,DishName TEXT,FinalRatio DECIMAL,Count INTEGER,RankInMenu INTEGER,MenuType TEXT,MaxRankInMenuType INTEGER,EstimatedMealStandard DECIMAL,MainPath TEXT,OutputPath TEXT);CREATE TABLE IF NOT EXISTS LlmRecipeValidation(Id TEXT PRIMARY KEY,RecipeId TEXT NOT NULL,OverallScore REAL NOT NULL,NameRatioConsistency INTEGER NOT NULL,FunctionMatch INTEGER NOT NULL,SourceTraceable INTEGER NOT NULL,CookingFeasibility INTEGER NOT NULL,DuplicateOrConflict INTEGER NOT NULL,NeedsHumanReview INTEGER NOT NULL,IssueText TEXT,SuggestionText TEXT);CREATE TABLE IF NOT EXISTS LlmPairRuleValidation(Id TEXT PRIMARY KEY,PairRuleId TEXT NOT NULL,TriggerDishRatio REAL,PairDishRatio REAL,StrongCombo INTEGER NOT NULL,SuitableMealStandard TEXT,CanSubstituteWith TEXT,RiskText TEXT,FinalSuggestedPair TEXT,PairWeight REAL NOT NULL,Confidence TEXT,NeedsHumanReview INTEGER NOT NULL);CREATE TABLE IF NOT EXISTS StagingImportBatch(Id TEXT PRIMARY KEY,WorkbookPath TEXT NOT NULL,ImportedAt DATETIME NOT NULL,ToolVersion TEXT);CREATE TABLE IF NOT EXISTS StagingSheetRow(Id TEXT PRIMARY KEY,BatchId TEXT NOT NULL,SourceSheetName TEXT NOT NULL,RowIndex INTEGER NOT NULL,RowData TEXT NOT NULL);CREATE TABLE IF NOT EXISTS StagingImportLog(Id TEXT PRIMARY KEY,BatchId TEXT NOT NULL,Level TEXT NOT NULL,Source TEXT,Message TEXT NOT NULL,RawContent TEXT,TimestampUtc DATETIME NOT NULL,ResolvedAt DATETIME);CREATE TABLE IF NOT EXISTS MenuDishFunctionTags(Id TEXT PRIMARY KEY,MenuId TEXT NOT NULL,DishId TEXT NOT NULL,DishNameSnapshot TEXT NOT NULL,CurrentCostPriceSnapshot DECIMAL,LatestCostPriceSnapshot DECIMAL,PriceSource TEXT NOT NULL,ServingSize REAL,Unit TEXT,AddedManually INTEGER NOT NULL,Notes TEXT,FOREIGN KEY(MenuId) REFERENCES Menus(Id) ON DELETE CASCADE);CREATE TABLE IF NOT EXISTS MenuDishCoreFunctionTags(Id TEXT PRIMARY KEY,MenuId TEXT NOT NULL,DishId TEXT NOT NULL,TagCode TEXT NOT NULL,IsPrimary INTEGER NOT NULL,IsManual INTEGER NOT NULL,FOREIGN KEY(MenuId) REFERENCES Menus(Id) ON DELETE CASCADE);CREATE TABLE IF NOT EXISTS MenuDishFunctionRoles(Id TEXT PRIMARY KEY,MenuId TEXT NOT NULL,DishId TEXT NOT NULL,RoleCode TEXT NOT NULL,IsPrimary INTEGER NOT NULL,Strength REAL,ReasonCode TEXT,IsRequired INTEGER NOT NULL,IsManualOverride INTEGER NOT NULL,FOREIGN KEY(MenuId) REFERENCES Menus(Id) ON DELETE CASCADE);CREATE TABLE IF NOT EXISTS MenuStructureAnalysis(Id TEXT PRIMARY KEY,MenuId TEXT NOT NULL,MaleTendencyScore REAL NOT NULL,MealStandard DECIMAL,MenuSize TEXT NOT NULL,HasMainCourse INTEGER NOT NULL,CookMethodAuto TEXT,IsLlmSupplemented INTEGER NOT NULL,AnalysisDetail TEXT,FOREIGN KEY(MenuId) REFERENCES Menus(Id) ON DELETE CASCADE);PRAGMA user_version=" + CurrentSchemaVersion);
        // Customers is created only when it is missing, so an existing table and its rows are
        // never touched.
        if (!await HasTable(db, "Customers")) await ExecuteAsync(db, "CREATE TABLE Customers(Id TEXT PRIMARY KEY,Name TEXT NOT NULL,ShortNamesJson TEXT,BookingPerson TEXT,Phone TEXT,PreferenceSummary TEXT,Notes TEXT,AvatarPath TEXT,IsArchived INTEGER NOT NULL,CreatedAt DATETIME NOT NULL,UpdatedAt DATETIME NOT NULL)");
        // This table must exist before MigrateFavoritesToMenuFavoritesIfNeeded runs. ON DELETE
        // CASCADE removes a favourite together with its menu.
        await ExecuteAsync(db, "CREATE TABLE IF NOT EXISTS MenuFavorites(MenuId TEXT PRIMARY KEY,CreatedAt DATETIME NOT NULL,FOREIGN KEY(MenuId) REFERENCES Menus(Id) ON DELETE CASCADE);");
        await EnsureColumn(db, "MenuMealPlans", "CoolProportion", "REAL");
        await EnsureColumn(db, "MenuMealPlans", "StapleProportion", "REAL");
        await EnsureColumn(db, "MenuMealPlans", "CustomName", "TEXT");
        await EnsureColumn(db, "MenuMealPlans", "ResolvedLocation", "TEXT");
        await EnsureColumn(db, "MenuMealPlans", "TeamName", "TEXT");
        await EnsureColumn(db, "UserProfile", "BusinessPhone", "TEXT");
        await EnsureColumn(db, "Menus", "CustomerId", "TEXT");
        await EnsureColumn(db, "Menus", "IsUndatedPreplan", "INTEGER DEFAULT 0");
        await EnsureColumn(db, "Menus", "ActualMealStandard", "DECIMAL");
        await ExecuteAsync(db, "CREATE TABLE IF NOT EXISTS UserProfile(Id TEXT PRIMARY KEY,Nickname TEXT,Position TEXT,BusinessPhone TEXT,IsFavorite INTEGER,UsageCount INTEGER,LastUsedAt DATETIME)");
        await EnsureColumn(db, "MenuDishes", "Source", "TEXT DEFAULT 'standard'");
        // Favourites are migrated only after MenuFavorites has been created above.
        await MigrateFavoritesToMenuFavoritesIfNeeded(db);
        await EnsureColumn(db, "MenuDishes", "OriginalMatchedText", "TEXT");
        await EnsureColumn(db, "MenuDishFunctionTags", "LatestCostPriceSnapshot", "DECIMAL");
        await EnsureColumn(db, "MenuDishFunctionRoles", "RoleCode", "TEXT");
        await EnsureColumn(db, "MenuDishFunctionRoles", "IsPrimary", "INTEGER");
        await EnsureColumn(db, "MenuDishFunctionRoles", "Strength", "REAL");
        await EnsureColumn(db, "MenuDishFunctionRoles", "ReasonCode", "TEXT");
        await EnsureColumn(db, "MenuDishFunctionRoles", "IsRequired", "INTEGER");
        await EnsureColumn(db, "MenuDishFunctionRoles", "IsManualOverride", "INTEGER");
        await EnsureColumn(db, "Menus", "MenuNumber", "TEXT");
        await EnsureColumn(db, "Menus", "TableCount", "INTEGER");
        await EnsureColumn(db, "Menus", "MealPeriod", "TEXT");
        await EnsureColumn(db, "Menus", "RawHeader", "TEXT");
        await EnsureColumn(db, "Menus", "CustomerPreference", "TEXT");
        await EnsureColumn(db, "Menus", "InternalNotes", "TEXT");
        await EnsureColumn(db, "Menus", "RawMenuText", "TEXT");
        await EnsureColumn(db, "Menus", "TeamName", "TEXT");
        await EnsureColumn(db, "Menus", "BookingPerson", "TEXT");
        await EnsureColumn(db, "Menus", "UnifiedNotes", "TEXT");
        await EnsureColumn(db, "Menus", "HasEscortMeal", "INTEGER DEFAULT 0");
        await EnsureColumn(db, "Menus", "EscortLocation", "TEXT");
        await EnsureColumn(db, "Menus", "EscortGuestCount", "INTEGER");
        await EnsureColumn(db, "Menus", "ShowMealStandardOnOutput", "INTEGER DEFAULT 0");
        await EnsureColumn(db, "Menus", "IsCompleted", "INTEGER DEFAULT 0");
        await EnsureColumn(db, "MenuDishes", "DishKind", "TEXT");
        await EnsureColumn(db, "MenuDishes", "ComboGroup", "TEXT");
        await EnsureColumn(db, "MenuDishes", "ChoiceGroup", "TEXT");
        await EnsureColumn(db, "MenuDishes", "IsOptionalDish", "INTEGER DEFAULT 0");
        // Cleanup runs last, after every column it may read has been ensured.
        await CleanupLegacyStarterMenusAsync(db);
    }

    public async Task<DashboardSummary> GetDashboardAsync(DateTime date)
    {
        // The dashboard counts only non-template, non-archived menus.
        var menus = await GetMenusAsync(false);
        var current = menus.Where(x => IsDate(x.UseDate, date)).ToList();
        var week = menus.Count(x => isweek(x.UseDate));
        var month = menus.Count(x => x.UseDate?.Month == date.Month && x.UseDate?.Year == date.Year);
        // This is the most frequent per-person price. GroupBy keeps first-seen order and
        // OrderByDescending is stable, so a tie goes to the price of the most recently updated
        // menu. It is null when no menu has a price.
        var price = menus.Where(x => x.PricePerPerson.HasValue).GroupBy(x => x.PricePerPerson).OrderByDescending(x => x.Count()).FirstOrDefault()?.Key;
        // Unlike the price, every menu takes part here, and the result is null only when there are
        // no menus at all.
        var guests = menus.GroupBy(x => x.GuestCount).OrderByDescending(x => x.Count()).FirstOrDefault()?.Key;
        var common = menus.OrderByDescending(x => x.UsageCount).FirstOrDefault()?.Name ?? string.Empty;
        // A window of 1 gives reminders for today and tomorrow.
        var reminders = await GetRemindersAsync(date, 1);
        // The money total for the day takes TotalPrice first, then PricePerPerson × GuestCount,
        // then 0. For example, no total with 20 guests at 88 gives 1760.
        return new(current.Count, current.Sum(x => x.GuestCount), current.Sum(x => x.TotalPrice ?? x.PricePerPerson * x.GuestCount ?? 0), reminders.Count, week, month, price, guests, common);

        static bool IsDate(DateTime? value, DateTime day) => value?.Date == day.Date;
        // This counts a rolling seven days from `date` through `date`+6 inclusive, not a calendar
        // week. Menus with no date are never counted.
        bool isweek(DateTime? value) => value.HasValue && (value.Value.Date - date.Date).TotalDays is >= 0 and <= 6;
    }

    public async Task<IReadOnlyList<MenuRecord>> GetMenusAsync(bool templates, MenuType? type = null)
    {
        // Every read runs the full initialisation first, so schema creation and column checks
        // repeat on each call.
        await InitializeAsync();
        await using var db = new SqliteConnection(ConnectionString); await db.OpenAsync();
        await using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT Id,Name,MenuType,CustomerName,Location,GuestCount,PriceMode,TotalPrice,PricePerPerson,MealCount,UseDate,UseTime,Notes,CreatedAt,UpdatedAt,IsTemplate,IsArchived,IsCompleted,MenuNumber,TableCount,MealPeriod,RawHeader,CustomerPreference,InternalNotes,RawMenuText,TeamName,BookingPerson,UnifiedNotes,HasEscortMeal,EscortLocation,EscortGuestCount,ShowMealStandardOnOutput,CustomerId,IsUndatedPreplan,ActualMealStandard FROM Menus WHERE IsTemplate=$template AND IsArchived=0" + (type is null ? "" : " AND MenuType=$type") + " ORDER BY UpdatedAt DESC";
        cmd.Parameters.AddWithValue("$template", templates ? 1 : 0);
        if (type is not null) cmd.Parameters.AddWithValue("$type", (int)type);
        var menus = new List<MenuRecord>(); await using var r = await cmd.ExecuteReaderAsync(); while (await r.ReadAsync()) menus.Add(ReadMenu(r));
        // Dishes, meal plans, usage and continuity are loaded one menu at a time on the same open
        // connection, so cost grows with the number of menus.
        foreach (var menu in menus) { menu.Dishes = (await GetDishesAsync(db,"MenuDishes","MenuId",menu.Id)).ToList(); menu.MealPlans = (await GetMealPlansAsync(db, menu.Id)).ToList(); await PopulateUsageAsync(db,menu); await PopulateContinuityAsync(db,menu); }
        return menus;
    }

    public async Task<IReadOnlyList<MenuRecord>> GetFavoriteMenusAsync(int maximum = 10)
    {
        await InitializeAsync();
        await using var db = new SqliteConnection(ConnectionString); await db.OpenAsync();
        var templates = await GetMenusAsync(true);
        var formal = await GetMenusAsync(false);
        // Templates and formal menus are merged before filtering. Ties on UsageCount fall to the
        // most recent LastUsedAt, and at most `maximum` menus are returned.
        return templates.Concat(formal).Where(x => x.IsFavorite).OrderByDescending(x => x.UsageCount).ThenByDescending(x => x.LastUsedAt).Take(maximum).ToList();
    }

    public async Task SetFavoriteAsync(Guid menuId, bool favorite)
    {
        await InitializeAsync();
        await using var db = new SqliteConnection(ConnectionString); await db.OpenAsync();
        // Favouriting twice is a no-op, and the first CreatedAt is kept. Unfavouriting a menu that
        // is not a favourite deletes nothing.
        if (favorite)
            await ExecuteAsync(db, "INSERT OR IGNORE INTO MenuFavorites VALUES($id,$time)", ("$id", menuId.ToString()), ("$time", DateTime.Now.ToString("O")));
        else
            await ExecuteAsync(db, "DELETE FROM MenuFavorites WHERE MenuId=$id", ("$id", menuId.ToString()));
    }

    public async Task<IReadOnlyList<MenuRecord>> SearchAsync(MenuSearchQuery q)
    {
        var today = DateTime.Today;
        // The cutoff is counted back from today, not from q.UseDate. The All scope adds no date
        // predicate at all.
        var earliest = q.DateScope switch
        {
            MenuDateScope.RecentThreeMonths => today.AddMonths(-3),
            MenuDateScope.RecentYear => today.AddYears(-1),
            _ => DateTime.MinValue,
        };
        await InitializeAsync();
        await using var db = new SqliteConnection(ConnectionString); await db.OpenAsync(); await using var cmd = db.CreateCommand();
        var predicates = new List<string> { "IsArchived=0" };
        // Menus without a UseDate stay in every scoped search. Only dated menus before the cutoff
        // are dropped.
        if (q.DateScope != MenuDateScope.All) { predicates.Add("(UseDate IS NULL OR date(UseDate)>=date($earliest))"); Add(cmd, ("$earliest", earliest.ToString("yyyy-MM-dd"))); }
        if (q.MenuType is not null) { predicates.Add("MenuType=$type"); Add(cmd, ("$type", (int)q.MenuType)); }
        if (q.GuestCount is not null) { predicates.Add("(GuestCount=$guests OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND searchMeal.GuestCount=$guests))"); Add(cmd, ("$guests", q.GuestCount)); }
        if (q.MealCount is not null) { predicates.Add("MealCount=$meals"); Add(cmd, ("$meals", q.MealCount)); }
        if (q.UseDate is not null) { predicates.Add("(date(UseDate)=date($useDate) OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND date(searchMeal.UseDate)=date($useDate)))"); Add(cmd, ("$useDate", q.UseDate.Value.ToString("yyyy-MM-dd"))); }
        // The text is trimmed and wrapped in % so it matches anywhere in the field.
        if (!string.IsNullOrWhiteSpace(q.Location)) { predicates.Add("Location LIKE $location"); Add(cmd, ("$location", $"%{q.Location.Trim()}%")); }
        if (!string.IsNullOrWhiteSpace(q.Keyword)) { predicates.Add("(Name LIKE $keyword OR CustomerName LIKE $keyword OR TeamName LIKE $keyword OR BookingPerson LIKE $keyword OR Notes LIKE $keyword OR RawMenuText LIKE $keyword OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND searchMeal.RawMenuText LIKE $keyword))"); Add(cmd, ("$keyword", $"%{q.Keyword.Trim()}%")); }
        if (!string.IsNullOrWhiteSpace(q.DishName)) { predicates.Add("(EXISTS (SELECT 1 FROM MenuDishes searchDish WHERE searchDish.MenuId=Menus.Id AND searchDish.DishName LIKE $dish) OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND searchMeal.RawMenuText LIKE $dish))"); Add(cmd, ("$dish", $"%{q.DishName.Trim()}%")); }
        // A total matches within ±1. When TotalPrice is null, GuestCount × PricePerPerson stands
        // in for it. A meal plan matches on its own total, with null treated as 0.
        if (q.TotalPrice is not null) { predicates.Add("(ABS(COALESCE(TotalPrice, GuestCount * COALESCE(PricePerPerson,0)) - $total) <= 1 OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND ABS(COALESCE(searchMeal.TotalPrice,0)-$total)<=1))"); Add(cmd, ("$total", q.TotalPrice)); }
        // A per-person price matches within ±0.1. Without a stored value it is derived as
        // TotalPrice/GuestCount, and GuestCount=0 is turned into 0 so the division never runs on
        // zero.
        if (q.PricePerPerson is not null) { predicates.Add("ABS(COALESCE(PricePerPerson, CASE WHEN GuestCount=0 THEN 0 ELSE COALESCE(TotalPrice,0)/GuestCount END) - $perPerson) <= 0.1"); Add(cmd, ("$perPerson", q.PricePerPerson)); }
        // MenuColumns must keep the same order as the column list in GetMenusAsync, because
        // ReadMenu reads both result sets.
        cmd.CommandText = $"SELECT {MenuColumns} FROM Menus WHERE {string.Join(" AND ", predicates)} ORDER BY UpdatedAt DESC"; var menus = new List<MenuRecord>(); await using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) menus.Add(ReadMenu(r));
        foreach (var menu in menus) { menu.Dishes = (await GetDishesAsync(db, "MenuDishes", "MenuId", menu.Id)).ToList(); menu.MealPlans = (await GetMealPlansAsync(db, menu.Id)).ToList(); await PopulateUsageAsync(db, menu); await PopulateContinuityAsync(db,menu); }
        return menus;
    }

    public async Task<IReadOnlyList<ReminderItem>> GetRemindersAsync(DateTime date, int days)
    {
        var reminders = new List<ReminderItem>();
        foreach (var menu in (await GetMenusAsync(false)).Where(menu => !menu.IsCompleted))
        {
            // Menus with several meals and at least one meal plan are reminded per meal.
            // Single-meal menus, or menus with no plans, fall back to the menu date below.
            if (menu.MealCount > 1 && menu.MealPlans.Count > 0)
            {
                foreach (var meal in menu.MealPlans.Where(meal => IsReminderDate(meal.UseDate, date, days)).OrderBy(meal => meal.UseDate).ThenBy(meal => meal.MealIndex))
                {
                    // A meal with no guest count inherits the menu's guest count.
                    var guests = meal.GuestCount > 0 ? meal.GuestCount : menu.GuestCount;
                    var amount = meal.TotalPrice ?? menu.PricePerPerson;
                    // In per-person mode the amount is already a unit price. Otherwise it is
                    // divided by guests, for example 2000 / 25 = 80. With no guests or no amount
                    // it falls back to the menu's PricePerPerson.
                    var unit = menu.PriceMode == PriceMode.PerPerson ? amount : guests > 0 && amount.HasValue ? amount.Value / guests : menu.PricePerPerson;
                    // The label prefers TeamName, then CustomerName, then Location. UseDate is
                    // non-null here because IsReminderDate rejects null.
                    reminders.Add(new(menu.Id, $"{menu.Name} · 第{meal.MealIndex}/{menu.MealCount}餐 {meal.MealPeriod}", meal.UseDate!.Value, !string.IsNullOrWhiteSpace(menu.TeamName) ? menu.TeamName : string.IsNullOrWhiteSpace(menu.CustomerName) ? menu.Location : menu.CustomerName, guests, unit, (meal.UseDate.Value.Date - date.Date).Days));
                }
                // A multi-meal menu never also gets a menu-level reminder, even when none of its
                // meals fall in the window.
                continue;
            }
            if (IsReminderDate(menu.UseDate, date, days)) reminders.Add(new(menu.Id, menu.Name, menu.UseDate!.Value, string.IsNullOrWhiteSpace(menu.CustomerName) ? menu.Location : menu.CustomerName, menu.GuestCount, menu.PricePerPerson, (menu.UseDate.Value.Date - date.Date).Days));
        }
        return reminders;
    }

    private static bool IsReminderDate(DateTime? useDate, DateTime date, int days)
    {
        if (useDate is null) return false;
        var offset = (useDate.Value.Date - date.Date).Days;
        // A date qualifies only when it is 0 to 7 days ahead and within `days`, so a window larger
        // than 7 is capped at a week and a negative window matches nothing. For example, days=1
        // covers today and tomorrow, and a past date never qualifies.
        return offset is >= 0 and <= 7 && offset <= days;
    }
}

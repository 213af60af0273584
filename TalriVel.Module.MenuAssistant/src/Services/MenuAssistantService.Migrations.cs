using System.Collections.Generic;
using TalriVel.Module.MenuAssistant.Models;
using Microsoft.Data.Sqlite;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>菜单助手 SQLite 仓储实现。</summary>
public sealed partial class MenuAssistantService : IMenuAssistantService
{
    /// <summary>
    /// Opens a short-lived connection from ConnectionString and reads SQLite's user_version header
    /// integer; the null fallback yields 0 so the cast to long cannot fail on a null scalar.
    /// </summary>
    private long GetDatabaseVersion()
    {
        using SqliteConnection connection = new(ConnectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Passes each table name to ScalarLongAsync in turn and returns the results in the fixed order
    /// menus, customers, dishes.
    /// </summary>
    private static async Task<(long Menus, long Customers, long Dishes)> GetCoreDataCountsAsync(SqliteConnection connection)
    {
        long menus = await ScalarLongAsync(connection, "Menus");
        long customers = await ScalarLongAsync(connection, "CustomerPreferences");
        long dishes = await ScalarLongAsync(connection, "DishCatalog");
        return (menus, customers, dishes);
    }

    /// <summary>
    /// The cutoff is now minus ten days in round-trip "O" text, and SQLite compares it with
    /// DeletedAt as text, so rows are matched correctly only when DeletedAt is stored in that same
    /// format.
    /// </summary>
    private static async Task PurgeExpiredRecycleBinItemsAsync(SqliteConnection connection, DateTime now)
    {
        await ExecuteAsync(connection,
            "DELETE FROM RecycleBinItems WHERE DeletedAt < $cutoff",
            ("$cutoff", now.AddDays(-10).ToString("O")));
    }

    /// <summary>
    /// Copies seven dish fields into a new MenuDish; any property not listed here keeps the default
    /// from MenuDish's own initialiser.
    /// </summary>
    private static MenuDish CloneDish(MenuDish dish) => new()
    {
        Category = dish.Category,
        DishName = dish.DishName,
        SortOrder = dish.SortOrder,
        Quantity = dish.Quantity,
        Unit = dish.Unit,
        Notes = dish.Notes,
        Annotation = dish.Annotation,
    };

    /// <summary>
    /// Quantity of zero or less counts as 1 and TableCount below 1 counts as 1. If the dish name
    /// contains any of the three markers, the quantity is also multiplied by GuestCount, with a
    /// negative count clamped to 0. Example: quantity 2, 3 tables, 10 guests gives 2*10*3 = 60 with
    /// a marker and 2*3 = 6 without one.
    /// </summary>
    private static decimal CalculateServings(MenuRecord menu, MenuDish dish)
    {
        decimal quantity = dish.Quantity <= 0 ? 1 : dish.Quantity;
        int tables = Math.Max(1, menu.TableCount);
        if (dish.DishName.Contains("位上", StringComparison.Ordinal)
            || dish.DishName.Contains("各客", StringComparison.Ordinal)
            || dish.DishName.Contains("分餐", StringComparison.Ordinal))
            return quantity * Math.Max(0, menu.GuestCount) * tables;

        return quantity * tables;
    }

    /// <summary>
    /// Appends right on a new line unless right is blank or already appears in left (ordinal
    /// match); a blank left yields right alone. Example: "A" and "B" give "A" + newline + "B",
    /// while "AB" and "B" stay "AB".
    /// </summary>
    private static string MergeText(string left, string right)
    {
        if (!string.IsNullOrWhiteSpace(right) && !left.Contains(right, StringComparison.Ordinal))
            return string.IsNullOrWhiteSpace(left) ? right : left + Environment.NewLine + right;
        return left;
    }

    /// <summary>
    /// Column name is field 1 of each table_info row. Every added column is either nullable or NOT
    /// NULL with a default, because SQLite rejects adding a NOT NULL column without a default to an
    /// existing table.
    /// </summary>
    private static async Task EnsureMenuWorkspaceColumnsAsync(SqliteConnection connection)
    {
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        await using SqliteCommand pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(Menus)";
        await using SqliteDataReader reader = await pragma.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            columns.Add(reader.GetString(1));

        // The Where filter runs against the set filled above, so only names absent from Menus
        // reach the ALTER statement; running this a second time issues no statements.
        foreach ((string name, string type) in new[]
        {
            ("MenuNumber", "TEXT NOT NULL DEFAULT ''"),
            ("TableCount", "INTEGER NOT NULL DEFAULT 1"),
            ("MealPeriod", "TEXT NOT NULL DEFAULT ''"),
            ("RawHeader", "TEXT NOT NULL DEFAULT ''"),
            ("CustomerPreference", "TEXT NOT NULL DEFAULT ''"),
            ("InternalNotes", "TEXT NOT NULL DEFAULT ''"),
            ("RawMenuText", "TEXT NOT NULL DEFAULT ''"),
            ("TeamName", "TEXT NOT NULL DEFAULT ''"),
            ("BookingPerson", "TEXT NOT NULL DEFAULT ''"),
            ("UnifiedNotes", "TEXT NOT NULL DEFAULT ''"),
            ("HasEscortMeal", "INTEGER NOT NULL DEFAULT 0"),
            ("EscortLocation", "TEXT NOT NULL DEFAULT ''"),
            ("EscortGuestCount", "INTEGER NOT NULL DEFAULT 0"),
            ("ShowMealStandardOnOutput", "INTEGER NOT NULL DEFAULT 1"),
            ("CustomerId", "TEXT NULL"),
            ("IsUndatedPreplan", "INTEGER NOT NULL DEFAULT 0"),
            ("ActualMealStandard", "REAL NULL"),
        }.Where(x => !columns.Contains(x.Item1)))
            await ExecuteAsync(connection, $"ALTER TABLE Menus ADD COLUMN {name} {type}");
    }

    /// <summary>
    /// Applies the same missing-column check separately to both dish tables, giving each an
    /// Annotation column that defaults to empty text.
    /// </summary>
    private static async Task EnsureMenuDishAnnotationColumnsAsync(SqliteConnection connection)
    {
        foreach (string table in new[] { "MenuDishes", "TeamMealDishes" })
        {
            HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
            await using SqliteCommand pragma = connection.CreateCommand();
            pragma.CommandText = $"PRAGMA table_info({table})";
            await using SqliteDataReader reader = await pragma.ExecuteReaderAsync();
            while (await reader.ReadAsync()) columns.Add(reader.GetString(1));
            if (!columns.Contains("Annotation"))
                await ExecuteAsync(connection, $"ALTER TABLE {table} ADD COLUMN Annotation TEXT NOT NULL DEFAULT ''");
        }
    }

    /// <summary>
    /// Adds per-meal-plan date, guest count, price and escort columns; UseDate and TotalPrice stay
    /// nullable so existing plans get NULL rather than a made-up value.
    /// </summary>
    private static async Task EnsureMenuMealPlanColumnsAsync(SqliteConnection connection)
    {
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        await using SqliteCommand pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(MenuMealPlans)";
        await using SqliteDataReader reader = await pragma.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            columns.Add(reader.GetString(1));

        foreach ((string name, string type) in new[]
        {
            ("UseDate", "TEXT NULL"),
            ("GuestCount", "INTEGER NOT NULL DEFAULT 0"),
            ("TotalPrice", "REAL NULL"),
            ("EscortLocation", "TEXT NOT NULL DEFAULT ''"),
            ("EscortGuestCount", "INTEGER NOT NULL DEFAULT 0")
        }.Where(x => !columns.Contains(x.Item1)))
            await ExecuteAsync(connection, $"ALTER TABLE MenuMealPlans ADD COLUMN {name} {type}");
    }

    /// <summary>
    /// DishCatalog only needs MainIngredients; existing dishes get an empty string.
    /// </summary>
    private static async Task EnsureDishCatalogColumnsAsync(SqliteConnection connection)
    {
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        await using SqliteCommand pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(DishCatalog)";
        await using SqliteDataReader reader = await pragma.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            columns.Add(reader.GetString(1));
        if (!columns.Contains("MainIngredients"))
            await ExecuteAsync(connection, "ALTER TABLE DishCatalog ADD COLUMN MainIngredients TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// RestoredAt is nullable, so existing rows read as never restored, while the device and reason
    /// columns default to empty text.
    /// </summary>
    private static async Task EnsureRecycleBinColumnsAsync(SqliteConnection connection)
    {
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        await using SqliteCommand pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(RecycleBinItems)";
        await using SqliteDataReader reader = await pragma.ExecuteReaderAsync();
        while (await reader.ReadAsync()) columns.Add(reader.GetString(1));
        foreach ((string name, string type) in new[]
        {
            ("DeletedDevice", "TEXT NOT NULL DEFAULT ''"),
            ("DeleteReason", "TEXT NOT NULL DEFAULT ''"),
            ("RestoredAt", "TEXT NULL")
        }.Where(item => !columns.Contains(item.Item1)))
            await ExecuteAsync(connection, $"ALTER TABLE RecycleBinItems ADD COLUMN {name} {type}");
    }

    /// <summary>
    /// Every row is read into memory first and the reader is closed before any insert runs. A Guid
    /// or DateTime that fails to parse throws before anything is written.
    /// </summary>
    private static async Task BackfillRecycleBinSyncItemsAsync(SqliteConnection connection)
    {
        List<RecycleBinSyncItem> items = [];
        await using (SqliteCommand command = connection.CreateCommand())
        {
            // Null or blank DeletedDevice becomes "Legacy" and a null or blank DeleteReason
            // becomes a fixed default text, so every backfilled item has both values set.
            command.CommandText = "SELECT Id,ItemKind,OriginalId,Name,MenuText,Payload,DeletedAt,DeletedDevice,DeleteReason,RestoredAt FROM RecycleBinItems";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                items.Add(new RecycleBinSyncItem(
                    Guid.Parse(reader.GetString(0)),
                    (RecycleBinItemKind)reader.GetInt32(1),
                    Guid.Parse(reader.GetString(2)),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    DateTime.Parse(reader.GetString(6)),
                    reader.IsDBNull(7) || string.IsNullOrWhiteSpace(reader.GetString(7)) ? "Legacy" : reader.GetString(7),
                    reader.IsDBNull(8) || string.IsNullOrWhiteSpace(reader.GetString(8)) ? "历史删除" : reader.GetString(8),
                    reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9))));
        }
        // INSERT OR IGNORE keeps any sync row that already has the same Id, so rerunning the
        // backfill neither duplicates nor overwrites entries.
        foreach (RecycleBinSyncItem item in items)
        {
            // The whole sync item is stored as JSON under the fixed 'recycle-bin' category, with
            // DeletedAt as UpdatedAt and the deleting device as DeviceId.
            string payload = System.Text.Json.JsonSerializer.Serialize(item);
            await ExecuteAsync(connection, "INSERT OR IGNORE INTO WorkspaceSyncItems(Id,Category,Payload,UpdatedAt,DeviceId,IsDeleted) VALUES($id,'recycle-bin',$payload,$updated,$device,0)",
                ("$id", item.Id.ToString()), ("$payload", payload), ("$updated", item.DeletedAt.ToString("O")), ("$device", item.DeletedDevice));
        }
    }

    /// <summary>
    /// Copies the sync fields into a RecycleBinItem, then reads Payload as a MenuRecord to fill
    /// DisplayDate and MealPeriod. A JSON null payload returns the item without them, while invalid
    /// JSON makes Deserialize throw.
    /// </summary>
    private static RecycleBinItem ToRecycleBinItem(RecycleBinSyncItem syncItem)
    {
        RecycleBinItem item = new(
            syncItem.Id,
            syncItem.Kind,
            syncItem.OriginalId,
            syncItem.Name,
            syncItem.MenuText,
            syncItem.DeletedAt)
        {
            DeletedDevice = syncItem.DeletedDevice,
            DeleteReason = syncItem.DeleteReason,
            RestoredAt = syncItem.RestoredAt
        };
        MenuRecord? menu = System.Text.Json.JsonSerializer.Deserialize<MenuRecord>(syncItem.Payload);
        if (menu is null) return item;
        // DisplayDate falls back to the deletion date when the menu has no UseDate; the meal
        // period is passed through MenuMealPeriod.Normalize.
        return item with
        {
            DisplayDate = menu.UseDate?.Date ?? item.DeletedAt.Date,
            MealPeriod = MenuMealPeriod.Normalize(menu.MealPeriod)
        };
    }

    /// <summary>
    /// The CASE maps several short and alternate spellings onto four canonical labels, which map to
    /// themselves, so repeated runs change nothing further. Unknown values are only trimmed and
    /// NULL becomes empty text.
    /// </summary>
    private static async Task NormalizeMealPeriodsAsync(SqliteConnection connection)
    {
        const string mealPeriodCaseSql = "CASE TRIM(COALESCE({0},'')) WHEN '早餐' THEN '早餐' WHEN '早' THEN '早餐' WHEN '晚餐' THEN '晚餐' WHEN '晚' THEN '晚餐' WHEN '晚宴' THEN '晚餐' WHEN '夜宵' THEN '夜宵' WHEN '中餐' THEN '中餐' WHEN '中' THEN '中餐' WHEN '午餐' THEN '中餐' WHEN '午宴' THEN '中餐' WHEN '午' THEN '中餐' ELSE TRIM(COALESCE({0},'')) END";
        // string.Format puts the column name into both {0} slots, so the same mapping serves
        // Menus.MealPeriod and TeamMeals.MealType.
        await ExecuteAsync(connection, "UPDATE Menus SET MealPeriod=" + string.Format(mealPeriodCaseSql, "MealPeriod"));
        await ExecuteAsync(connection, "UPDATE TeamMeals SET MealType=" + string.Format(mealPeriodCaseSql, "MealType"));
    }

    /// <summary>
    /// Loads all menus before updating, so the reader is closed when the UPDATE statements run. The
    /// SELECT names columns added by EnsureMenuWorkspaceColumnsAsync and must run after it.
    /// </summary>
    private static async Task MigrateMenuBodyMetadataAsync(SqliteConnection connection)
    {
        List<MenuRecord> menus = [];
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Id,Name,MenuType,CustomerName,Location,GuestCount,PriceMode,TotalPrice,PricePerPerson,MealCount,UseDate,UseTime,Notes,CreatedAt,UpdatedAt,IsTemplate,IsArchived,IsCompleted,MenuNumber,TableCount,MealPeriod,RawHeader,CustomerPreference,InternalNotes,RawMenuText,TeamName,BookingPerson,UnifiedNotes,HasEscortMeal,EscortLocation,EscortGuestCount,ShowMealStandardOnOutput,CustomerId,IsUndatedPreplan,ActualMealStandard FROM Menus";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) menus.Add(ReadMenu(reader));
        }

        foreach (MenuRecord menu in menus)
        {
            // RawMenuText is rebuilt from the full menu record and overwrites whatever text was
            // stored.
            menu.RawMenuText = MenuTextPresentation.Build(menu);
            await ExecuteAsync(connection, "UPDATE Menus SET RawMenuText=$text WHERE Id=$id",
                ("$text", menu.RawMenuText), ("$id", menu.Id.ToString()));
            IReadOnlyList<MenuMealPlan> plans = await GetMealPlansAsync(connection, menu.Id);
            foreach (MenuMealPlan plan in plans)
            {
                // A temporary record carries the plan's own text and escort data plus the parent
                // menu's notes, so Build renders each plan with the menu-level notes.
                // HasEscortMeal is true only when the plan has at least one escort guest.
                MenuRecord mealMenu = new()
                {
                    RawMenuText = plan.RawMenuText,
                    HasEscortMeal = plan.EscortGuestCount > 0,
                    EscortLocation = plan.EscortLocation,
                    EscortGuestCount = plan.EscortGuestCount,
                    UnifiedNotes = menu.UnifiedNotes,
                    Notes = menu.Notes,
                    InternalNotes = menu.InternalNotes
                };
                plan.RawMenuText = MenuTextPresentation.Build(mealMenu);
                await ExecuteAsync(connection, "UPDATE MenuMealPlans SET RawMenuText=$text WHERE Id=$id",
                    ("$text", plan.RawMenuText), ("$id", plan.Id.ToString()));
            }
        }
    }

    /// <summary>
    /// Exact-match values start from both built-in exclusion lists and gain the lines stored under
    /// the exact-match key. Every other returned key, which can only be the keyword setting, feeds
    /// the contains list. Lines are split on CR or LF, trimmed, and empty ones dropped.
    /// </summary>
    private static async Task MigrateLegacyNumberingRulesAsync(SqliteConnection connection)
    {
        List<string> legacyExact = [.. MenuRuleDefaults.BuiltInNumberingExclusions, .. MenuRuleDefaults.AdditionalBuiltInNumberingExclusions];
        List<string> legacyContains = [];
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT SettingKey,SettingValue FROM MenuSettings WHERE SettingKey IN ('EditorNumberingExcludedDishesV1','EditorNumberingExcludedDishKeywordsV1')";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                string[] values = reader.GetString(1).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (reader.GetString(0) == "EditorNumberingExcludedDishesV1") legacyExact.AddRange(values);
                else legacyContains.AddRange(values);
            }
        }

        // Duplicates are removed case-insensitively within each mode, so one value can still yield
        // both an exact and a contains rule.
        foreach ((string value, MenuRuleMatchMode mode) in legacyExact.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(value => (value, MenuRuleMatchMode.Exact))
            .Concat(legacyContains.Distinct(StringComparer.OrdinalIgnoreCase).Select(value => (value, MenuRuleMatchMode.Contains))))
        {
            // The rule id comes from LegacyNumberingRuleId(mode, value), and INSERT OR IGNORE
            // leaves an existing rule with that id untouched. New rules are enabled, get priority
            // 100 and exclude matching dishes from numbering.
            Guid id = MenuRuleDefaults.LegacyNumberingRuleId(mode, value);
            await ExecuteAsync(connection,
                "INSERT OR IGNORE INTO MenuRules(Id,Name,Category,IsEnabled,MatchContent,MatchMode,Action,Priority,UpdatedAt) VALUES($id,$name,$category,1,$match,$mode,$action,100,$updated)",
                ("$id", id.ToString()), ("$name", value), ("$category", (int)MenuRuleCategory.DishProcessing),
                ("$match", value), ("$mode", (int)mode), ("$action", (int)MenuRuleAction.ExcludeNumbering),
                ("$updated", DateTime.Now.ToString("O")));
        }
    }

    /// <summary>
    /// Seeds four keyword rules with priorities 10 to 40; keywords are stored as one
    /// comma-separated string.
    /// </summary>
    private static async Task SeedMenuTypeRulesAsync(SqliteConnection connection)
    {
        foreach ((MenuType type, string keywords, int priority) in new[]
        {
            (MenuType.Team, "厅,桌", 10),
            (MenuType.FastFood, "快餐", 20),
            (MenuType.Buffet, "自助餐", 30),
            (MenuType.Breakfast, "早餐", 40)
        })
        {
            // The id puts the enum's integer value, zero-padded to 12 digits, into the last GUID
            // group, so value 3 gives 00000000-0000-0000-0000-000000000003. INSERT OR IGNORE keeps
            // existing rows with that id unchanged.
            await ExecuteAsync(connection,
                "INSERT OR IGNORE INTO MenuTypeRules(Id,MenuType,Keywords,IsEnabled,Priority) VALUES($id,$type,$keywords,1,$priority)",
                ("$id", $"00000000-0000-0000-0000-{(int)type:000000000000}"), ("$type", (int)type),
                ("$keywords", keywords), ("$priority", priority));
        }
    }
}

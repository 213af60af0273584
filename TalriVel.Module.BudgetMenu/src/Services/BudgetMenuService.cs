/*
 * Stores budget meal plans (teams, their days and each day's meals) and menu templates in a local
 * SQLite file, and keeps template shortcut ids in a JSON file beside it. Every public method first
 * awaits InitializeAsync, which creates or upgrades the schema once per instance, backs up an
 * older database before migrating, and checks that row counts survive the migration. Writes that
 * touch several tables run in one transaction on a fresh, unpooled connection, and a day's meals
 * are always rewritten by deleting and reinserting them. All parameter values pass through one
 * ExecuteAsync helper, which stores Guids as strings and DateTimes as round-trip "O" text, the
 * forms the readers parse back.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TalriVel.Core;
using TalriVel.Module.BudgetMenu.Models;

namespace TalriVel.Module.BudgetMenu.Services;

public sealed class BudgetMenuService : IBudgetMenuService
{
    private const int CurrentSchemaVersion = 11;
    private readonly IModulePathService _paths;
    /// <summary>
    /// One-slot semaphore that serialises initialization, so two first callers cannot both create
    /// tables or migrate the same file at once.
    /// </summary>
    private readonly SemaphoreSlim _initializationLock;
    /// <summary>
    /// Set only after schema creation, migrations and the count check have all succeeded. If any
    /// step throws it stays false, and the next public call runs initialization again.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// The path service is the only dependency; every file location below is derived from it on
    /// each access, not cached.
    /// </summary>
    public BudgetMenuService(IModulePathService paths)
    {
        _paths = paths;
        _initializationLock = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Database file, shortcut file and temporary shortcut file all live in this one module data
    /// directory.
    /// </summary>
    private string DataDirectory => _paths.GetDataDirectory("BudgetMenu");
    private string DatabasePath => Path.Combine(DataDirectory, "budget-menu.db");
    private string TemplateShortcutsPath => Path.Combine(DataDirectory, "template-shortcuts.json");
    /// <summary>
    /// Pooling is off, so disposing a connection closes the database file instead of keeping it
    /// open in a pool. Each method opens its own connection and keeps no connection between calls.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DatabasePath,
        Pooling = false
    }.ToString();
    /// <summary>
    /// Uses a fixed backup folder when the application's base directory contains a particular path
    /// segment, matched case-insensitively; otherwise it asks the path service for the module's
    /// backup directory.
    /// </summary>
    private string BackupDirectory =>
        AppContext.BaseDirectory.Contains(@"\部署安装目录\", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(@"D:\自用软件\备份目录\WN软件中心", "BudgetMenuData")
            : _paths.GetBackupDirectory("BudgetMenu");

    public async Task InitializeAsync()
    {
        // Fast path that takes no lock once initialized. The flag is checked again under the lock
        // because another caller may have finished initialization while this one was waiting.
        if (_initialized)
        {
            return;
        }

        await _initializationLock.WaitAsync();
        try
        {
            if (_initialized)
            {
                return;
            }

            // The directory must exist before SQLite opens the file, because opening in its
            // default mode creates a missing database file but not its folder.
            Directory.CreateDirectory(DataDirectory);

            // A missing or zero-length file counts as a new database: version 0, no backup and no
            // before/after count check.
            var databaseExisted = File.Exists(DatabasePath) && new FileInfo(DatabasePath).Length > 0;
            // The version is read on a separate connection that is disposed before the backup
            // below copies the file.
            var databaseVersion = databaseExisted
                ? await ReadVersionFromFileAsync()
                : 0;

            // Example: an existing file at user_version 9 is copied to a backup whose name
            // contains "migration-v11" before any schema change; a file already at 11 is not
            // copied.
            if (databaseExisted && databaseVersion < CurrentSchemaVersion)
            {
                // If this copy throws, initialization stops before the database is touched and the
                // flag stays false.
                await CreateBackupFileAsync($"migration-v{CurrentSchemaVersion}");
            }

            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            (long teams, long days, long meals)? beforeCounts = databaseExisted
                ? await ReadCountsAsync(connection)
                : null;
            // Counts taken just above describe the file before any change. Tables are created
            // first (a no-op for existing ones) and missing columns are added next, so the UPDATEs
            // below can name every column whatever version the file started at.
            await CreateSchemaAsync(connection);
            await EnsureColumnsAsync(connection);
            // Only files below version 10 get all four output display flags reset to 0 on every
            // team. A new database also reports version 0, but its team table is still empty, so
            // nothing changes.
            if (databaseVersion < 10)
            {
                await ExecuteAsync(connection, """
                    UPDATE BudgetTeams
                    SET ShowMealStandardOnOutput=0, ShowTeamOnOutput=0,
                        ShowMealSequenceOnOutput=0, ShowActualMealStandardOnOutput=0
                    """);
            }
            if (databaseVersion < CurrentSchemaVersion)
            {
                // Copies the team's escort location and guest count onto each meal of that team
                // whose own escort count is 0 or null, but only when the team's count is above 0.
                // Example: team count 3 and meal count 0 gives the meal 3 and the team's location;
                // a meal with count 2 is left alone.
                await ExecuteAsync(connection, """
                    UPDATE BudgetMeals SET
                        EscortLocation=COALESCE((SELECT EscortLocation FROM BudgetTeams JOIN BudgetDays ON BudgetDays.TeamId=BudgetTeams.Id WHERE BudgetDays.Id=BudgetMeals.DayId),''),
                        EscortGuestCount=COALESCE((SELECT EscortGuestCount FROM BudgetTeams JOIN BudgetDays ON BudgetDays.TeamId=BudgetTeams.Id WHERE BudgetDays.Id=BudgetMeals.DayId),0)
                    WHERE COALESCE(EscortGuestCount,0)=0 AND COALESCE((SELECT EscortGuestCount FROM BudgetTeams JOIN BudgetDays ON BudgetDays.TeamId=BudgetTeams.Id WHERE BudgetDays.Id=BudgetMeals.DayId),0)>0
                    """);
                // Runs after the escort values have been copied onto the meals, because the menu
                // text rebuild reads each meal's own escort fields.
                await MigrateMenuBodiesAsync(connection);
            }
            // The version is stamped even when no migration ran, so a newly created file is marked
            // as current straight away.
            await ExecuteAsync(connection, $"PRAGMA user_version={CurrentSchemaVersion}");
            // The migration steps only add columns and update rows, so team, day and meal counts
            // must match afterwards. A mismatch throws before the initialized flag is set.
            if (beforeCounts is not null)
            {
                var afterCounts = await ReadCountsAsync(connection);
                if (beforeCounts.Value != afterCounts)
                {
                    throw new InvalidDataException(
                        $"低餐标数据库迁移校验失败。迁移前 {beforeCounts.Value}，迁移后 {afterCounts}。");
                }
            }
            _initialized = true;
        }
        finally
        {
            // Released in finally so that a failed initialization does not leave later callers
            // blocked on the semaphore.
            _initializationLock.Release();
        }
    }

    /// <summary>
    /// Loads every team with its days and meals, newest first by UpdatedAt, which is compared as
    /// the stored text.
    /// </summary>
    public async Task<IReadOnlyList<BudgetMenuTeam>> GetTeamsAsync()
    {
        // Every public entry point starts this way, so the schema is current before any query
        // runs.
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var teams = new List<BudgetMenuTeam>();
        await using (var command = connection.CreateCommand())
        {
            // COALESCE gives defaults for columns that older rows may hold as NULL, so the typed
            // getters below do not fail. The reader ordinals in the mapping follow this column
            // order exactly.
            command.CommandText = "SELECT Id,Name,PlannedMealCount,CreatedAt,UpdatedAt,COALESCE(BookingPerson,''),COALESCE(DiningLocation,''),COALESCE(DefaultGuestCount,0),COALESCE(DefaultTableCount,1),DefaultMealStandard,COALESCE(DefaultMealStandardUnit,'PerPerson'),COALESCE(UnifiedNotes,''),COALESCE(HasEscortMeal,0),COALESCE(EscortLocation,''),COALESCE(EscortGuestCount,0),COALESCE(ShowMealStandardOnOutput,0),COALESCE(ShowTeamOnOutput,0),COALESCE(ShowMealSequenceOnOutput,0),COALESCE(ShowActualMealStandardOnOutput,0),COALESCE(IsUndatedPreplan,0) FROM BudgetTeams ORDER BY UpdatedAt DESC";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Ids and timestamps are parsed back from the Guid string and round-trip text that
                // ExecuteAsync wrote.
                teams.Add(new BudgetMenuTeam
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    Name = reader.GetString(1),
                    PlannedMealCount = reader.GetInt32(2),
                    CreatedAt = DateTime.Parse(reader.GetString(3)),
                    UpdatedAt = DateTime.Parse(reader.GetString(4)),
                    BookingPerson = reader.GetString(5),
                    DiningLocation = reader.GetString(6),
                    DefaultGuestCount = reader.GetInt32(7),
                    DefaultTableCount = reader.GetInt32(8),
                    DefaultMealStandard = reader.IsDBNull(9) ? null : reader.GetDecimal(9),
                    DefaultMealStandardUnit = ReadMealStandardUnit(reader.GetString(10)),
                    UnifiedNotes = reader.GetString(11),
                    HasEscortMeal = reader.GetInt32(12) == 1,
                    EscortLocation = reader.GetString(13),
                    EscortGuestCount = reader.GetInt32(14),
                    ShowMealStandardOnOutput = reader.GetInt32(15) == 1,
                    ShowTeamOnOutput = reader.GetInt32(16) == 1,
                    ShowMealSequenceOnOutput = reader.GetInt32(17) == 1,
                    ShowActualMealStandardOnOutput = reader.GetInt32(18) == 1,
                    IsUndatedPreplan = reader.GetInt32(19) == 1
                });
            }
        }

        // Days are loaded only after the team reader has been disposed. The same connection is
        // reused, with one query per team and then one per day.
        foreach (var team in teams)
        {
            var days = await GetDaysAsync(connection, team.Id);
            // Replaces whatever Days list the team object had with the stored days.
            team.Days = days.ToList();
        }
        return teams;
    }

    /// <summary>
    /// Saves only the team row, without a transaction; its days and meals are not touched. The
    /// passed object is changed by UpsertTeamAsync.
    /// </summary>
    public async Task SaveTeamAsync(BudgetMenuTeam team)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await UpsertTeamAsync(connection, null, team);
    }

    /// <summary>
    /// Saves one team, one day and that day's full meal list in a single transaction. The passed
    /// objects are changed in place (team id on the day, trimmed name, timestamps, meal fallbacks),
    /// so the caller sees the values that were stored.
    /// </summary>
    public async Task SaveDayAsync(BudgetMenuTeam team, BudgetMenuDay day)
    {
        await InitializeAsync();
        day.TeamId = team.Id;
        // Meals are normalized before the connection opens, so each one already carries the day
        // id, the date and any fallback counts when it is inserted.
        NormalizeDayMeals(day, team.UnifiedNotes);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        try
        {
            await UpsertTeamAsync(connection, transaction, team);
            await UpsertDayAsync(connection, transaction, day);
            await ReplaceMealsAsync(connection, transaction, day);
            await transaction.CommitAsync();
        }
        catch
        {
            // Rolled back before rethrowing, so a failure partway through leaves the team, the day
            // and its meals as they were.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Makes the team's stored days match the given list. Days missing from the list are deleted
    /// with their meals, and the rest are upserted with their meals replaced, all in one
    /// transaction.
    /// </summary>
    public async Task SavePlanAsync(BudgetMenuTeam team, IReadOnlyList<BudgetMenuDay> days)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        try
        {
            await UpsertTeamAsync(connection, transaction, team);
            // Ids are compared as strings because BudgetDays holds Guid text. The case-insensitive
            // set matches stored ids whatever letter case that text uses.
            var saved = days.Select(x => x.Id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var existing = new List<string>();
            await using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT Id FROM BudgetDays WHERE TeamId=$team";
                read.Parameters.AddWithValue("$team", team.Id.ToString());
                await using var reader = await read.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    existing.Add(reader.GetString(0));
                }
            }

            // Example: stored days A, B and C with a list of B, C and D deletes A and its meals,
            // updates B and C, and inserts D.
            foreach (var id in existing.Where(x => !saved.Contains(x)))
            {
                await DeleteDayInternalAsync(connection, transaction, Guid.Parse(id));
            }

            // Days are written in date order. Each is linked to the team and normalized with the
            // team's unified notes before its row and meals are written.
            foreach (var day in days.OrderBy(x => x.UseDate))
            {
                day.TeamId = team.Id;
                NormalizeDayMeals(day, team.UnifiedNotes);
                await UpsertDayAsync(connection, transaction, day);
                await ReplaceMealsAsync(connection, transaction, day);
            }

            await transaction.CommitAsync();
        }
        catch
        {
            // Rollback covers the team upsert too, so an empty or failing list never leaves a
            // half-replaced plan.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Removes the day's meals and then the day, committed together. An unknown id deletes nothing
    /// and raises no error.
    /// </summary>
    public async Task DeleteDayAsync(Guid dayId)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        await DeleteDayInternalAsync(connection, transaction, dayId);
        await transaction.CommitAsync();
    }

    public async Task DeleteMealAsync(Guid mealId)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // A single statement without a transaction. The other meals of the same day keep their
        // Sequence values, so gaps can appear.
        await ExecuteAsync(connection, "DELETE FROM BudgetMeals WHERE Id=$id", ("$id", mealId));
    }

    /// <summary>
    /// The tables declare no foreign keys, so the team's meals, then its days, then the team row
    /// are deleted explicitly. Meals go first because their delete finds its rows through
    /// BudgetDays.
    /// </summary>
    public async Task DeleteTeamAsync(Guid teamId)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, transaction, "DELETE FROM BudgetMeals WHERE DayId IN (SELECT Id FROM BudgetDays WHERE TeamId=$team)", ("$team", teamId));
        await ExecuteAsync(connection, transaction, "DELETE FROM BudgetDays WHERE TeamId=$team", ("$team", teamId));
        await ExecuteAsync(connection, transaction, "DELETE FROM BudgetTeams WHERE Id=$team", ("$team", teamId));
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Templates come back oldest first, ordered by the stored CreatedAt text.
    /// </summary>
    public async Task<IReadOnlyList<BudgetMenuTemplate>> GetTemplatesAsync()
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id,DisplayName,MenuText,CreatedAt,COALESCE(DefaultGuestCount,0),DefaultMealStandard FROM BudgetMenuTemplates ORDER BY CreatedAt";
        var result = new List<BudgetMenuTemplate>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new BudgetMenuTemplate
            {
                Id = Guid.Parse(reader.GetString(0)),
                DisplayName = reader.GetString(1),
                MenuText = reader.GetString(2),
                CreatedAt = DateTime.Parse(reader.GetString(3)),
                DefaultGuestCount = reader.GetInt32(4),
                DefaultMealStandard = reader.IsDBNull(5) ? null : reader.GetDecimal(5)
            });
        }
        return result;
    }

    /// <summary>
    /// Upsert keyed on Id. On conflict CreatedAt keeps its first value. The name is trimmed and a
    /// negative default guest count is stored as 0, but the template object itself is not changed.
    /// </summary>
    public async Task SaveTemplateAsync(BudgetMenuTemplate template)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await ExecuteAsync(connection,
            "INSERT INTO BudgetMenuTemplates(Id,DisplayName,MenuText,CreatedAt,DefaultGuestCount,DefaultMealStandard) VALUES($id,$name,$text,$created,$guests,$standard) ON CONFLICT(Id) DO UPDATE SET DisplayName=$name,MenuText=$text,DefaultGuestCount=$guests,DefaultMealStandard=$standard",
            ("$id", template.Id),
            ("$name", template.DisplayName.Trim()),
            ("$text", template.MenuText),
            ("$created", template.CreatedAt),
            ("$guests", Math.Max(0, template.DefaultGuestCount)),
            ("$standard", template.DefaultMealStandard));
    }

    public async Task DeleteTemplateAsync(Guid templateId)
    {
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await ExecuteAsync(connection, "DELETE FROM BudgetMenuTemplates WHERE Id=$id", ("$id", templateId));
    }

    /// <summary>
    /// A missing file gives an empty list. A file holding the JSON literal null deserializes to
    /// null and also gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GetTemplateShortcutIdsAsync()
    {
        await InitializeAsync();
        if (!File.Exists(TemplateShortcutsPath))
        {
            return Array.Empty<Guid>();
        }

        var text = await File.ReadAllTextAsync(TemplateShortcutsPath);
        // Malformed JSON makes Deserialize throw; nothing here catches it.
        return JsonSerializer.Deserialize<List<Guid>>(text) ?? new List<Guid>();
    }

    public async Task SaveTemplateShortcutIdsAsync(IReadOnlyCollection<Guid> templateIds)
    {
        await InitializeAsync();
        Directory.CreateDirectory(DataDirectory);
        // Duplicates are dropped and the first occurrence of each id keeps its place in the order.
        var ids = templateIds.Distinct().ToArray();
        var temporaryPath = $"{TemplateShortcutsPath}.tmp";
        // Written to a sibling .tmp file and then moved over the target with overwrite, so the
        // shortcut file is swapped in one step instead of being rewritten in place.
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(ids));
        File.Move(temporaryPath, TemplateShortcutsPath, true);
    }

    /// <summary>
    /// Returns the path of the new backup copy, or null when there is no database file to copy.
    /// </summary>
    public async Task<string?> BackupAsync()
    {
        await InitializeAsync();
        if (!File.Exists(DatabasePath))
        {
            return null;
        }

        return await CreateBackupFileAsync("manual");
    }

    /// <summary>
    /// Creates the four tables and the team/date index only where they are absent. Existing tables
    /// keep their old columns, which EnsureColumnsAsync then completes.
    /// </summary>
    private static async Task CreateSchemaAsync(SqliteConnection connection)
    {
        await ExecuteAsync(connection, """
            CREATE TABLE IF NOT EXISTS BudgetTeams(Id TEXT PRIMARY KEY,Name TEXT NOT NULL,PlannedMealCount INTEGER NOT NULL,CreatedAt TEXT NOT NULL,UpdatedAt TEXT NOT NULL,BookingPerson TEXT NOT NULL DEFAULT '',DiningLocation TEXT NOT NULL DEFAULT '',DefaultGuestCount INTEGER NOT NULL DEFAULT 0,DefaultTableCount INTEGER NOT NULL DEFAULT 1,DefaultMealStandard REAL NULL,DefaultMealStandardUnit TEXT NOT NULL DEFAULT 'PerPerson',UnifiedNotes TEXT NOT NULL DEFAULT '',HasEscortMeal INTEGER NOT NULL DEFAULT 0,EscortLocation TEXT NOT NULL DEFAULT '',EscortGuestCount INTEGER NOT NULL DEFAULT 0,ShowMealStandardOnOutput INTEGER NOT NULL DEFAULT 0,ShowTeamOnOutput INTEGER NOT NULL DEFAULT 0,ShowMealSequenceOnOutput INTEGER NOT NULL DEFAULT 0,ShowActualMealStandardOnOutput INTEGER NOT NULL DEFAULT 0,IsUndatedPreplan INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS BudgetDays(Id TEXT PRIMARY KEY,TeamId TEXT NOT NULL,UseDate TEXT NOT NULL,GuestCount INTEGER NOT NULL,MealStandard REAL NULL,Notes TEXT NOT NULL,TableCount INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE IF NOT EXISTS BudgetMeals(Id TEXT PRIMARY KEY,DayId TEXT NOT NULL,Sequence INTEGER NOT NULL,MealPeriod TEXT NOT NULL,DiningLocation TEXT NOT NULL DEFAULT '',MenuText TEXT NOT NULL,UseDate TEXT NULL,GuestCount INTEGER NULL,MealStandard REAL NULL,MealStandardUnit TEXT NOT NULL DEFAULT 'PerPerson',TableCount INTEGER NOT NULL DEFAULT 1,ActualMealStandard REAL NULL,Notes TEXT NOT NULL DEFAULT '',EscortDishLines TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS BudgetMenuTemplates(Id TEXT PRIMARY KEY,DisplayName TEXT NOT NULL,MenuText TEXT NOT NULL,CreatedAt TEXT NOT NULL,DefaultGuestCount INTEGER NOT NULL DEFAULT 0,DefaultMealStandard REAL NULL);
            CREATE INDEX IF NOT EXISTS IX_BudgetDays_TeamDate ON BudgetDays(TeamId,UseDate);
            """);
    }

    /// <summary>
    /// Lists every column added to each table after its first shape. Each NOT NULL addition has a
    /// default, which SQLite requires when it adds a NOT NULL column to a table that already
    /// exists.
    /// </summary>
    private static async Task EnsureColumnsAsync(SqliteConnection connection)
    {
        await EnsureColumnsAsync(connection, "BudgetTeams",
            ("BookingPerson", "TEXT NOT NULL DEFAULT ''"),
            ("DiningLocation", "TEXT NOT NULL DEFAULT ''"),
            ("DefaultGuestCount", "INTEGER NOT NULL DEFAULT 0"),
            ("DefaultTableCount", "INTEGER NOT NULL DEFAULT 1"),
            ("DefaultMealStandard", "REAL NULL"),
            ("DefaultMealStandardUnit", "TEXT NOT NULL DEFAULT 'PerPerson'"),
            ("UnifiedNotes", "TEXT NOT NULL DEFAULT ''"),
            ("HasEscortMeal", "INTEGER NOT NULL DEFAULT 0"),
            ("EscortLocation", "TEXT NOT NULL DEFAULT ''"),
            ("EscortGuestCount", "INTEGER NOT NULL DEFAULT 0"),
            ("ShowMealStandardOnOutput", "INTEGER NOT NULL DEFAULT 0"),
            ("ShowTeamOnOutput", "INTEGER NOT NULL DEFAULT 0"),
            ("ShowMealSequenceOnOutput", "INTEGER NOT NULL DEFAULT 0"),
            ("ShowActualMealStandardOnOutput", "INTEGER NOT NULL DEFAULT 0"),
            ("IsUndatedPreplan", "INTEGER NOT NULL DEFAULT 0"));
        await EnsureColumnsAsync(connection, "BudgetDays",
            ("TableCount", "INTEGER NOT NULL DEFAULT 1"));
        await EnsureColumnsAsync(connection, "BudgetMeals",
            ("UseDate", "TEXT NULL"),
            ("GuestCount", "INTEGER NULL"),
            ("MealStandard", "REAL NULL"),
            ("MealStandardUnit", "TEXT NOT NULL DEFAULT 'PerPerson'"),
            ("TableCount", "INTEGER NOT NULL DEFAULT 1"),
            ("ActualMealStandard", "REAL NULL"),
            ("Notes", "TEXT NOT NULL DEFAULT ''"),
            ("EscortDishLines", "TEXT NOT NULL DEFAULT ''"),
            ("DiningLocation", "TEXT NOT NULL DEFAULT ''"),
            ("EscortLocation", "TEXT NOT NULL DEFAULT ''"),
            ("EscortGuestCount", "INTEGER NOT NULL DEFAULT 0"));
        await EnsureColumnsAsync(connection, "BudgetMenuTemplates",
            ("DefaultGuestCount", "INTEGER NOT NULL DEFAULT 0"),
            ("DefaultMealStandard", "REAL NULL"));
        // These backfills copy day-level values (and the team's dining location) onto meals whose
        // column is NULL or empty. This way rows from before the meal-level columns existed carry
        // real values in the file.
        await ExecuteAsync(connection, "UPDATE BudgetMeals SET UseDate=(SELECT UseDate FROM BudgetDays WHERE BudgetDays.Id=BudgetMeals.DayId) WHERE UseDate IS NULL");
        await ExecuteAsync(connection, "UPDATE BudgetMeals SET GuestCount=(SELECT GuestCount FROM BudgetDays WHERE BudgetDays.Id=BudgetMeals.DayId) WHERE GuestCount IS NULL");
        await ExecuteAsync(connection, "UPDATE BudgetMeals SET MealStandard=(SELECT MealStandard FROM BudgetDays WHERE BudgetDays.Id=BudgetMeals.DayId) WHERE MealStandard IS NULL");
        await ExecuteAsync(connection, "UPDATE BudgetMeals SET DiningLocation=(SELECT DiningLocation FROM BudgetTeams JOIN BudgetDays ON BudgetDays.TeamId=BudgetTeams.Id WHERE BudgetDays.Id=BudgetMeals.DayId) WHERE COALESCE(DiningLocation,'')=''");
        // Notes are copied only when the day's notes are non-empty, so a meal's empty notes stay
        // empty when its day has none.
        await ExecuteAsync(connection, "UPDATE BudgetMeals SET Notes=(SELECT Notes FROM BudgetDays WHERE BudgetDays.Id=BudgetMeals.DayId) WHERE COALESCE(Notes,'')='' AND COALESCE((SELECT Notes FROM BudgetDays WHERE BudgetDays.Id=BudgetMeals.DayId),'')<>''");
    }

    private static async Task EnsureColumnsAsync(SqliteConnection connection, string table, params (string Name, string Definition)[] additions)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(" + table + ")";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                columns.Add(reader.GetString(1));
            }
        }

        foreach (var item in additions.Where(x => !columns.Contains(x.Name)))
        {
            await ExecuteAsync(connection, $"ALTER TABLE {table} ADD COLUMN {item.Name} {item.Definition}");
        }
    }

    /// <summary>
    /// Rebuilds the stored MenuText of every meal through BudgetMealText.BuildPersistedMenuText,
    /// passing the team's unified notes. The inner joins skip meals whose day or team row is
    /// missing, so those keep their text.
    /// </summary>
    private static async Task MigrateMenuBodiesAsync(SqliteConnection connection)
    {
        // Results are collected first and written only after the reader has been disposed, so no
        // UPDATE runs while the SELECT is still open.
        var updates = new List<(string Id, string Text)>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT m.Id,m.MenuText,COALESCE(m.EscortLocation,''),COALESCE(m.EscortGuestCount,0),COALESCE(m.Notes,''),COALESCE(t.UnifiedNotes,'') FROM BudgetMeals m JOIN BudgetDays d ON d.Id=m.DayId JOIN BudgetTeams t ON t.Id=d.TeamId";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var meal = new BudgetMeal
                {
                    MenuText = reader.GetString(1),
                    EscortLocation = reader.GetString(2),
                    EscortGuestCount = reader.GetInt32(3),
                    Notes = reader.GetString(4)
                };
                updates.Add((reader.GetString(0), BudgetMealText.BuildPersistedMenuText(meal, reader.GetString(5))));
            }
        }
        foreach (var update in updates)
        {
            await ExecuteAsync(connection, "UPDATE BudgetMeals SET MenuText=$text WHERE Id=$id",
                ("$text", update.Text), ("$id", update.Id));
        }
    }

    /// <summary>
    /// Fills each meal from its day. The day id and date are always copied; guest and table counts
    /// only when the meal's value is 0 or less; the meal standard only when it is null. Example:
    /// day 20 guests and meal GuestCount 0 gives 20, while a meal with 12 keeps 12.
    /// </summary>
    private static void NormalizeDayMeals(BudgetMenuDay day, string? unifiedNotes = null)
    {
        foreach (var meal in day.Meals)
        {
            meal.DayId = day.Id;
            meal.UseDate = day.UseDate.Date;
            // The menu text is rebuilt before the count and standard fallbacks below, so it sees
            // the meal's values as given.
            meal.MenuText = BudgetMealText.BuildPersistedMenuText(meal, unifiedNotes);
            if (meal.GuestCount <= 0)
            {
                meal.GuestCount = day.GuestCount;
            }
            if (meal.TableCount <= 0)
            {
                meal.TableCount = day.TableCount;
            }
            meal.MealStandard ??= day.MealStandard;
        }
    }

    /// <summary>
    /// Changes the team before writing it: trims the name, raises PlannedMealCount below 1 to 1 (0
    /// becomes 1), stamps UpdatedAt with local time, and sets CreatedAt on first save. The UPDATE
    /// branch leaves out CreatedAt, so the stored value stays the one from the first insert. A null
    /// transaction runs the statement on its own.
    /// </summary>
    private static async Task UpsertTeamAsync(SqliteConnection connection, SqliteTransaction? transaction, BudgetMenuTeam team)
    {
        team.Name = team.Name.Trim();
        team.PlannedMealCount = Math.Max(1, team.PlannedMealCount);
        team.UpdatedAt = DateTime.Now;
        if (team.CreatedAt == default)
        {
            team.CreatedAt = team.UpdatedAt;
        }

        await ExecuteAsync(connection, transaction,
            "INSERT INTO BudgetTeams(Id,Name,PlannedMealCount,CreatedAt,UpdatedAt,BookingPerson,DiningLocation,DefaultGuestCount,DefaultTableCount,DefaultMealStandard,DefaultMealStandardUnit,UnifiedNotes,HasEscortMeal,EscortLocation,EscortGuestCount,ShowMealStandardOnOutput,ShowTeamOnOutput,ShowMealSequenceOnOutput,ShowActualMealStandardOnOutput,IsUndatedPreplan) VALUES($id,$name,$count,$created,$updated,$booking,$dining,$defaultGuests,$defaultTables,$defaultStandard,$unit,$notes,$escort,$location,$escortGuests,$showStandard,$showTeam,$showSequence,$showActual,$undated) ON CONFLICT(Id) DO UPDATE SET Name=$name,PlannedMealCount=$count,UpdatedAt=$updated,BookingPerson=$booking,DiningLocation=$dining,DefaultGuestCount=$defaultGuests,DefaultTableCount=$defaultTables,DefaultMealStandard=$defaultStandard,DefaultMealStandardUnit=$unit,UnifiedNotes=$notes,HasEscortMeal=$escort,EscortLocation=$location,EscortGuestCount=$escortGuests,ShowMealStandardOnOutput=$showStandard,ShowTeamOnOutput=$showTeam,ShowMealSequenceOnOutput=$showSequence,ShowActualMealStandardOnOutput=$showActual,IsUndatedPreplan=$undated",
            ("$id", team.Id),
            ("$name", team.Name),
            ("$count", team.PlannedMealCount),
            ("$created", team.CreatedAt),
            ("$updated", team.UpdatedAt),
            ("$booking", team.BookingPerson),
            ("$dining", team.DiningLocation),
            ("$defaultGuests", Math.Max(0, team.DefaultGuestCount)),
            ("$defaultTables", Math.Max(1, team.DefaultTableCount)),
            ("$defaultStandard", team.DefaultMealStandard),
            ("$unit", team.DefaultMealStandardUnit.ToString()),
            ("$notes", team.UnifiedNotes),
            ("$escort", team.HasEscortMeal ? 1 : 0),
            ("$location", team.EscortLocation),
            ("$escortGuests", team.EscortGuestCount),
            ("$showStandard", team.ShowMealStandardOnOutput ? 1 : 0),
            ("$showTeam", team.ShowTeamOnOutput ? 1 : 0),
            ("$showSequence", team.ShowMealSequenceOnOutput ? 1 : 0),
            ("$showActual", team.ShowActualMealStandardOnOutput ? 1 : 0),
            ("$undated", team.IsUndatedPreplan ? 1 : 0));
    }

    /// <summary>
    /// Upsert keyed on the day id. The date is stored without its time part. The guest count is
    /// clamped to 0 or more and the table count to 1 or more, but only in the stored row, not on
    /// the object.
    /// </summary>
    private static async Task UpsertDayAsync(SqliteConnection connection, SqliteTransaction transaction, BudgetMenuDay day)
    {
        await ExecuteAsync(connection, transaction,
            "INSERT INTO BudgetDays(Id,TeamId,UseDate,GuestCount,MealStandard,Notes,TableCount) VALUES($id,$team,$date,$guests,$standard,$notes,$tables) ON CONFLICT(Id) DO UPDATE SET TeamId=$team,UseDate=$date,GuestCount=$guests,MealStandard=$standard,Notes=$notes,TableCount=$tables",
            ("$id", day.Id),
            ("$team", day.TeamId),
            ("$date", day.UseDate.Date),
            ("$guests", Math.Max(0, day.GuestCount)),
            ("$standard", day.MealStandard),
            ("$notes", day.Notes),
            ("$tables", Math.Max(1, day.TableCount)));
    }

    /// <summary>
    /// Deletes every meal of the day and reinserts the current list in Sequence order, so meals
    /// removed from day.Meals disappear from the database. The INSERT has no conflict clause, so
    /// meal ids must not already exist under another day.
    /// </summary>
    private static async Task ReplaceMealsAsync(SqliteConnection connection, SqliteTransaction transaction, BudgetMenuDay day)
    {
        await ExecuteAsync(connection, transaction, "DELETE FROM BudgetMeals WHERE DayId=$id", ("$id", day.Id));
        foreach (var meal in day.Meals.OrderBy(x => x.Sequence))
        {
            await ExecuteAsync(connection, transaction,
                "INSERT INTO BudgetMeals(Id,DayId,Sequence,MealPeriod,DiningLocation,MenuText,UseDate,GuestCount,MealStandard,MealStandardUnit,TableCount,ActualMealStandard,Notes,EscortDishLines,EscortLocation,EscortGuestCount) VALUES($id,$day,$sequence,$period,$location,$text,$date,$guests,$standard,$unit,$tables,$actual,$notes,$escort,$escortLocation,$escortGuests)",
                ("$id", meal.Id),
                ("$day", day.Id),
                ("$sequence", meal.Sequence),
                ("$period", meal.MealPeriod),
                ("$location", meal.DiningLocation),
                ("$text", meal.MenuText),
                ("$date", meal.UseDate.Date),
                ("$guests", Math.Max(0, meal.GuestCount)),
                ("$standard", meal.MealStandard),
                ("$unit", meal.MealStandardUnit.ToString()),
                ("$tables", Math.Max(1, meal.TableCount)),
                ("$actual", meal.ActualMealStandard),
                ("$notes", meal.Notes),
                ("$escort", meal.EscortDishLines),
                ("$escortLocation", meal.EscortLocation),
                ("$escortGuests", Math.Max(0, meal.EscortGuestCount)));
        }
    }

    /// <summary>
    /// Meals first, then the day row. The caller supplies the transaction and commits it.
    /// </summary>
    private static async Task DeleteDayInternalAsync(SqliteConnection connection, SqliteTransaction transaction, Guid dayId)
    {
        await ExecuteAsync(connection, transaction, "DELETE FROM BudgetMeals WHERE DayId=$day", ("$day", dayId));
        await ExecuteAsync(connection, transaction, "DELETE FROM BudgetDays WHERE Id=$day", ("$day", dayId));
    }

    /// <summary>
    /// Days are ordered by their UseDate text. Each then loads its meals with a separate query on
    /// the same connection, after the day reader has been closed.
    /// </summary>
    private static async Task<IReadOnlyList<BudgetMenuDay>> GetDaysAsync(SqliteConnection connection, Guid teamId)
    {
        var days = new List<BudgetMenuDay>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Id,UseDate,GuestCount,MealStandard,Notes,COALESCE(TableCount,1) FROM BudgetDays WHERE TeamId=$team ORDER BY UseDate";
            command.Parameters.AddWithValue("$team", teamId.ToString());
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                days.Add(new BudgetMenuDay
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    TeamId = teamId,
                    UseDate = DateTime.Parse(reader.GetString(1)),
                    GuestCount = reader.GetInt32(2),
                    MealStandard = reader.IsDBNull(3) ? null : reader.GetDecimal(3),
                    Notes = reader.GetString(4),
                    TableCount = reader.GetInt32(5)
                });
            }
        }
        foreach (var day in days)
        {
            var meals = await GetMealsAsync(connection, day);
            day.Meals = meals.ToList();
        }
        return days;
    }

    /// <summary>
    /// A NULL UseDate, GuestCount or MealStandard falls back to the parent day's value. The other
    /// nullable columns get their defaults in SQL through COALESCE.
    /// </summary>
    private static async Task<IReadOnlyList<BudgetMeal>> GetMealsAsync(SqliteConnection connection, BudgetMenuDay day)
    {
        var meals = new List<BudgetMeal>();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id,Sequence,MealPeriod,COALESCE(DiningLocation,''),MenuText,UseDate,GuestCount,MealStandard,COALESCE(MealStandardUnit,'PerPerson'),COALESCE(TableCount,1),ActualMealStandard,COALESCE(Notes,''),COALESCE(EscortDishLines,''),COALESCE(EscortLocation,''),COALESCE(EscortGuestCount,0) FROM BudgetMeals WHERE DayId=$day ORDER BY Sequence";
        command.Parameters.AddWithValue("$day", day.Id.ToString());
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            meals.Add(new BudgetMeal
            {
                Id = Guid.Parse(reader.GetString(0)),
                DayId = day.Id,
                Sequence = reader.GetInt32(1),
                MealPeriod = reader.GetString(2),
                DiningLocation = reader.GetString(3),
                MenuText = reader.GetString(4),
                UseDate = reader.IsDBNull(5) ? day.UseDate : DateTime.Parse(reader.GetString(5)),
                GuestCount = reader.IsDBNull(6) ? day.GuestCount : reader.GetInt32(6),
                MealStandard = reader.IsDBNull(7) ? day.MealStandard : reader.GetDecimal(7),
                MealStandardUnit = ReadMealStandardUnit(reader.GetString(8)),
                TableCount = reader.GetInt32(9),
                ActualMealStandard = reader.IsDBNull(10) ? null : reader.GetDecimal(10),
                Notes = reader.GetString(11),
                EscortDishLines = reader.GetString(12),
                EscortLocation = reader.GetString(13),
                EscortGuestCount = reader.GetInt32(14)
            });
        }
        return meals;
    }

    /// <summary>
    /// Parses case-insensitively. Any text that does not parse, including an empty string, maps to
    /// PerPerson.
    /// </summary>
    private static BudgetMealStandardUnit ReadMealStandardUnit(string value)
    {
        return Enum.TryParse<BudgetMealStandardUnit>(value, true, out var result)
            ? result
            : BudgetMealStandardUnit.PerPerson;
    }

    private async Task<int> ReadVersionFromFileAsync()
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Called before and after migration in InitializeAsync, where the two tuples are compared by
    /// value.
    /// </summary>
    private static async Task<(long Teams, long Days, long Meals)> ReadCountsAsync(SqliteConnection connection)
    {
        var teams = await CountAsync(connection, "BudgetTeams");
        var days = await CountAsync(connection, "BudgetDays");
        var meals = await CountAsync(connection, "BudgetMeals");
        return (teams, days, meals);
    }

    private static async Task<long> CountAsync(SqliteConnection connection, string table)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM " + table;
        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Copies the database into BackupDirectory and returns the target path even when there was no
    /// database file to copy. With overwrite set to false, a file that already has the same name
    /// makes File.Copy throw. The copy itself runs synchronously.
    /// </summary>
    private async Task<string> CreateBackupFileAsync(string reason)
    {
        Directory.CreateDirectory(BackupDirectory);
        // Example: reason "manual" gives a name of the form budget-menu-manual-yyyyMMdd-HHmmss.db,
        // using local time to the second.
        var path = Path.Combine(BackupDirectory, $"budget-menu-{reason}-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        if (File.Exists(DatabasePath))
        {
            File.Copy(DatabasePath, path, overwrite: false);
        }
        await Task.CompletedTask;
        return path;
    }

    private static Task ExecuteAsync(SqliteConnection connection, string sql, params (string Name, object? Value)[] values)
        => ExecuteAsync(connection, null, sql, values);

    /// <summary>
    /// Converts each parameter before binding: a Guid to its string form, a DateTime to round-trip
    /// "O" text that DateTime.Parse reads back, null to DBNull, and any other value unchanged.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] values)
    {
        await using var command = connection.CreateCommand();
        // A null transaction lets the statement run on its own. Otherwise it joins the caller's
        // transaction, which SQLite requires for commands on a connection that has one open.
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var item in values)
        {
            command.Parameters.AddWithValue(item.Name, item.Value switch
            {
                Guid guid => guid.ToString(),
                DateTime dateTime => dateTime.ToString("O"),
                null => DBNull.Value,
                _ => item.Value
            });
        }
        await command.ExecuteNonQueryAsync();
    }
}

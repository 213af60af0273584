/*
 * Maps SQLite rows to the module's records and binds values for writes. Add binds named values,
 * and AddMenuParameters uses it to spread one MenuRecord over the Menus upsert. The readers take
 * columns by position through the Text, Int, Money and Date helpers, which turn NULL into empty
 * text, a fallback number, null money or a null date. So each SELECT's column order must match the
 * indexes its reader uses. GetMealsAsync reads a team's meals first and then calls GetDishesAsync
 * once per meal on the same connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>
/// Row readers and parameter binding shared by the other parts. Storage conventions: dates are
/// round-trip ("O") text, Guids text, enums int, bools 0/1, money REAL.
/// </summary>
public sealed partial class MenuAssistantService
{
    /// <summary>
    /// Binds every value by name; null becomes DBNull.Value because Sqlite rejects a null value.
    /// </summary>
    private static void Add(SqliteCommand command, params (string Name, object? Value)[] values)
    {
        // Each tuple's name must match a $ placeholder in CommandText. AddWithValue takes the
        // SQLite type from the value's CLR type, which is why callers pass ints, text and decimals
        // already converted.
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Binds the 34 parameters of the Menus upsert: every MenuColumns value except RawMenuText,
    /// which UpdateRawMenuTextAsync writes.
    /// </summary>
    private static void AddMenuParameters(SqliteCommand command, MenuRecord m) => Add(command,
        ("$id", m.Id.ToString()), ("$name", m.Name), ("$type", (int)m.MenuType), ("$customer", m.CustomerName),
        ("$location", m.Location), ("$guests", m.GuestCount), ("$mode", (int)m.PriceMode), ("$total", m.TotalPrice),
        ("$per", m.PricePerPerson), ("$meals", m.MealCount), ("$date", m.UseDate?.ToString("O")), ("$time", m.UseTime),
        ("$notes", m.Notes), ("$created", m.CreatedAt.ToString("O")), ("$updated", m.UpdatedAt.ToString("O")),
        ("$template", m.IsTemplate ? 1 : 0), ("$archived", m.IsArchived ? 1 : 0), ("$completed", m.IsCompleted ? 1 : 0),
        ("$number", m.MenuNumber), ("$tables", m.TableCount), ("$period", m.MealPeriod), ("$header", m.RawHeader),
        ("$preference", m.CustomerPreference), ("$internal", m.InternalNotes), ("$teamName", m.TeamName),
        ("$booking", m.BookingPerson), ("$unified", m.UnifiedNotes), ("$escort", m.HasEscortMeal ? 1 : 0),
        ("$escortLocation", m.EscortLocation), ("$escortGuests", m.EscortGuestCount),
        ("$showStandard", m.ShowMealStandardOnOutput ? 1 : 0), ("$customerId", m.CustomerId?.ToString()),
        ("$undated", m.IsUndatedPreplan ? 1 : 0), ("$actualStandard", m.ActualMealStandard));

    /// <summary>
    /// Reads one row selected with the 35 MenuColumns, in that order.
    /// </summary>
    private static MenuRecord ReadMenu(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(0)),
        Name = Text(r, 1),
        MenuType = (MenuType)Int(r, 2),
        CustomerName = Text(r, 3),
        Location = Text(r, 4),
        GuestCount = Int(r, 5),
        PriceMode = (PriceMode)Int(r, 6),
        TotalPrice = Money(r, 7),
        PricePerPerson = Money(r, 8),
        MealCount = Int(r, 9, 1),
        UseDate = Date(r, 10),
        UseTime = Text(r, 11),
        Notes = Text(r, 12),
        CreatedAt = Date(r, 13) ?? default,
        UpdatedAt = Date(r, 14) ?? default,
        IsTemplate = Int(r, 15) == 1,
        IsArchived = Int(r, 16) == 1,
        IsCompleted = Int(r, 17) == 1,
        MenuNumber = Text(r, 18),
        TableCount = Int(r, 19, 1),
        MealPeriod = Text(r, 20),
        RawHeader = Text(r, 21),
        CustomerPreference = Text(r, 22),
        InternalNotes = Text(r, 23),
        RawMenuText = Text(r, 24),
        TeamName = Text(r, 25),
        BookingPerson = Text(r, 26),
        UnifiedNotes = Text(r, 27),
        HasEscortMeal = Int(r, 28) == 1,
        EscortLocation = Text(r, 29),
        EscortGuestCount = Int(r, 30),
        ShowMealStandardOnOutput = Int(r, 31, 1) == 1,
        CustomerId = Guid.TryParse(Text(r, 32), out var customerId) ? customerId : null,
        IsUndatedPreplan = Int(r, 33) == 1,
        ActualMealStandard = Money(r, 34),
    };

    /// <summary>
    /// Dishes of one owner (a menu in MenuDishes, a team meal in TeamMealDishes), in SortOrder.
    /// </summary>
    private static async Task<IReadOnlyList<MenuDish>> GetDishesAsync(SqliteConnection connection, string table, string keyColumn, Guid ownerId)
    {
        await using var command = connection.CreateCommand();
        // The table and key column are spliced into the SQL text because parameters can only carry
        // values. The one caller shown passes literal names. The owner id goes through $owner.
        command.CommandText = $"SELECT Id,Category,DishName,SortOrder,Quantity,Unit,Notes,Annotation FROM {table} WHERE {keyColumn}=$owner ORDER BY SortOrder";
        // The Guid is bound as ToString() text, so rows match only when the stored Guid text has
        // the same format.
        Add(command, ("$owner", ownerId.ToString()));
        var dishes = new List<MenuDish>();
        await using var r = await command.ExecuteReaderAsync();
        // MenuId is set from ownerId rather than read from the row, so a team meal dish carries
        // its meal's id in MenuId. A NULL Quantity reads as 1, and NULL text columns read as empty
        // strings.
        while (await r.ReadAsync())
            dishes.Add(new MenuDish
            {
                Id = Guid.Parse(r.GetString(0)),
                MenuId = ownerId,
                Category = Text(r, 1),
                DishName = Text(r, 2),
                SortOrder = Int(r, 3),
                Quantity = Money(r, 4) ?? 1,
                Unit = Text(r, 5),
                Notes = Text(r, 6),
                Annotation = Text(r, 7),
            });
        // An owner with no rows gives an empty list, not null.
        return dishes;
    }

    /// <summary>
    /// Loads a menu's meal plans in MealIndex order. Unlike the dishes, MenuId is read from the
    /// row, and a NULL UseDate or TotalPrice stays null.
    /// </summary>
    private static async Task<IReadOnlyList<MenuMealPlan>> GetMealPlansAsync(SqliteConnection connection, Guid menuId)
    {
        await using var command = connection.CreateCommand();
        // The column order here fixes the indexes 0–9 used below.
        command.CommandText = "SELECT Id,MenuId,MealIndex,MealPeriod,RawMenuText,UseDate,GuestCount,TotalPrice,EscortLocation,EscortGuestCount FROM MenuMealPlans WHERE MenuId=$menu ORDER BY MealIndex";
        Add(command, ("$menu", menuId.ToString()));
        var plans = new List<MenuMealPlan>();
        await using var r = await command.ExecuteReaderAsync();
        while (await r.ReadAsync())
            plans.Add(new MenuMealPlan
            {
                Id = Guid.Parse(r.GetString(0)),
                MenuId = Guid.Parse(r.GetString(1)),
                MealIndex = Int(r, 2),
                MealPeriod = Text(r, 3),
                RawMenuText = Text(r, 4),
                UseDate = Date(r, 5),
                GuestCount = Int(r, 6),
                TotalPrice = Money(r, 7),
                EscortLocation = Text(r, 8),
                EscortGuestCount = Int(r, 9),
            });
        return plans;
    }

    /// <summary>
    /// Reads a TeamGroups row by position: Id, TeamName, GuestCount, TotalMealCount, StartDate,
    /// EndDate, Contact, Notes, CreatedAt, UpdatedAt.
    /// </summary>
    private static TeamMenuGroup ReadTeam(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(0)),
        TeamName = Text(r, 1),
        GuestCount = Int(r, 2),
        TotalMealCount = Int(r, 3, 1),
        StartDate = Date(r, 4),
        EndDate = Date(r, 5),
        Contact = Text(r, 6),
        Notes = Text(r, 7),
        CreatedAt = Date(r, 8) ?? default,
        UpdatedAt = Date(r, 9) ?? default,
    };

    /// <summary>
    /// Loads a team's meals in MealIndex order, each with its dishes from TeamMealDishes.
    /// </summary>
    private static async Task<IReadOnlyList<TeamMeal>> GetMealsAsync(SqliteConnection connection, Guid teamId)
    {
        var meals = new List<TeamMeal>();
        // The block disposes the reader and its command before the per-meal dish queries start on
        // the same connection.
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Id,TeamMenuGroupId,MealIndex,MealType,UseDate,UseTime,Location,TotalPrice,PricePerPerson,Notes,IsCompleted FROM TeamMeals WHERE TeamMenuGroupId=$team ORDER BY MealIndex";
            Add(command, ("$team", teamId.ToString()));
            await using var r = await command.ExecuteReaderAsync();
            while (await r.ReadAsync())
                meals.Add(new TeamMeal
                {
                    Id = Guid.Parse(r.GetString(0)),
                    TeamMenuGroupId = Guid.Parse(r.GetString(1)),
                    MealIndex = Int(r, 2),
                    MealType = Text(r, 3),
                    UseDate = Date(r, 4),
                    UseTime = Text(r, 5),
                    Location = Text(r, 6),
                    TotalPrice = Money(r, 7),
                    PricePerPerson = Money(r, 8),
                    Notes = Text(r, 9),
                    IsCompleted = Int(r, 10) == 1,
                });
        }
        // This runs one query per meal, so a team with 3 meals costs 1 + 3 queries. Each meal's
        // Dishes list is replaced, not merged.
        foreach (var meal in meals) meal.Dishes = (await GetDishesAsync(connection, "TeamMealDishes", "TeamMealId", meal.Id)).ToList();
        return meals;
    }

    /// <summary>
    /// Row count of a table; callers pass fixed table names only.
    /// </summary>
    private static async Task<long> ScalarLongAsync(SqliteConnection connection, string table)
    {
        await using var command = connection.CreateCommand();
        // COUNT(*) has no WHERE clause, so it counts every row in the table whose name is spliced
        // in.
        command.CommandText = $"SELECT COUNT(*) FROM {table}";
        // COUNT(*) comes back boxed as a 64-bit integer, and Convert.ToInt64 unboxes it whatever
        // the boxed numeric type.
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// NULL reads as an empty string, so callers never see null text.
    /// </summary>
    private static string Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? string.Empty : r.GetString(i);

    /// <summary>
    /// The fallback covers only NULL. ReadMenu passes 1 for MealCount and TableCount, and for the
    /// display flag, so a NULL there reads as true through Int(r, 31, 1) == 1.
    /// </summary>
    private static int Int(SqliteDataReader r, int i, int fallback = 0) => r.IsDBNull(i) ? fallback : r.GetInt32(i);

    /// <summary>
    /// Read through double: REAL values come back without the ".0" scale GetDecimal would give
    /// (885 stays 885).
    /// </summary>
    private static decimal? Money(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : (decimal)r.GetDouble(i);

    /// <summary>
    /// Empty or whitespace text counts as no date. RoundtripKind restores the Kind written by "O":
    /// UTC text parses back as Utc and Unspecified text stays Unspecified. Text that doesn't parse
    /// throws FormatException.
    /// </summary>
    private static DateTime? Date(SqliteDataReader r, int i)
        => r.IsDBNull(i) || string.IsNullOrWhiteSpace(r.GetString(i)) ? null : DateTime.Parse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}

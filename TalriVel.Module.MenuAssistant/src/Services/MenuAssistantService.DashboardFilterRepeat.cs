/*
 * Matches menus against the filter's date by day, seven-day span or calendar month, and runs
 * parameterized SQLite statements that return no rows.
 */
using TalriVel.Module.MenuAssistant.Models;
using Microsoft.Data.Sqlite;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed partial class MenuAssistantService : IMenuAssistantService
{
    private sealed partial class DashboardFilter
    {
        internal bool IsUsedOnDate(MenuRecord menu)
        {
            return menu.UseDate?.Date == date.Date;
        }

        internal bool IsUsedInLastWeek(MenuRecord menu)
        {
            // With date 10 March, the span starts 4 March, six days back, so seven days count; a
            // null UseDate fails both lifted comparisons.
            return menu.UseDate >= date.Date.AddDays(-6) && menu.UseDate <= date.Date;
        }

        internal bool IsUsedInSameMonth(MenuRecord menu)
        {
            return menu.UseDate?.Year == date.Year && menu.UseDate?.Month == date.Month;
        }
    }

    private static async Task ExecuteNonQueryAsync(SqliteConnection connection, string sql, params (string name, object? value)[] values)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object? value) in values)
        {
            // Nulls become DBNull so the parameter is bound as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }
}

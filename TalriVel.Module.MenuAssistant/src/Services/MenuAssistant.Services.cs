/*
 * Reads menu records from a SQLite file in the module's data directory and builds dashboard
 * figures, favourite lists, filtered searches and upcoming-meal reminders from them. GetMenusAsync
 * and SearchAsync first await InitializeAsync, read the Menus rows, and then fill each record's
 * dishes, meal plans, usage and continuity over the same open connection. GetDashboardAsync and
 * GetRemindersAsync do no SQL of their own. They work on the list of non-template menus that
 * GetMenusAsync returns. The dashboard also counts reminders through GetRemindersAsync.
 */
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
    /// <summary>
    /// SearchAsync selects these columns, and GetMenusAsync spells out the same list in the same
    /// order, so ReadMenu gets rows of one shape from both queries.
    /// </summary>
    private const string MenuColumns = "Id,Name,MenuType,CustomerName,Location,GuestCount,PriceMode,TotalPrice,PricePerPerson,MealCount,UseDate,UseTime,Notes,CreatedAt,UpdatedAt,IsTemplate,IsArchived,IsCompleted,MenuNumber,TableCount,MealPeriod,RawHeader,CustomerPreference,InternalNotes,RawMenuText,TeamName,BookingPerson,UnifiedNotes,HasEscortMeal,EscortLocation,EscortGuestCount,ShowMealStandardOnOutput,CustomerId,IsUndatedPreplan,ActualMealStandard";
    private string DataDirectory => modulePathService.GetDataDirectory("MenuAssistant");

    /// <summary>
    /// When the application base directory contains the named folder segment, backups go to a fixed
    /// absolute directory. Otherwise they go to the backup directory the path service gives for
    /// this module.
    /// </summary>
    private string DataBackupDirectory => AppContext.BaseDirectory.Contains(@"\部署安装目录\", StringComparison.OrdinalIgnoreCase)
        ? Path.Combine(@"D:\自用软件\备份目录\TORRAVIA", "MenuAssistantData")
        : modulePathService.GetBackupDirectory("MenuAssistant");

    private string DatabasePath => Path.Combine(DataDirectory, "menu-assistant.db");

    private string LegacyDatabasePath => Path.Combine(modulePathService.GetModuleRoot("MenuAssistant"), "Data", "menu-assistant.db");
    /// <summary>
    /// With pooling off, disposing each connection releases the database file instead of keeping it
    /// held by a pool.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString();
    private void MigrateLegacyDatabaseIfNeeded()
    {
        // Returns without copying when the new database already exists, when both paths resolve to
        // the same file (compared case-insensitively), or when there is no legacy file. The
        // existence check keeps File.Copy from throwing, because File.Copy never overwrites.
        if (File.Exists(DatabasePath) || Path.GetFullPath(DatabasePath).Equals(Path.GetFullPath(LegacyDatabasePath), StringComparison.OrdinalIgnoreCase) || !File.Exists(LegacyDatabasePath)) return;
        // The file is copied, not moved, so the legacy database stays in place.
        File.Copy(LegacyDatabasePath, DatabasePath);
        logService.Information($"菜单助手数据库已从旧路径安全复制到：{DatabasePath}；旧数据库保留在：{LegacyDatabasePath}");
    }

    public async Task<DashboardSummary> GetDashboardAsync(DateTime date)
    {
        var menus = await GetMenusAsync(false);
        var current = menus.Where(x => IsDate(x.UseDate, date)).ToList();
        // Counts menus dated from the given day through six days later. A menu at offset 6 counts,
        // and one at offset 7 or before the day does not.
        var week = menus.Count(x => IsInWeek(x.UseDate));
        var month = menus.Count(x => x.UseDate?.Month == date.Month && x.UseDate?.Year == date.Year);
        // Takes the most frequent per-person price. OrderByDescending is stable, so a tie goes to
        // the group met first, that is, the most recently updated menu.
        var price = menus.Where(x => x.PricePerPerson.HasValue).GroupBy(x => x.PricePerPerson).OrderByDescending(x => x.Count()).FirstOrDefault()?.Key;
        // Menus with no per-person price are still grouped here, so every menu counts toward the
        // most common guest count.
        var guests = menus.GroupBy(x => x.GuestCount).OrderByDescending(x => x.Count()).FirstOrDefault()?.Key;
        var common = menus.OrderByDescending(x => x.UsageCount).FirstOrDefault()?.Name ?? string.Empty;
        var reminders = await GetRemindersAsync(date, 1);
        // Revenue per menu is TotalPrice, else PricePerPerson times GuestCount, else 0. For
        // example, a null total with 80 per person and 25 guests adds 2000.
        return new(current.Count, current.Sum(x => x.GuestCount), current.Sum(x => x.TotalPrice ?? x.PricePerPerson * x.GuestCount ?? 0), reminders.Count, week, month, price, guests, common);

        static bool IsDate(DateTime? value, DateTime day) => value?.Date == day.Date;
        bool IsInWeek(DateTime? value) => value.HasValue && (value.Value.Date - date.Date).TotalDays is >= 0 and <= 6;
    }

    public async Task<IReadOnlyList<MenuRecord>> GetMenusAsync(bool templates, MenuType? type = null)
    {
        await InitializeAsync();
        await using var db = new SqliteConnection(ConnectionString); await db.OpenAsync();
        await using var cmd = db.CreateCommand();
        // Only non-archived rows are returned, with the template flag matching the argument.
        // Newest updates come first.
        cmd.CommandText = "SELECT Id,Name,MenuType,CustomerName,Location,GuestCount,PriceMode,TotalPrice,PricePerPerson,MealCount,UseDate,UseTime,Notes,CreatedAt,UpdatedAt,IsTemplate,IsArchived,IsCompleted,MenuNumber,TableCount,MealPeriod,RawHeader,CustomerPreference,InternalNotes,RawMenuText,TeamName,BookingPerson,UnifiedNotes,HasEscortMeal,EscortLocation,EscortGuestCount,ShowMealStandardOnOutput,CustomerId,IsUndatedPreplan,ActualMealStandard FROM Menus WHERE IsTemplate=$template AND IsArchived=0" + (type is null ? "" : " AND MenuType=$type") + " ORDER BY UpdatedAt DESC";
        cmd.Parameters.AddWithValue("$template", templates ? 1 : 0);
        if (type is not null) cmd.Parameters.AddWithValue("$type", (int)type);
        var menus = new List<MenuRecord>(); await using var r = await cmd.ExecuteReaderAsync(); while (await r.ReadAsync()) menus.Add(ReadMenu(r));
        // Child data is loaded per menu after all rows are read, which costs four further lookups
        // for each menu.
        foreach (var menu in menus) { menu.Dishes = (await GetDishesAsync(db,"MenuDishes","MenuId",menu.Id)).ToList(); menu.MealPlans = (await GetMealPlansAsync(db, menu.Id)).ToList(); await PopulateUsageAsync(db,menu); await PopulateContinuityAsync(db,menu); }
        return menus;
    }

    public async Task<IReadOnlyList<MenuRecord>> GetFavoriteMenusAsync(int maximum = 10)
    {
        await InitializeAsync();
        await using var db = new SqliteConnection(ConnectionString); await db.OpenAsync();
        var templates = await GetMenusAsync(true);
        var formal = await GetMenusAsync(false);
        // Favourites from templates and formal menus are merged and ranked by usage, with the
        // latest use breaking ties. A maximum of zero or less returns an empty list.
        return templates.Concat(formal).Where(x => x.IsFavorite).OrderByDescending(x => x.UsageCount).ThenByDescending(x => x.LastUsedAt).Take(maximum).ToList();
    }

    public async Task SetFavoriteAsync(Guid menuId, bool favorite)
    {
        await InitializeAsync();
        await using var db = new SqliteConnection(ConnectionString); await db.OpenAsync();
        if (favorite)
            await ExecuteAsync(db, "INSERT OR IGNORE INTO MenuFavorites VALUES($id,$time)", ("$id", menuId.ToString()), ("$time", DateTime.Now.ToString("O")));
        else
            await ExecuteAsync(db, "DELETE FROM MenuFavorites WHERE MenuId=$id", ("$id", menuId.ToString()));
    }

    public async Task<IReadOnlyList<MenuRecord>> SearchAsync(MenuSearchQuery q)
    {
        var today = DateTime.Today;
        // The All scope, and any scope not listed, falls to DateTime.MinValue, but the date
        // predicate below is only added for scopes other than All.
        var earliest = q.DateScope switch
        {
            MenuDateScope.RecentThreeMonths => today.AddMonths(-3),
            MenuDateScope.RecentYear => today.AddYears(-1),
            _ => DateTime.MinValue,
        };
        await InitializeAsync();
        await using var db = new SqliteConnection(ConnectionString); await db.OpenAsync(); await using var cmd = db.CreateCommand();
        var predicates = new List<string> { "IsArchived=0" };
        // Undated menus still match a date scope. Dates are bound as yyyy-MM-dd strings and
        // compared through SQLite's date().
        if (q.DateScope != MenuDateScope.All) { predicates.Add("(UseDate IS NULL OR date(UseDate)>=date($earliest))"); Add(cmd, ("$earliest", earliest.ToString("yyyy-MM-dd"))); }
        if (q.MenuType is not null) { predicates.Add("MenuType=$type"); Add(cmd, ("$type", (int)q.MenuType)); }
        // A guest count matches when either the menu itself or any of its meal plans has it.
        if (q.GuestCount is not null) { predicates.Add("(GuestCount=$guests OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND searchMeal.GuestCount=$guests))"); Add(cmd, ("$guests", q.GuestCount)); }
        if (q.MealCount is not null) { predicates.Add("MealCount=$meals"); Add(cmd, ("$meals", q.MealCount)); }
        if (q.UseDate is not null) { predicates.Add("(date(UseDate)=date($useDate) OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND date(searchMeal.UseDate)=date($useDate)))"); Add(cmd, ("$useDate", q.UseDate.Value.ToString("yyyy-MM-dd"))); }
        // Text filters are trimmed and wrapped in % so they match anywhere. SQLite's LIKE ignores
        // case only for ASCII letters.
        if (!string.IsNullOrWhiteSpace(q.Location)) { predicates.Add("Location LIKE $location"); Add(cmd, ("$location", $"%{q.Location.Trim()}%")); }
        if (!string.IsNullOrWhiteSpace(q.Keyword)) { predicates.Add("(Name LIKE $keyword OR CustomerName LIKE $keyword OR TeamName LIKE $keyword OR BookingPerson LIKE $keyword OR Notes LIKE $keyword OR RawMenuText LIKE $keyword OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND searchMeal.RawMenuText LIKE $keyword))"); Add(cmd, ("$keyword", $"%{q.Keyword.Trim()}%")); }
        if (!string.IsNullOrWhiteSpace(q.DishName)) { predicates.Add("(EXISTS (SELECT 1 FROM MenuDishes searchDish WHERE searchDish.MenuId=Menus.Id AND searchDish.DishName LIKE $dish) OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND searchMeal.RawMenuText LIKE $dish))"); Add(cmd, ("$dish", $"%{q.DishName.Trim()}%")); }
        // Totals match within 1 either way. A menu without TotalPrice uses GuestCount times
        // PricePerPerson, so a query of 2000 matches 25 guests at 80 or a meal plan totalling
        // 2000.5.
        if (q.TotalPrice is not null) { predicates.Add("(ABS(COALESCE(TotalPrice, GuestCount * COALESCE(PricePerPerson,0)) - $total) <= 1 OR EXISTS (SELECT 1 FROM MenuMealPlans searchMeal WHERE searchMeal.MenuId=Menus.Id AND ABS(COALESCE(searchMeal.TotalPrice,0)-$total)<=1))"); Add(cmd, ("$total", q.TotalPrice)); }
        // Per-person prices match within 0.1. When PricePerPerson is null the price is derived
        // from the total, and a guest count of 0 yields 0 instead of dividing by zero.
        if (q.PricePerPerson is not null) { predicates.Add("ABS(COALESCE(PricePerPerson, CASE WHEN GuestCount=0 THEN 0 ELSE COALESCE(TotalPrice,0)/GuestCount END) - $perPerson) <= 0.1"); Add(cmd, ("$perPerson", q.PricePerPerson)); }
        // The predicate list always holds IsArchived=0, so the WHERE clause is never empty.
        // Templates are not excluded, so both templates and formal menus can appear.
        cmd.CommandText = $"SELECT {MenuColumns} FROM Menus WHERE {string.Join(" AND ", predicates)} ORDER BY UpdatedAt DESC"; var menus = new List<MenuRecord>(); await using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) menus.Add(ReadMenu(r));
        foreach (var menu in menus) { menu.Dishes = (await GetDishesAsync(db, "MenuDishes", "MenuId", menu.Id)).ToList(); menu.MealPlans = (await GetMealPlansAsync(db, menu.Id)).ToList(); await PopulateUsageAsync(db, menu); await PopulateContinuityAsync(db,menu); }
        return menus;
    }

    public async Task<IReadOnlyList<ReminderItem>> GetRemindersAsync(DateTime date, int days)
    {
        var reminders = new List<ReminderItem>();
        // Only formal menus that are not marked completed can produce reminders.
        foreach (var menu in (await GetMenusAsync(false)).Where(menu => !menu.IsCompleted))
        {
            if (menu.MealCount > 1 && menu.MealPlans.Count > 0)
            {
                foreach (var meal in menu.MealPlans.Where(meal => IsReminderDate(meal.UseDate, date, days)).OrderBy(meal => meal.UseDate).ThenBy(meal => meal.MealIndex))
                {
                    // A meal plan with no positive guest count falls back to the menu's guest
                    // count.
                    var guests = meal.GuestCount > 0 ? meal.GuestCount : menu.GuestCount;
                    var amount = meal.TotalPrice ?? menu.PricePerPerson;
                    // In per-person mode the amount is already a unit price. Otherwise it is
                    // divided by guests, for example 2000 / 25 = 80. With no guests or no meal total
                    // it falls back to the menu's PricePerPerson.
                    var unit = menu.PriceMode == PriceMode.PerPerson ? amount : guests > 0 && meal.TotalPrice.HasValue ? meal.TotalPrice.Value / guests : menu.PricePerPerson;
                    // The contact prefers TeamName, then CustomerName, then Location. The
                    // null-forgiving UseDate is sound because IsReminderDate rejects null dates.
                    // The last value is the number of whole days from the given date.
                    reminders.Add(new(menu.Id, $"{menu.Name} · 第{meal.MealIndex}/{menu.MealCount}餐 {meal.MealPeriod}", meal.UseDate!.Value, !string.IsNullOrWhiteSpace(menu.TeamName) ? menu.TeamName : string.IsNullOrWhiteSpace(menu.CustomerName) ? menu.Location : menu.CustomerName, guests, unit, (meal.UseDate.Value.Date - date.Date).Days));
                }
                // A multi-meal menu with plans never falls through to its own UseDate, even when
                // none of its meals lies in the window.
                continue;
            }
            // A single-meal menu, or a menu without plans, reminds once on its own date and uses
            // its PricePerPerson as the unit price.
            if (IsReminderDate(menu.UseDate, date, days)) reminders.Add(new(menu.Id, menu.Name, menu.UseDate!.Value, string.IsNullOrWhiteSpace(menu.CustomerName) ? menu.Location : menu.CustomerName, menu.GuestCount, menu.PricePerPerson, (menu.UseDate.Value.Date - date.Date).Days));
        }
        return reminders;
    }

    /// <summary>
    /// Time of day is ignored. The window runs from offset 0 to the smaller of 7 and days. With
    /// days = 1 it covers today and tomorrow, with 30 it still stops at 7, and a negative days
    /// value matches nothing.
    /// </summary>
    private static bool IsReminderDate(DateTime? useDate, DateTime date, int days)
    {
        if (useDate is null) return false;
        var offset = (useDate.Value.Date - date.Date).Days;
        return offset is >= 0 and <= 7 && offset <= days;
    }
}

/*
 * Reads and writes the dish catalog and the customer preference list in SQLite, copies team menus
 * and single meals, and builds dish suggestions and usage statistics from the catalog and saved
 * menus. Each database method calls InitializeAsync first and then opens its own connection for
 * one query or statement. The team copy methods load every team through GetTeamsAsync, pick one by
 * Id and hand the changed object to SaveTeamAsync. Statistics join the saved menus with the
 * catalog by trimmed dish name, ignoring case.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>排菜盒子核心服务。</summary>
public sealed partial class MenuAssistantService : IMenuAssistantService
{
    public async Task<TeamMenuGroup> CopyTeamAsync(Guid teamId, DateTime? newStartDate)
    {
        // Single throws if no team has this Id.
        var source = (await GetTeamsAsync()).Single(x => x.Id == teamId);
        // The day offset is applied to every copied date. For example, a source start of the 3rd
        // and a new start of the 10th gives 7, so a meal on the 5th moves to the 12th. If either
        // start date is null, the offset is 0 and the dates stay as they are.
        int offset = newStartDate.HasValue && source.StartDate.HasValue ? (newStartDate.Value.Date - source.StartDate.Value.Date).Days : 0;
        // The copy gets no Id from the source. Its meals and dishes are rebuilt through CloneDish,
        // so the copy shares no lists with the source.
        var copy = new TeamMenuGroup { TeamName = source.TeamName + "（副本）", GuestCount = source.GuestCount, TotalMealCount = source.TotalMealCount, StartDate = source.StartDate?.AddDays(offset), EndDate = source.EndDate?.AddDays(offset), Contact = source.Contact, Notes = source.Notes, Meals = source.Meals.Select(m => new TeamMeal { MealIndex = m.MealIndex, MealType = m.MealType, UseDate = m.UseDate?.AddDays(offset), UseTime = m.UseTime, Location = m.Location, TotalPrice = m.TotalPrice, PricePerPerson = m.PricePerPerson, Notes = m.Notes, Dishes = m.Dishes.Select(CloneDish).ToList() }).ToList() };
        await SaveTeamAsync(copy);
        return copy;
    }

    public async Task CopyPreviousMealDishesAsync(Guid teamId, int mealIndex)
    {
        var team = (await GetTeamsAsync()).Single(x => x.Id == teamId);
        var target = team.Meals.Single(x => x.MealIndex == mealIndex);
        // Takes the nearest lower MealIndex rather than index minus one. With meals 1, 2 and 4,
        // target 4 copies from meal 2.
        var previous = team.Meals.Where(x => x.MealIndex < mealIndex).OrderByDescending(x => x.MealIndex).FirstOrDefault() ?? throw new InvalidOperationException("没有可复制的上一餐。");
        // Replaces the target's dishes wholesale; nothing is merged.
        target.Dishes = previous.Dishes.Select(CloneDish).ToList();
        await SaveTeamAsync(team);
    }

    public async Task<IReadOnlyList<DishCatalogItem>> GetDishCatalogAsync(string keyword = "")
    {
        await InitializeAsync();
        await using var conn=new SqliteConnection(ConnectionString);
        await conn.OpenAsync();
        await using var cmd=conn.CreateCommand();
        cmd.CommandText="SELECT Id,Name,Category,Unit,Notes,IsEnabled,COALESCE(MainIngredients,'') FROM DishCatalog WHERE Name LIKE $q OR Category LIKE $q OR COALESCE(MainIngredients,'') LIKE $q ORDER BY Name";
        // An empty keyword gives the pattern "%%", which matches every row whose Name, Category or
        // MainIngredients is not null.
        cmd.Parameters.AddWithValue("$q","%"+keyword+"%");
        var items=new List<DishCatalogItem>();
        await using var r=await cmd.ExecuteReaderAsync();
        while(await r.ReadAsync()) items.Add(new(){Id=Guid.Parse(r.GetString(0)),Name=r.GetString(1),Category=r.GetString(2),Unit=r.GetString(3),Notes=r.GetString(4),IsEnabled=r.GetInt32(5)==1,MainIngredients=r.GetString(6)});
        return items;
    }

    public async Task<IReadOnlyList<DishSuggestion>> GetDishSuggestionsAsync(string keyword, int maximum = 10)
    {
        // A blank keyword or a non-positive maximum returns an empty list without touching the
        // database.
        if (string.IsNullOrWhiteSpace(keyword) || maximum <= 0) return Array.Empty<DishSuggestion>();
        await InitializeAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // UNION ALL keeps one row per enabled catalog hit and one per dish row in a non-archived
        // menu, so COUNT(*) measures how often a name occurs. Grouping ignores case. The ranking
        // places an exact match first, then a prefix match, then higher usage. For "fish", the
        // order is "fish", then "fish soup", then "grilled fish". Category, Unit and Notes come
        // from one row of each group.
        command.CommandText = """
SELECT DishName, Category, Unit, Notes, COUNT(*) AS UsageCount
FROM (
    SELECT d.Name AS DishName, d.Category, d.Unit, d.Notes
    FROM DishCatalog d
    WHERE d.IsEnabled=1 AND (d.Name LIKE $q OR d.Category LIKE $q OR COALESCE(d.MainIngredients,'') LIKE $q)
    UNION ALL
    SELECT md.DishName, md.Category, md.Unit, md.Notes
    FROM MenuDishes md
    JOIN Menus m ON m.Id=md.MenuId
    WHERE m.IsArchived=0 AND md.DishName LIKE $q
) matches
WHERE TRIM(COALESCE(DishName,'')) <> ''
GROUP BY DishName COLLATE NOCASE
ORDER BY CASE WHEN DishName=$exact THEN 0 ELSE 1 END,
         CASE WHEN DishName LIKE $prefix THEN 0 ELSE 1 END,
         UsageCount DESC, DishName COLLATE NOCASE
LIMIT $max
""";
        // All three patterns use the trimmed keyword, so surrounding spaces do not affect
        // matching.
        command.Parameters.AddWithValue("$q", "%" + keyword.Trim() + "%");
        command.Parameters.AddWithValue("$exact", keyword.Trim());
        command.Parameters.AddWithValue("$prefix", keyword.Trim() + "%");
        command.Parameters.AddWithValue("$max", maximum);
        var result=new List<DishSuggestion>();
        await using var reader=await command.ExecuteReaderAsync();
        while(await reader.ReadAsync())
            result.Add(new DishSuggestion(reader.GetString(0), reader.IsDBNull(1)?string.Empty:reader.GetString(1), reader.IsDBNull(2)?string.Empty:reader.GetString(2), reader.IsDBNull(3)?string.Empty:reader.GetString(3), reader.GetInt32(4)));
        return result;
    }
    public async Task SaveDishAsync(DishCatalogItem dish)
    {
        await InitializeAsync();
        dish.Name=dish.Name.Trim();
        // A blank ingredient field is filled from the dish name by the recognizer; otherwise the
        // given value is kept after trimming.
        dish.MainIngredients = string.IsNullOrWhiteSpace(dish.MainIngredients)
            ? DishIngredientRecognizer.Recognize(dish.Name)
            : dish.MainIngredients.Trim();
        await using var conn=new SqliteConnection(ConnectionString);
        await conn.OpenAsync();
        await using (var find=conn.CreateCommand())
        {
            find.CommandText="SELECT Id FROM DishCatalog WHERE Name=$name COLLATE NOCASE LIMIT 1";
            find.Parameters.AddWithValue("$name",dish.Name);
            // If no row is found, Convert.ToString gives an empty string, TryParse fails, and the
            // caller's Id is kept.
            var existing=Convert.ToString(await find.ExecuteScalarAsync());
            // Adopting the Id of a row with the same name, ignoring case, turns the upsert below
            // into an update instead of a second row for that name. The passed object's Id is
            // changed as well.
            if(Guid.TryParse(existing,out var id)) dish.Id=id;
        }
        await ExecuteAsync(conn,"INSERT INTO DishCatalog(Id,Name,Category,Unit,Notes,IsEnabled,MainIngredients) VALUES($id,$name,$category,$unit,$notes,$enabled,$ingredients) ON CONFLICT(Id) DO UPDATE SET Name=$name,Category=$category,Unit=$unit,Notes=$notes,IsEnabled=$enabled,MainIngredients=$ingredients;",("$id",dish.Id.ToString()),("$name",dish.Name),("$category",dish.Category),("$unit",dish.Unit),("$notes",dish.Notes),("$enabled",dish.IsEnabled?1:0),("$ingredients",dish.MainIngredients));
    }
    /// <summary>
    /// Deleting an Id that has no row changes nothing.
    /// </summary>
    public async Task DeleteDishAsync(Guid id){await InitializeAsync();await using var conn=new SqliteConnection(ConnectionString);await conn.OpenAsync();await ExecuteAsync(conn,"DELETE FROM DishCatalog WHERE Id=$id",("$id",id.ToString()));}

    public async Task<IReadOnlyList<DishStatistic>> GetDishStatisticsAsync(string keyword = "")
    {
        var menus = await GetMenusAsync(false);
        // Catalog names are trimmed and matched ignoring case, the same way as the grouping below.
        var catalog = (await GetDishCatalogAsync()).ToDictionary(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase);
        return menus
            .SelectMany(menu => menu.Dishes.Where(d => !string.IsNullOrWhiteSpace(d.DishName)).Select(d => (menu, d)))
            .Where(x => string.IsNullOrWhiteSpace(keyword) || x.d.DishName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.d.DishName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // The first occurrence supplies the displayed name. Catalog category and unit take
                // precedence over the menu dish's values.
                var dish = group.First().d;
                var item = catalog.GetValueOrDefault(dish.DishName.Trim());
                // MenuCount counts distinct menus, so a dish listed twice in one menu counts once.
                // TotalServings sums CalculateServings over every occurrence. The last field is
                // the latest UpdatedAt among those menus.
                return new DishStatistic(
                    dish.DishName.Trim(),
                    item?.Category ?? dish.Category,
                    item?.MainIngredients ?? string.Empty,
                    item?.Unit ?? dish.Unit,
                    group.Select(x => x.menu.Id).Distinct().Count(),
                    group.Sum(x => CalculateServings(x.menu, x.d)),
                    group.Max(x => x.menu.UpdatedAt));
            })
            .OrderByDescending(x => x.MenuCount)
            .ThenByDescending(x => x.TotalServings)
            .ThenBy(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// Lists customers whose name contains the keyword, ordered by name. UpdatedAt is stored as
    /// text and parsed with DateTime.Parse.
    /// </summary>
    public async Task<IReadOnlyList<CustomerPreference>> GetCustomersAsync(string keyword = ""){await InitializeAsync();await using var conn=new SqliteConnection(ConnectionString);await conn.OpenAsync();await using var cmd=conn.CreateCommand();cmd.CommandText="SELECT Id,Name,Preference,Notes,UpdatedAt FROM CustomerPreferences WHERE Name LIKE $q ORDER BY Name";cmd.Parameters.AddWithValue("$q","%"+keyword+"%");var items=new List<CustomerPreference>();await using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())items.Add(new(){Id=Guid.Parse(r.GetString(0)),Name=r.GetString(1),Preference=r.GetString(2),Notes=r.GetString(3),UpdatedAt=DateTime.Parse(r.GetString(4))});return items;}
}

/*
 * Declares an asynchronous contract for loading, saving and deleting budget menu teams, days,
 * meals and templates, storing template shortcut ids, and producing a backup returned as a string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalriVel.Module.BudgetMenu.Models;

namespace TalriVel.Module.BudgetMenu.Services;

public interface IBudgetMenuService
{
    Task InitializeAsync();
    Task<IReadOnlyList<BudgetMenuTeam>> GetTeamsAsync();
    Task SaveTeamAsync(BudgetMenuTeam team);
    Task SaveDayAsync(BudgetMenuTeam team, BudgetMenuDay day);
    /// <summary>
    /// Takes a team's whole list of days in one call, where SaveDayAsync takes a single day.
    /// </summary>
    Task SavePlanAsync(BudgetMenuTeam team, IReadOnlyList<BudgetMenuDay> days);
    Task DeleteDayAsync(Guid dayId);
    Task DeleteMealAsync(Guid mealId);
    Task DeleteTeamAsync(Guid teamId);
    Task<IReadOnlyList<BudgetMenuTemplate>> GetTemplatesAsync();
    Task SaveTemplateAsync(BudgetMenuTemplate template);
    Task DeleteTemplateAsync(Guid templateId);
    Task<IReadOnlyList<Guid>> GetTemplateShortcutIdsAsync();
    Task SaveTemplateShortcutIdsAsync(IReadOnlyCollection<Guid> templateIds);
    Task<string> BackupAsync();
}

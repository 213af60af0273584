namespace TalriVel.Module.BudgetMenu.Models;

/// <summary>
/// 菜单库中的一张餐卡：团队、所在日期与该餐。
/// </summary>
public sealed record BudgetLibraryMealCard(BudgetMenuTeam Team, BudgetMenuDay Day, BudgetMeal Meal);

/// <summary>
/// 菜单库中按餐别（中餐/晚餐……）分组的餐卡。
/// </summary>
public sealed record BudgetLibraryMealGroup(string MealPeriod, IReadOnlyList<BudgetLibraryMealCard> Cards);

/*
 * Holds a stored menu template whose MenuText can pack several meals joined by MealSeparator.
 * SplitMeals and JoinMeals convert between that text and a list of meals, normalizing line
 * endings, trimming each meal and dropping blank ones. Meals and MealCount are recomputed from
 * MenuText on every read.
 */
namespace TalriVel.Module.BudgetMenu.Models;

/// <summary>
/// 菜单模板（表 BudgetMenuTemplates）。多餐模板的各餐以 MealSeparator 连接，菜单助手按同一分隔符拆分。
/// </summary>
public sealed class BudgetMenuTemplate
{
    public const string MealSeparator = "\n---WN-MENU-MEAL---\n";

    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public string MenuText { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public int DefaultGuestCount { get; set; }
    public decimal? DefaultMealStandard { get; set; }

    /// <summary>
    /// Pieces are trimmed and blank pieces dropped, as the menu assistant reads them.
    /// </summary>
    public IReadOnlyList<string> Meals => SplitMeals(MenuText);

    public int MealCount => Meals.Count;

    /// <summary>
    /// Line endings are turned into \n before splitting because the separator is built with \n, so
    /// text typed with \r\n still splits: "A\r\n&lt;separator line&gt;\r\nB" gives ["A", "B"].
    /// </summary>
    public static IReadOnlyList<string> SplitMeals(string? text) =>
        (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n')
            .Split(MealSeparator, StringSplitOptions.None)
            .Select(meal => meal.Trim())
            .Where(meal => meal.Length > 0)
            .ToList();

    public static string JoinMeals(IEnumerable<string> meals) =>
        string.Join(MealSeparator, meals.Select(meal => (meal ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim())
            .Where(meal => meal.Length > 0));
}

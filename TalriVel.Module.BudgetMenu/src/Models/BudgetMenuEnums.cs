namespace TalriVel.Module.BudgetMenu.Models;

/// <summary>
/// 餐标单位；以成员名文本存入数据库（默认 PerPerson）。
/// </summary>
public enum BudgetMealStandardUnit
{
    /// <summary>元/位。</summary>
    PerPerson,

    /// <summary>元（整桌）。</summary>
    PerTable
}

/// <summary>
/// 菜单库显示方式。
/// </summary>
public enum BudgetLibraryViewMode
{
    /// <summary>按餐次顺序逐张显示。</summary>
    MealCards,

    /// <summary>按餐别分组显示。</summary>
    MealPeriodGroups
}

/// <summary>
/// 团队默认值（地点、人数、桌数、餐标）应用到餐次的范围。
/// </summary>
public enum BudgetUpdateScope
{
    /// <summary>仅未手动修改过的字段。</summary>
    Unmodified,

    /// <summary>全部餐次，覆盖手动修改。</summary>
    All
}

/// <summary>
/// 模板导入排菜的方式。
/// </summary>
public enum BudgetTemplateImportMode
{
    /// <summary>按点击顺序覆盖前几餐。</summary>
    Overwrite,

    /// <summary>追加到计划末尾。</summary>
    Append
}

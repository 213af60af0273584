/*
 * Maps a dish name to one main ingredient by substring search over a fixed word list, and returns
 * an empty string when nothing matches.
 */
namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>按精确词典把菜品名称解析为主要原料，不猜测菜系或场景。</summary>
public static class DishIngredientRecognizer
{
    private static readonly string[] PreciseIngredients =
    [
        "澳洲龙虾", "波士顿龙虾", "小青龙", "龙虾",
        "鲈鱼", "桂鱼", "鳜鱼", "石斑鱼", "多宝鱼", "黄鱼", "带鱼", "鲳鱼", "甲鱼", "河豚", "三文鱼", "金枪鱼",
        "虾仁", "明虾", "基围虾", "河虾", "大虾",
        "螃蟹", "大闸蟹", "梭子蟹", "海参", "鲍鱼", "扇贝", "生蚝", "蛏子", "鱿鱼", "墨鱼",
        "牛肉", "牛腩", "牛排", "羊肉", "羊排", "猪蹄", "排骨", "五花肉", "里脊", "鸡丁", "鸡翅", "鸡腿", "鸡",
        "鸭", "鹅", "鸽子", "乳鸽", "兔肉",
        "豆腐", "菌菇", "竹笋"
    ];

    // Words too broad to auto-map
    private static readonly HashSet<string> TooBroad = new(StringComparer.OrdinalIgnoreCase)
    {
        "蔬菜", "青菜", "时蔬", "素菜", "小炒", "什锦"
    };

    public static string Recognize(string dishName)
    {
        if (string.IsNullOrWhiteSpace(dishName))
        {
            return string.Empty;
        }

        // Sort by length descending so longer names (more specific) win
        foreach (var ingredient in PreciseIngredients.OrderByDescending(x => x.Length))
        {
            // A plain substring test that ignores case; the first hit in length order is the only
            // result.
            if (dishName.Contains(ingredient, StringComparison.OrdinalIgnoreCase)
                && !TooBroad.Contains(ingredient))
            {
                // 鸡丁归入鸡。
                return ingredient == "鸡丁" ? "鸡" : ingredient;
            }
        }

        return string.Empty; // 无法判定，不自动匹配
    }
}

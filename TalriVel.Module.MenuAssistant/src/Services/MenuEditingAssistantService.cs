using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>编辑器辅助：按菜名关键字归类，并对正在编辑的菜单做体检。</summary>
public static class MenuEditingAssistantService
{
    /// <summary>
    /// Keyword groups in the order they are tried; the first group with a keyword contained in
    /// the name wins, and a name matching none is a hot dish.
    /// </summary>
    private static readonly (string Category, string[] Keywords)[] CategoryKeywords =
    [
        ("饮品", ["冷饮", "饮料", "饮品", "果汁", "豆浆", "酸奶", "奶茶", "红茶", "绿茶", "花茶", "咖啡", "可乐", "雪碧", "啤酒", "红酒", "白酒", "黄酒", "矿泉水"]),
        ("水果", ["水果", "果盘", "鲜果", "整果"]),
        ("冷菜", ["冷菜", "凉菜", "冷盘", "凉拌", "拌", "卤", "醉", "熏", "味碟", "刺身", "冷"]),
        ("汤羹", ["汤", "羹"]),
        ("主食", ["米饭", "炒饭", "面条", "炒面", "拉面", "粥", "馒头", "花卷", "主食"]),
        ("点心", ["点心", "包子", "饺", "烧卖", "酥", "糕", "春卷", "甜品"]),
    ];

    public static string ClassifyDish(string dishName)
    {
        var name = (dishName ?? string.Empty).Trim();
        if (name.Length == 0) return "其他";
        foreach (var (category, keywords) in CategoryKeywords)
            if (keywords.Any(keyword => name.Contains(keyword, StringComparison.Ordinal)))
                return category;
        return "热菜";
    }

    /// <summary>
    /// Checks the header fields and the dish list. Each message names its field (日期, 包厢, 人数,
    /// 餐标) so the view can focus it; dish findings name none and focus the menu text.
    /// </summary>
    public static IEnumerable<EditorDiagnostic> Analyze(MenuRecord menu, IEnumerable<MenuDish> dishes)
    {
        var diagnostics = new List<EditorDiagnostic>();
        if (menu is null) return diagnostics;
        if (menu.UseDate is null && !menu.IsUndatedPreplan)
            diagnostics.Add(new(EditorDiagnosticSeverity.Warning, "未填写用餐日期"));
        if (string.IsNullOrWhiteSpace(menu.MenuNumber) && string.IsNullOrWhiteSpace(menu.Location))
            diagnostics.Add(new(EditorDiagnosticSeverity.Warning, "未填写包厢或地点"));
        if (menu.GuestCount <= 0)
            diagnostics.Add(new(EditorDiagnosticSeverity.Warning, "未填写人数"));
        var price = menu.PriceMode == PriceMode.PerPerson ? menu.PricePerPerson : menu.TotalPrice;
        if (price is null or <= 0)
            diagnostics.Add(new(EditorDiagnosticSeverity.Information, "未填写餐标"));
        var names = (dishes ?? []).Select(dish => dish.DishName?.Trim() ?? string.Empty).Where(name => name.Length > 0).ToList();
        if (names.Count == 0)
            diagnostics.Add(new(EditorDiagnosticSeverity.Error, "菜单中还没有菜品"));
        foreach (var repeated in names.GroupBy(name => name, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
            diagnostics.Add(new(EditorDiagnosticSeverity.Warning, $"菜品“{repeated.Key}”重复出现 {repeated.Count()} 次"));
        return diagnostics;
    }
}

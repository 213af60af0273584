namespace TalriVel.Core;

/// <summary>
/// 编辑器菜品编号排除规则：完全匹配的菜名与包含关键字，均为按行分隔的文本。
/// </summary>
public static class EditorDishNumberingPolicy
{
    /// <summary>
    /// Each setter replaces a whole array, so a reader sees either the old or the new list; the two
    /// fields are replaced one after the other, not together.
    /// </summary>
    private static volatile string[] exactNames = [];
    private static volatile string[] keywords = [];

    public static bool IsExcluded(string dishName)
    {
        var name = dishName.Trim();
        // A blank name is never excluded.
        if (name.Length == 0) return false;
        return exactNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            || keywords.Any(keyword => name.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    public static void SetExcludedDishNames(string exactLines, string keywordLines)
    {
        exactNames = SplitLines(exactLines);
        keywords = SplitLines(keywordLines);
    }

    /// <summary>
    /// Trims each line, drops blank and repeated lines and joins them with new lines.
    /// </summary>
    public static string NormalizeSetting(string? setting) => string.Join(Environment.NewLine, SplitLines(setting));

    private static string[] SplitLines(string? text) => (text ?? string.Empty)
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
}

/*
 * Splits release-note text into four sections with a single line-by-line pass. Lines before any
 * keyword line go to the summary, and each later line goes to whichever section the most recent
 * keyword line selected. Each section's entries are joined at the end, and a section with no
 * entries gets its own fallback text.
 */
using System.Collections.Generic;

namespace TalriVel.Module.UpdateCenter.Models;

public sealed record ReleaseNoteSections(
    string Summary,
    string NewFeatures,
    string FixedIssues,
    string Notices)
{
    /// <summary>解析 Markdown 分组；空内容显示“未提供更新说明。”。</summary>
    public static ReleaseNoteSections Parse(string? releaseNotes)
    {
        if (string.IsNullOrWhiteSpace(releaseNotes))
        {
            return new ReleaseNoteSections("未提供更新说明。", "未提供", "未提供", "无");
        }

        // The variable current only ever holds one of these four keys, so the lookup when adding a
        // line cannot miss.
        var groups = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["summary"] = new(), ["new"] = new(), ["fix"] = new(), ["notice"] = new()
        };
        var current = "summary";
        // Carriage returns are removed first so that CRLF and LF text both split cleanly on '\n'.
        foreach (var raw in releaseNotes.Replace("\r", string.Empty, System.StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Any line other than a bullet entry that contains a keyword switches the section and is
            // dropped, not only a marked heading. Keywords are checked in order, so a line matching
            // both new and fix goes to new.
            var isBullet = line[0] is '-' or '•' || (line[0] == '*' && !line.StartsWith("**", System.StringComparison.Ordinal));
            // Bullets get an empty heading, so an entry like "- 修复崩溃" stays in the current section
            // instead of switching it.
            var heading = isBullet ? string.Empty : line.TrimStart('#', ' ', '[', '【').TrimEnd(']', '】', ':', '：').Trim();
            if (heading.Contains("新增", System.StringComparison.OrdinalIgnoreCase) || heading.Contains("功能", System.StringComparison.OrdinalIgnoreCase))
            {
                current = "new";
                continue;
            }

            if (heading.Contains("修复", System.StringComparison.OrdinalIgnoreCase) || heading.Contains("问题", System.StringComparison.OrdinalIgnoreCase))
            {
                current = "fix";
                continue;
            }

            if (heading.Contains("注意", System.StringComparison.OrdinalIgnoreCase))
            {
                current = "notice";
                continue;
            }

            // Leading bullet marks and spaces are stripped, so "- 修复崩溃" is stored as "修复崩溃".
            groups[current].Add(line.TrimStart('-', '*', '•', ' '));
        }

        static string Join(IReadOnlyCollection<string> values, string fallback)
            => values.Count == 0 ? fallback : string.Join(System.Environment.NewLine, values);

        return new ReleaseNoteSections(
            Join(groups["summary"], "版本更新说明"),
            Join(groups["new"], "未单独列出"),
            Join(groups["fix"], "未单独列出"),
            Join(groups["notice"], "无"));
    }
}

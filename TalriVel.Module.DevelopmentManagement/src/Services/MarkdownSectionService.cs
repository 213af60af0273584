/*
 * Splits Markdown into heading sections by character offset and rewrites them. Each section runs
 * from its heading to the next heading of equal or higher rank, so subheadings stay inside their
 * parent; Read and Replace need a section parsed from the same unchanged text.
 */
using System.Text;
using System.Text.RegularExpressions;
using TalriVel.Module.DevelopmentManagement.Models;

namespace TalriVel.Module.DevelopmentManagement.Services;

public static partial class MarkdownSectionService
{
    [GeneratedRegex(@"^(#{1,6})\s+(.+?)\s*$", RegexOptions.Multiline)]
    private static partial Regex HeadingRegex();

    public static IReadOnlyList<MarkdownSection> Parse(string markdown)
    {
        var matches = HeadingRegex().Matches(markdown);
        var sections = new List<MarkdownSection>();
        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            var level = match.Groups[1].Length;
            var end = markdown.Length;
            for (var j = i + 1; j < matches.Count; j++)
            {
                // With headings "# A", "## B", "## C", B ends where C starts, while A runs to the
                // end of the text because no later heading has level 1 or less.
                if (matches[j].Groups[1].Length <= level)
                {
                    end = matches[j].Index;
                    break;
                }
            }

            sections.Add(new MarkdownSection(match.Groups[2].Value.Trim(), match.Index, end - match.Index, level));
        }
        return sections;
    }

    public static string Read(string markdown, MarkdownSection section) => markdown.Substring(section.Start, section.Length).TrimEnd();

    public static string Replace(string markdown, MarkdownSection section, string replacement)
    {
        var body = replacement.TrimEnd() + Environment.NewLine + Environment.NewLine;
        // Dropping trailing whitespace from the replacement and leading whitespace from the
        // remainder leaves exactly one blank line before the following text.
        return markdown[..section.Start] + body + markdown[(section.Start + section.Length)..].TrimStart();
    }

    public static string EnsureSections(string title, IEnumerable<string> sections)
    {
        var builder = new StringBuilder().Append("# ").AppendLine(title).AppendLine();
        foreach (var section in sections) builder.Append("## ").AppendLine(section).AppendLine();
        return builder.ToString();
    }
}

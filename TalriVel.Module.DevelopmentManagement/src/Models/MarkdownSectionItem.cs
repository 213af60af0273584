/*
 * Presents a Markdown section with a title indented by heading depth.
 */
namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed record MarkdownSectionItem(MarkdownSection Section)
{
    public string Title => Section.Title;

    /// <summary>
    /// Level 4 gives two full-width spaces; levels up to 2 get none.
    /// </summary>
    public string DisplayTitle => new string('\u3000', Math.Max(0, Section.Level - 2)) + Section.Title;
}

/*
 * Settings and rule records for the rename tool. RenameCleanerService saves the options to
 * settings.json as camelCase JSON. It reads them back case-insensitively, so the defaults here
 * fill in any property the file lacks. Folder and Folders are kept in step by that service rather
 * than by this class.
 */
namespace TalriVel.Module.RenameCleaner.Models;

/// <summary>批量清理选项。</summary>
public sealed class RenameCleanerOptions
{
    public RenameConflictStrategy ConflictStrategy { get; set; }

    /// <summary>
    /// On load, a non-blank Folder is added here when the list is empty, so settings that only have
    /// Folder still yield one folder.
    /// </summary>
    public List<string> Folders { get; set; } = new();

    /// <summary>
    /// SaveSettingsAsync overwrites this with the first entry of Folders, or an empty string when
    /// there is none, before each save.
    /// </summary>
    public string Folder { get; set; } = string.Empty;

    public bool IncludeSubfolders { get; set; } = true;

    public bool CollapseSpaces { get; set; } = true;

    public bool CaseInsensitive { get; set; } = true;

    public bool HighlightNameDifferences { get; set; } = true;

    public RenameTemplate Template { get; set; } = new();
}

/// <summary>重命名模板和清理后置处理。</summary>
public sealed class RenameTemplate
{
    public string Prefix { get; set; } = string.Empty;

    public string Suffix { get; set; } = string.Empty;

    public int NumberStart { get; set; }

    public int NumberPadding { get; set; }

    public string DateFormat { get; set; } = string.Empty;

    public RenameCase Case { get; set; }

    public string Separator { get; set; } = string.Empty;
}

/// <summary>结构化规则文件记录。</summary>
public sealed class RenameRuleDefinition
{
    public string Group { get; set; } = "自定义";

    public string Type { get; set; } = "任意位置";

    public string Value { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;
}

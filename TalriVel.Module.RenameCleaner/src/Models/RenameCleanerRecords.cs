/*
 * Shared shapes of the rename tool: case and conflict choices, cleaning suggestions, operation
 * results, the state loaded at start, and undo backup and history entries. The backup and history
 * records have the same shape, a time plus old/new path pairs.
 */
namespace TalriVel.Module.RenameCleaner.Models;

/// <summary>模板大小写处理；Unchanged 保持清理后的原样。</summary>
public enum RenameCase
{
    Unchanged,
    Upper,
    Lower,
    FirstLetter,
    Title
}

/// <summary>目标名称已存在或与本次计划重复时的处理方式。</summary>
public enum RenameConflictStrategy
{
    Skip,
    AppendNumber,
    ConfirmOverwrite
}

/// <summary>根据文件名中的广告标记推荐的清理规则。</summary>
public sealed record RenameSuggestion(string Rule, string Level, int Count, string Reason, IReadOnlyList<string> Samples);

/// <summary>重命名或撤销的结果：成功数量和失败说明。</summary>
public sealed record RenameOperationResult(int Count, IReadOnlyList<string> Failed);

/// <summary>启动时加载的设置、规则、备份标记和执行历史。</summary>
public sealed record RenameCleanerState(
    RenameCleanerOptions Options,
    IReadOnlyList<string> Rules,
    bool HasBackup,
    IReadOnlyList<RenameHistoryItem> History);

/// <summary>最近一次执行的撤销备份。</summary>
public sealed record RenameBackup(DateTimeOffset Time, IReadOnlyList<RenameBackupItem> Items);

/// <summary>一条重命名记录：原路径和新路径。</summary>
public sealed record RenameBackupItem(string Old, string New);

/// <summary>一次执行的历史记录。</summary>
public sealed record RenameHistoryItem(DateTimeOffset Time, IReadOnlyList<RenameBackupItem> Items);

/*
 * Contract for the rename tool's data side: loading and saving settings and rules, scanning
 * folders into previews, suggesting rules, applying renames, undoing the last batch, sending files
 * to the recycle bin, and importing or exporting rule lists.
 */
using TalriVel.Module.RenameCleaner.Models;

namespace TalriVel.Module.RenameCleaner.Services;

/// <summary>持久化、扫描和重命名操作结果。</summary>
public interface IRenameCleanerService
{
    Task<RenameCleanerState> LoadAsync();

    Task SaveSettingsAsync(RenameCleanerOptions options);

    Task SaveRulesAsync(IEnumerable<string> rules);

    Task<IReadOnlyList<RenamePreviewItem>> ScanAsync(
        IEnumerable<string> folders,
        IEnumerable<string> rules,
        RenameCleanerOptions options);

    Task<IReadOnlyList<RenameSuggestion>> ReviewAsync(
        IEnumerable<string> folders,
        RenameCleanerOptions options);

    /// <summary>
    /// With the default Skip strategy, items whose target already exists end up as failures instead
    /// of being overwritten.
    /// </summary>
    Task<RenameOperationResult> ExecuteAsync(
        IEnumerable<RenamePreviewItem> items,
        RenameConflictStrategy strategy = RenameConflictStrategy.Skip);

    Task DeleteFileAsync(string path);

    Task ExportRulesAsync(string path, IEnumerable<string> rules);

    Task<IReadOnlyList<string>> ImportRulesAsync(string path);

    /// <summary>
    /// Reverses the renames stored by the most recent ExecuteAsync call.
    /// </summary>
    Task<RenameOperationResult> UndoAsync();
}

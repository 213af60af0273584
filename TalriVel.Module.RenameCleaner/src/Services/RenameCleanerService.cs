/*
 * File-based implementation of the rename service. It keeps settings, rule lines, the last rename
 * batch and a short history as files in the module's data directory. Scanning and rule suggestions
 * run on the thread pool through RenameCleanerEngine. ExecuteAsync moves files and directories,
 * then writes the completed moves as the backup. UndoAsync replays that backup in reverse, so only
 * the latest batch can be undone.
 */
using System.IO;
using System.Text.Json;
using Microsoft.VisualBasic.FileIO;
using TalriVel.Core;
using TalriVel.Module.RenameCleaner.Models;

namespace TalriVel.Module.RenameCleaner.Services;

/// <summary>文件型重命名数据服务。</summary>
public sealed class RenameCleanerService : IRenameCleanerService
{
    /// <summary>
    /// Names are written in camelCase and matched without regard to case on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    private readonly IModulePathService m_paths;
    private readonly ILogService m_log;
    private readonly RenameCleanerEngine m_engine;

    public RenameCleanerService(IModulePathService paths, ILogService log, RenameCleanerEngine engine)
    {
        m_paths = paths;
        m_log = log;
        m_engine = engine;
    }

    private string DataDirectory => m_paths.GetDataDirectory("RenameCleaner");
    private string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    private string RulesPath => Path.Combine(DataDirectory, "remove_chars.txt");
    private string BackupPath => Path.Combine(DataDirectory, "rename_backup.json");
    private string HistoryPath => Path.Combine(DataDirectory, "rename_history.json");

    public async Task<RenameCleanerState> LoadAsync()
    {
        // The directory is created first, because File.Copy and WriteAllTextAsync below do not
        // create missing folders.
        Directory.CreateDirectory(DataDirectory);

        if (!File.Exists(RulesPath))
        {
            // With no rules file yet, a remove_chars.txt from the module's software directory is
            // copied in. Otherwise an empty file is written, so the read below always finds a
            // file.
            var legacy = Path.Combine(m_paths.GetSoftwareDirectory("RenameCleaner"), "remove_chars.txt");
            if (File.Exists(legacy))
            {
                File.Copy(legacy, RulesPath);
            }
            else
            {
                await File.WriteAllTextAsync(RulesPath, string.Empty);
            }
        }

        var options = await LoadJsonAsync(SettingsPath, new RenameCleanerOptions());
        if (options.Folders.Count == 0 && !string.IsNullOrWhiteSpace(options.Folder))
        {
            options.Folders.Add(options.Folder);
        }

        // Lines are trimmed, and blank or '#'-prefixed lines are dropped. This also skips the
        // header line written by SaveRulesAsync.
        var rules = (await File.ReadAllLinesAsync(RulesPath))
            .Select(x => x.Trim())
            .Where(x => x.Length > 0 && !x.StartsWith('#'))
            .ToList();
        var history = await LoadJsonAsync(HistoryPath, new List<RenameHistoryItem>());

        // The backup flag only reflects whether the backup file exists, not whether it holds any
        // items.
        return new RenameCleanerState(options, rules, File.Exists(BackupPath), history);
    }

    public Task SaveSettingsAsync(RenameCleanerOptions options)
    {
        options.Folder = options.Folders.FirstOrDefault() ?? string.Empty;
        return SaveJsonAsync(SettingsPath, options);
    }

    public Task SaveRulesAsync(IEnumerable<string> rules)
    {
        // The header starts with '#', so LoadAsync ignores it when reading the rules back.
        var content = "# 每行一条规则。prefix: 前缀；suffix: 后缀；regex: 正则；其他内容在任意位置删除。\n\n" +
                      string.Join('\n', rules) + "\n";
        return File.WriteAllTextAsync(RulesPath, content);
    }

    public Task<IReadOnlyList<RenamePreviewItem>> ScanAsync(
        IEnumerable<string> folders,
        IEnumerable<string> rules,
        RenameCleanerOptions options)
        => Task.Run(() => m_engine.CreatePreview(folders, rules, options));

    public Task<IReadOnlyList<RenameSuggestion>> ReviewAsync(
        IEnumerable<string> folders,
        RenameCleanerOptions options)
        => Task.Run(() => m_engine.SuggestRules(folders, options));

    public async Task<RenameOperationResult> ExecuteAsync(
        IEnumerable<RenamePreviewItem> items,
        RenameConflictStrategy strategy = RenameConflictStrategy.Skip)
    {
        var completed = new List<RenameBackupItem>();
        var failed = new List<string>();

        // Renamable items are selected, plus items marked "冲突" when overwriting is confirmed.
        // Files go first, then directories with the longest paths first. Given /a, /a/b and
        // /a/b/c.txt, the order is c.txt, then /a/b, then /a, so no stored Source path is moved
        // away before its own turn.
        var operations = items
            .Where(x => x.CanRename ||
                        (strategy == RenameConflictStrategy.ConfirmOverwrite &&
                         x.Status == "冲突"))
            .OrderBy(x => Directory.Exists(x.Source) ? 1 : 0)
            .ThenByDescending(x => x.Source.Length);

        foreach (var item in operations)
        {
            var destination = Path.Combine(item.Directory, item.NewName);
            try
            {
                // A change of letter case only finds the source itself on a case-insensitive disk.
                var sameFile = string.Equals(Path.GetFullPath(destination), Path.GetFullPath(item.Source), StringComparison.OrdinalIgnoreCase);
                // Any exception thrown in this block is caught below, recorded as a failure, and
                // the loop moves on to the next item.
                if (!sameFile && (File.Exists(destination) || Directory.Exists(destination)))
                {
                    if (strategy != RenameConflictStrategy.ConfirmOverwrite)
                    {
                        throw new IOException("目标文件已存在");
                    }
                    if (Directory.Exists(destination) && !File.Exists(destination))
                    {
                        // A directory at the target is never replaced; only a file can be.
                        throw new IOException("目标文件夹已存在，不能覆盖");
                    }

                    // The replaced file is deleted directly, not sent to the recycle bin. It is
                    // not in the backup either, so UndoAsync cannot bring it back.
                    File.Delete(destination);
                }
                if (Directory.Exists(item.Source))
                {
                    Directory.Move(item.Source, destination);
                }
                else
                {
                    File.Move(item.Source, destination);
                }
                // Only successful moves are recorded, with their full old and new paths.
                completed.Add(new RenameBackupItem(item.Source, destination));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add($"{item.OldName} -> {item.NewName}：{ex.Message}");
                m_log.Error("重命名工具：文件重命名失败", ex);
            }
        }

        // The backup is rewritten on every call, even with no completed moves, which replaces the
        // previous batch.
        await SaveJsonAsync(BackupPath, new RenameBackup(DateTimeOffset.Now, completed));
        if (completed.Count > 0)
        {
            var history = await LoadJsonAsync(HistoryPath, new List<RenameHistoryItem>());
            history.Insert(0, new RenameHistoryItem(DateTimeOffset.Now, completed));
            // History keeps the newest batch first and at most 10 batches.
            await SaveJsonAsync(HistoryPath, history.Take(10).ToList());
        }

        m_log.Information($"重命名工具：处理完成，成功 {completed.Count}，失败 {failed.Count}");
        return new RenameOperationResult(completed.Count, failed);
    }

    public Task DeleteFileAsync(string path)
        => Task.Run(() =>
        {
            // File.Exists is false for directories, so a directory path fails here as well.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("文件不存在或已被移除", path);
            }

            // User cancellation surfaces as an OperationCanceledException because of
            // ThrowException.
            FileSystem.DeleteFile(
                path,
                UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin,
                UICancelOption.ThrowException);
            m_log.Information($"重命名工具：已移入回收站 {path}");
        });

    /// <summary>
    /// Rules are written exactly as given, with no header and no removal of duplicates.
    /// </summary>
    public Task ExportRulesAsync(string path, IEnumerable<string> rules)
        => File.WriteAllLinesAsync(path, rules);

    public async Task<IReadOnlyList<string>> ImportRulesAsync(string path)
    {
        if (!File.Exists(path))
        {
            return Array.Empty<string>();
        }

        // Duplicates are removed ignoring case, keeping the first spelling.
        return (await File.ReadAllLinesAsync(path))
            .Select(x => x.Trim())
            .Where(x => x.Length > 0 && !x.StartsWith('#'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<RenameOperationResult> UndoAsync()
    {
        // A missing or unreadable backup yields an empty batch, so the result reports zero
        // restored.
        var backup = await LoadJsonAsync(
            BackupPath,
            new RenameBackup(DateTimeOffset.MinValue, Array.Empty<RenameBackupItem>()));
        var restored = 0;
        var failed = new List<string>();
        // Reverse order undoes parent directories before their contents, so each stored path
        // exists again when its turn comes.
        foreach (var item in backup.Items.Reverse())
        {
            try
            {
                // Restores only when the new name still exists and the old name is free, so no
                // existing entry is overwritten. After a change of letter case only, the old name is the
                // same entry.
                var sameFile = string.Equals(Path.GetFullPath(item.New), Path.GetFullPath(item.Old), StringComparison.OrdinalIgnoreCase);
                // A missing new name fails the entry. So does an old name taken by a different
                // entry.
                if ((!File.Exists(item.New) && !Directory.Exists(item.New)) ||
                    (!sameFile && (File.Exists(item.Old) || Directory.Exists(item.Old))))
                {
                    throw new IOException("当前文件状态不允许恢复");
                }
                if (Directory.Exists(item.New))
                {
                    Directory.Move(item.New, item.Old);
                }
                else
                {
                    File.Move(item.New, item.Old);
                }
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Failures are reported by the current file name only.
                failed.Add(Path.GetFileName(item.New));
                m_log.Error("重命名工具：撤销失败", ex);
            }
        }

        m_log.Information($"重命名工具：撤销完成，恢复 {restored}，失败 {failed.Count}");
        return new RenameOperationResult(restored, failed);
    }

    /// <summary>
    /// Missing files and invalid JSON return the fallback, and so does a document that is just
    /// "null". UnauthorizedAccessException is not caught and propagates.
    /// </summary>
    private static async Task<T> LoadJsonAsync<T>(string path, T fallback)
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path), JsonOptions);
            return value ?? fallback;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return fallback;
        }
    }

    private static async Task SaveJsonAsync<T>(string path, T value)
    {
        // Every path used here is combined with the data directory, so the directory name is never
        // null.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(value, JsonOptions);
        await File.WriteAllTextAsync(path, json);
    }
}

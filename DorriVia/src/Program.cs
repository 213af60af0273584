/*
 * Installs an update package over an existing application directory and rolls the directory back
 * if any step fails. ExecuteAsync runs the steps in a fixed order: wait for the running
 * application's process to exit, check the inputs and the package's SHA-256, make a zip backup of
 * the install directory, extract the package into a sibling folder, then copy each extracted file
 * into place. It can also relaunch the application and treat an early exit as a failure. On
 * failure it restores the copied files from the backup and can start the existing version again.
 * Both outcomes write a tab-separated log line and a JSON result file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorriVia;

public static class Program
{
    /// <summary>
    /// Returns 0 on success and 1 on a handled install failure, both from ExecuteAsync. It returns
    /// 2 when parsing fails or when an exception escapes ExecuteAsync's own catch block, for
    /// example when the failure result file cannot be written.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        try
        {
            var request = UpdateRequest.Parse(args);
            return await new UpdaterEngine().ExecuteAsync(request);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 2;
        }
    }
}

public sealed class UpdaterEngine
{
    /// <summary>
    /// Called with the zero-based index of each extracted file before that file is handled. A
    /// non-null result is thrown, which injects a failure after a known number of files. The index
    /// also counts protected files that are then skipped.
    /// </summary>
    internal Func<int, Exception?>? CopyFailureFactory { get; init; }

    public async Task<int> ExecuteAsync(UpdateRequest request, CancellationToken cancellationToken = default)
    {
        var clock = Stopwatch.StartNew();
        // Holds the relative paths that ReplaceFiles has already moved into place. TryRollback
        // restores or deletes only these files, so a failure before any copy leaves the target
        // untouched.
        var copied = new List<string>();
        string? extractDirectory = null;
        try
        {
            await WaitForMainProcessAsync(request.ProcessId, cancellationToken);
            ValidatePaths(request);
            await ValidateHashAsync(request.PackagePath, request.Sha256, cancellationToken);
            EnsureBackup(request.TargetDirectory, request.BackupPath);
            extractDirectory = ExtractSafely(request.PackagePath, request.TargetDirectory);
            // ReplaceFiles is a lazy iterator, so AddRange adds each path as it is yielded. If a
            // copy throws partway, the list still holds every file that was replaced before it.
            copied.AddRange(ReplaceFiles(extractDirectory, request.TargetDirectory));
            // The && short-circuits, so the launch check only runs when a restart was requested. A
            // false result throws, which sends control to the rollback path.
            if (request.RestartApplication && !await StartAndConfirmAsync(request.TargetDirectory, request.ExecutableName, cancellationToken))
            {
                throw new InvalidOperationException("新版程序未能保持运行，已触发回滚。");
            }
            // Backups are pruned only after success, so a failed run never deletes an older
            // backup.
            PruneBackupsAfterSuccess(Path.GetDirectoryName(request.BackupPath)!, request.BackupPath);
            var updaterLog = BuildLog(request, copied.Count, true, null, clock.ElapsedMilliseconds);
            WriteLog(request, updaterLog);
            await WriteResultAsync(request, copied.Count, true, "安装完成", null, clock.ElapsedMilliseconds, updaterLog);
            return 0;
        }
        catch (Exception exception)
        {
            // The rollback runs before the log is built, so a rollback error can be appended to
            // the original message in the log line and in the result file.
            var rollbackError = TryRollback(request, copied);
            var error = rollbackError is null ? exception.Message : exception.Message + "；回滚失败：" + rollbackError.Message;
            var updaterLog = BuildLog(request, copied.Count, false, error, clock.ElapsedMilliseconds);
            WriteLog(request, updaterLog);
            await WriteResultAsync(request, copied.Count, false, "安装失败", error, clock.ElapsedMilliseconds, updaterLog);
            if (request.RestartApplication)
            {
                TryStartExistingVersion(request.TargetDirectory, request.ExecutableName, request.ProcessId);
            }
            return 1;
        }
        finally
        {
            // This runs on both outcomes. If extraction itself fails, ExtractSafely removes its
            // own folder and extractDirectory stays null, so nothing is left to delete here.
            if (extractDirectory is not null && Directory.Exists(extractDirectory))
            {
                try
                {
                    Directory.Delete(extractDirectory, true);
                }
                catch
                {
                    // 临时目录保留影响较小，避免清理失败覆盖安装结果。
                }
            }
        }
    }

    private static async Task WaitForMainProcessAsync(int processId, CancellationToken cancellationToken)
    {
        // A non-positive id means there is no process to wait for.
        if (processId <= 0)
        {
            return;
        }

        try
        {
            // GetProcessById throws ArgumentException when no process has the id, which is caught
            // below.
            using var process = Process.GetProcessById(processId);
            // After 60 seconds WaitAsync throws TimeoutException, which is not caught here. The
            // update then fails before any file is copied.
            await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(60), cancellationToken);
        }
        catch (ArgumentException)
        {
            // 父进程已退出属于期望场景。
        }
    }

    private static void ValidatePaths(UpdateRequest request)
    {
        if (!File.Exists(request.PackagePath))
        {
            throw new FileNotFoundException("更新包不存在。", request.PackagePath);
        }
        if (!Directory.Exists(request.TargetDirectory))
        {
            throw new DirectoryNotFoundException("目标安装目录不存在。");
        }
        // Requires exactly 64 characters. Uri.IsHexDigit accepts upper- and lowercase letters, so
        // either case passes.
        if (request.Sha256.Length != 64 || request.Sha256.Any(x => !Uri.IsHexDigit(x)))
        {
            throw new InvalidDataException("SHA256 校验值无效。");
        }
        var backupDirectory = Path.GetDirectoryName(request.BackupPath)
            ?? throw new InvalidOperationException("备份目录无效。");
        // Writing and deleting a probe file makes an unwritable backup folder fail here, before
        // the hash is computed or the backup is built.
        Directory.CreateDirectory(backupDirectory);
        var probe = Path.Combine(backupDirectory, $".write-test-{Guid.NewGuid():N}");
        File.WriteAllText(probe, "ok");
        File.Delete(probe);
    }

    private static async Task ValidateHashAsync(string packagePath, string expected, CancellationToken cancellationToken)
    {
        await using var input = File.OpenRead(packagePath);
        var hash = await SHA256.HashDataAsync(input, cancellationToken);
        var actual = Convert.ToHexString(hash).ToLowerInvariant();
        // The lowercase hex string is compared ignoring case, so an uppercase expected value also
        // matches.
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("更新包 SHA256 校验失败。");
        }
    }

    private static void EnsureBackup(string targetDirectory, string backupPath)
    {
        // An existing backup is reused instead of rebuilt, as long as it has at least one entry. A
        // leftover backup from an earlier run is therefore kept as it is.
        if (File.Exists(backupPath))
        {
            using var archive = ZipFile.OpenRead(backupPath);
            if (archive.Entries.Count == 0)
            {
                throw new InvalidDataException("安装备份为空，已取消升级。");
            }
            return;
        }

        // The zip is built under a .partial name and renamed only once it is complete, so
        // backupPath exists only as a finished archive. A stale partial file from an interrupted
        // run is deleted first.
        var partialPath = backupPath + ".partial";
        if (File.Exists(partialPath))
        {
            File.Delete(partialPath);
        }
        using (var zip = ZipFile.Open(partialPath, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.EnumerateFiles(targetDirectory, "*", SearchOption.AllDirectories))
            {
                // Entry names are relative paths with the platform's separator. TryRollback
                // normalizes separators on both sides before matching them.
                var entryName = Path.GetRelativePath(targetDirectory, file);
                zip.CreateEntryFromFile(file, entryName, CompressionLevel.Fastest);
            }
        }
        File.Move(partialPath, backupPath);
    }

    private static string ExtractSafely(string packagePath, string targetDirectory)
    {
        // The extraction folder sits beside the target directory, under the target's parent. It
        // falls back to the temp folder when the target has no parent, such as a drive root.
        var root = Directory.GetParent(Path.GetFullPath(targetDirectory))?.FullName ?? Path.GetTempPath();
        var path = Path.Combine(root, ".wn-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        // The trailing separator stops a prefix match against a sibling such as ".wn-update-abcX".
        // An entry like "../x" resolves outside the folder and is rejected.
        var normalizedRoot = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        try
        {
            using var archive = ZipFile.OpenRead(packagePath);
            if (archive.Entries.Count == 0)
            {
                throw new InvalidDataException("更新包为空。");
            }
            foreach (var entry in archive.Entries)
            {
                var destination = Path.GetFullPath(Path.Combine(path, entry.FullName));
                if (!destination.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("更新包包含不安全路径。");
                }
                // An entry with an empty Name has a full name ending in a separator, so it is
                // created as a directory only.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                var parent = Path.GetDirectoryName(destination)!;
                Directory.CreateDirectory(parent);
                entry.ExtractToFile(destination, true);
            }
            return path;
        }
        catch
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            throw;
        }
    }

    private IEnumerable<string> ReplaceFiles(string extractionDirectory, string targetDirectory)
    {
        var index = 0;
        // Sorting makes the copy order, and therefore the CopyFailureFactory index, the same on
        // every run.
        foreach (var source in Directory.EnumerateFiles(extractionDirectory, "*", SearchOption.AllDirectories)
                                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            if (CopyFailureFactory?.Invoke(index++) is { } copyFailure)
            {
                throw copyFailure;
            }
            var relative = Path.GetRelativePath(extractionDirectory, source);
            if (IsProtectedDataPath(relative))
            {
                continue;
            }
            var destination = Path.Combine(targetDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The file is copied under a unique temporary name next to the destination, then moved
            // over it with overwrite. The destination is replaced in one move instead of being
            // written in place.
            var temporary = destination + ".wnnew-" + Guid.NewGuid().ToString("N");
            File.Copy(source, temporary, true);
            File.Move(temporary, destination, true);
            // The path is yielded only after the move succeeds, so the caller records only files
            // that were actually replaced.
            yield return relative;
        }
    }

    private static bool IsProtectedDataPath(string relativePath)
    {
        // Examples: "Data/a.db" and "Logs/x" are protected. "Resources/Modules/M/Data/f" is
        // protected, but "Resources/Modules/M/Bin/f" is not. "Resources/Modules/Data" has only
        // three parts and is not protected.
        var parts = Normalize(relativePath).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return false;
        }
        if (parts[0].Equals("Data", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("Logs", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("Backups", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return parts.Length >= 4
            && parts[0].Equals("Resources", StringComparison.OrdinalIgnoreCase)
            && parts[1].Equals("Modules", StringComparison.OrdinalIgnoreCase)
            && (parts[3].Equals("Data", StringComparison.OrdinalIgnoreCase)
                || parts[3].Equals("Backups", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns any error instead of throwing it, so the caller can report both failures. It returns
    /// null when nothing was copied or no backup exists.
    /// </summary>
    private static Exception? TryRollback(UpdateRequest request, IReadOnlyCollection<string> copiedFiles)
    {
        if (copiedFiles.Count == 0 || !File.Exists(request.BackupPath))
        {
            return null;
        }
        try
        {
            using var archive = ZipFile.OpenRead(request.BackupPath);
            // Directory entries are skipped. If two entries normalize to the same key,
            // ToDictionary throws, and that exception is returned as the rollback error.
            var entries = archive.Entries.Where(x => !string.IsNullOrEmpty(x.Name))
                                        .ToDictionary(x => Normalize(x.FullName), x => x, StringComparer.OrdinalIgnoreCase);
            foreach (var relative in copiedFiles)
            {
                var destination = Path.Combine(request.TargetDirectory, relative);
                // A copied file that is in the backup is restored from it. A file that is not in
                // the backup was new, so it is deleted.
                if (entries.TryGetValue(Normalize(relative), out var entry))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, true);
                }
                else if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
            }
            return null;
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    private static async Task<bool> StartAndConfirmAsync(string targetDirectory, string executableName, CancellationToken cancellationToken)
    {
        var executable = Path.Combine(targetDirectory, executableName);
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("新版主程序不存在。", executable);
        }
        var startInfo = new ProcessStartInfo(executable)
        {
            WorkingDirectory = targetDirectory,
            UseShellExecute = true
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动新版程序。");
        // The new process counts as confirmed only if it is still running after 8 seconds.
        await Task.Delay(TimeSpan.FromSeconds(8), cancellationToken);
        return !process.HasExited;
    }

    /// <summary>
    /// Skips the launch when the original process is still running, which avoids a second instance.
    /// Otherwise it starts whatever is in the target directory, which the rollback has restored.
    /// All errors are swallowed so the original failure stays the reported result.
    /// </summary>
    private static void TryStartExistingVersion(string targetDirectory, string executableName, int originalProcessId)
    {
        try
        {
            if (originalProcessId > 0)
            {
                try
                {
                    using var oldProcess = Process.GetProcessById(originalProcessId);
                    if (!oldProcess.HasExited)
                    {
                        return;
                    }
                }
                catch (ArgumentException)
                {
                    // 父进程已退出。
                }
            }
            var executable = Path.Combine(targetDirectory, executableName);
            if (File.Exists(executable))
            {
                Process.Start(new ProcessStartInfo(executable)
                {
                    WorkingDirectory = targetDirectory,
                    UseShellExecute = true
                });
            }
        }
        catch
        {
            // 回滚恢复启动失败由原始错误返回。
        }
    }

    private static void PruneBackupsAfterSuccess(string backupDirectory, string currentBackup)
    {
        // Matching backups are sorted newest first by last write time, and all but the first three
        // are deleted. For example, five matching files lose their two oldest. The current backup
        // is never deleted, even if it falls past the first three.
        var older = Directory.EnumerateFiles(backupDirectory, "before-v*.zip", SearchOption.TopDirectoryOnly)
                             .OrderByDescending(File.GetLastWriteTimeUtc)
                             .ToList();
        foreach (var file in older.Skip(3))
        {
            if (!file.Equals(currentBackup, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // 旧备份清理失败不影响安装结果。
                }
            }
        }
    }

    private static async Task WriteResultAsync(
        UpdateRequest request,
        int fileCount,
        bool success,
        string result,
        string? error,
        long durationMilliseconds,
        string updaterLog)
    {
        var finalResult = new UpdateResult(
            request.HistoryId,
            DateTimeOffset.Now,
            request.OldVersion,
            request.NewVersion,
            fileCount,
            request.BackupPath,
            success,
            result,
            error,
            durationMilliseconds,
            request.Sha256,
            updaterLog);
        Directory.CreateDirectory(Path.GetDirectoryName(request.ResultPath)!);
        // Overwrites any earlier result file. The UpdateResult fields follow the argument order
        // above.
        await File.WriteAllTextAsync(request.ResultPath, JsonSerializer.Serialize(finalResult, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    private static string BuildLog(UpdateRequest request, int fileCount, bool success, string? error, long durationMilliseconds)
    {
        // Tab-separated fields: timestamp, old and new version, duration, file count, backup path,
        // outcome, and error. The error field is empty on success.
        return $"{DateTimeOffset.Now:O}\t{request.OldVersion}\t{request.NewVersion}\t{durationMilliseconds}ms\t{fileCount}\t{request.BackupPath}\t{(success ? "成功" : "失败")}\t{error}";
    }

    private static void WriteLog(UpdateRequest request, string line)
    {
        try
        {
            // Logs sit in an UpdaterLogs folder beside the backups, with one file per local
            // calendar day. Write errors are swallowed.
            var directory = Path.Combine(Path.GetDirectoryName(request.BackupPath)!, "UpdaterLogs");
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, $"updater-{DateTime.Today:yyyyMMdd}.log");
            File.AppendAllText(file, line + Environment.NewLine);
        }
        catch
        {
            // 更新结果仍会通过 UpdateHistory 返回。
        }
    }

    private static string Normalize(string value)
    {
        // Converts both slash styles to the platform separator so zip entry names and file-system
        // relative paths compare equal.
        return value.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
    }
}

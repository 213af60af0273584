/*
 * Keeps a JSON list of update history records, newest first and capped at 100. It also folds in
 * result files that the separate updater writes to a results directory. One semaphore serializes
 * LoadAsync and SaveAsync, so a read-modify-write save cannot interleave with another call.
 * ConsumeUpdaterResultsAsync turns each result-*.json file into a history record, merging fields
 * from any stored record with the same id, and deletes the file once the record is saved.
 */
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.UpdateCenter.Models;

namespace TalriVel.Module.UpdateCenter.Services;

public sealed class UpdateHistoryService : IUpdateHistoryService
{
    private readonly IModulePathService _paths;
    private readonly IAppLogger _logger;
    private readonly string _resultsDirectory;
    /// <summary>
    /// Allows one holder at a time; ReadUnsafeAsync is only called while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string HistoryPath => Path.Combine(_paths.GetDataDirectory("UpdateCenter"), "update-history.json");
    public string ResultsDirectory => _resultsDirectory;

    public UpdateHistoryService(IModulePathService paths, IAppLogger logger) : this(paths, logger, Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalriVel", "UpdateStaging", "Results"))
    {
    }

    public UpdateHistoryService(IModulePathService paths, IAppLogger logger, string resultsDirectory)
    {
        _paths = paths;
        _logger = logger;
        // Resolved to an absolute path once, so later lookups do not depend on the current
        // directory.
        _resultsDirectory = Path.GetFullPath(resultsDirectory);
    }

    public async Task<IReadOnlyList<UpdateHistoryRecord>> LoadAsync()
    {
        await _gate.WaitAsync();
        try
        {
            return await ReadUnsafeAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(UpdateHistoryRecord record)
    {
        await _gate.WaitAsync();
        try
        {
            var records = (await ReadUnsafeAsync()).ToList();
            // Removing by id and then inserting at the front moves an updated record to the top.
            // With 100 stored records, a new one makes 101, and the oldest, at index 100, is
            // dropped.
            records.RemoveAll(x => x.Id == record.Id);
            records.Insert(0, record);
            if (records.Count > 100) records.RemoveRange(100, records.Count - 100);
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            var temporary = HistoryPath + ".tmp";
            await File.WriteAllTextAsync(temporary,
                JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, HistoryPath, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ConsumeUpdaterResultsAsync()
    {
        if (!Directory.Exists(ResultsDirectory)) return;
        foreach (var file in Directory.EnumerateFiles(ResultsDirectory, "result-*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var text = await File.ReadAllTextAsync(file);
                var result = JsonSerializer.Deserialize<UpdaterResultRecord>(text);
                if (result is null) continue;
                // LoadAsync and SaveAsync each take the gate themselves, so this loop holds it
                // only during those calls.
                var original = (await LoadAsync()).FirstOrDefault(x => x.Id == result.HistoryId);
                // The status is chosen in order: success, then no files updated (version
                // unchanged), then an error message mentioning a failed rollback, and otherwise
                // failure with rollback.
                var status = result.Success
                    ? $"安装完成（{result.UpdatedFileCount} 个文件）"
                    : result.UpdatedFileCount == 0 ? "安装失败，当前版本未变"
                    : result.ErrorMessage?.Contains("回滚失败", StringComparison.Ordinal) == true ? "安装失败，回滚失败"
                    : "安装失败并已回滚";
                // Download size, verification result, software name and an empty hash fall back to
                // the stored record with the same id, or to fixed defaults when there is none.
                await SaveAsync(new UpdateHistoryRecord(result.HistoryId, result.UpdatedAt, result.NewVersion,
                    result.Result, original?.DownloadSize ?? 0, original?.VerificationResult ?? "校验成功", status,
                    result.ErrorMessage, original?.SoftwareName ?? "TalriVel", result.OldVersion, result.NewVersion,
                    result.DurationMilliseconds, string.IsNullOrWhiteSpace(result.Sha256) ? original?.Sha256 ?? string.Empty : result.Sha256,
                    result.BackupPath, result.UpdatedFileCount, result.UpdaterLog));
                // The file is deleted only after the record is saved; on any error it stays and is
                // picked up again on the next call.
                File.Delete(file);
            }
            catch (Exception exception)
            {
                _logger.Log(AppLogLevel.Warning, "UpdateCenter", "ConsumeResult",
                    $"Unable to consume updater result {file}.", exception);
            }
        }
    }
    private async Task<IReadOnlyList<UpdateHistoryRecord>> ReadUnsafeAsync()
    {
        if (!File.Exists(HistoryPath)) return Array.Empty<UpdateHistoryRecord>();
        try
        {
            return JsonSerializer.Deserialize<List<UpdateHistoryRecord>>
                       (await File.ReadAllTextAsync(HistoryPath)) ?? new List<UpdateHistoryRecord>();
        }
        catch (JsonException exception)
        {
            _logger.Log(AppLogLevel.Warning, "UpdateCenter", "History", "Update history is invalid.", exception);
            // An invalid file reads as empty, so the next save replaces it with just the new
            // record.
            return Array.Empty<UpdateHistoryRecord>();
        }
    }
}

/*
 * Keeps up to 50 most recent recognition records in an indented JSON file under the module's data
 * directory. AddAsync reads the whole list, puts the new record first, trims it and rewrites the
 * file. A missing file reads as an empty list, while unreadable JSON raises InvalidDataException.
 */
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public sealed class AttendanceOcrHistoryService : IAttendanceOcrHistoryService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IModulePathService paths;

    public AttendanceOcrHistoryService(IModulePathService paths) => this.paths = paths;

    /// <summary>
    /// Resolved through the path service on every access.
    /// </summary>
    private string FilePath => Path.Combine(paths.GetDataDirectory("AttendanceRecognition"), "ocr-history.json");

    public async Task<IReadOnlyList<AttendanceOcrHistory>> GetRecentAsync()
        => await ReadAsync();

    public async Task AddAsync(AttendanceOcrHistory record)
    {
        var records = await ReadAsync();
        records.Insert(0, record);
        // Newest first, so trimming from index 50 drops the oldest. With 51 records, one is
        // removed.
        if (records.Count > 50) records.RemoveRange(50, records.Count - 50);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        // Writing to a temporary file and then moving it over the target with overwrite replaces
        // the history in one step instead of leaving a half-written file.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(records, JsonOptions));
        File.Move(temporary, FilePath, true);
    }

    private async Task<List<AttendanceOcrHistory>> ReadAsync()
    {
        if (!File.Exists(FilePath)) return [];
        try
        {
            // A JSON `null` document yields an empty list.
            return JsonSerializer.Deserialize<List<AttendanceOcrHistory>>(await File.ReadAllTextAsync(FilePath), JsonOptions) ?? [];
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("考勤识别历史文件损坏。", exception);
        }
    }
}

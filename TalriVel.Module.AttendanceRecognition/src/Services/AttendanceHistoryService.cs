/*
 * Keeps a JSON list of attendance generation records in the module's data directory, newest first
 * and capped at 50 entries. AddAsync reads the whole list, prepends the record, trims the tail and
 * rewrites the file through a temporary copy moved over the target.
 */
using System.IO;
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>本地考勤生成历史记录仓储，保留最近 50 条。</summary>
public sealed class AttendanceHistoryService(IModulePathService paths) : IAttendanceHistoryService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private string FilePath => Path.Combine(
        paths.GetDataDirectory("AttendanceRecognition"),
        "generation-history.json");

    /// <inheritdoc />
    public async Task<IReadOnlyList<AttendanceGenerationHistory>> GetRecentAsync() => await ReadAsync();

    /// <inheritdoc />
    public async Task AddAsync(AttendanceGenerationHistory record)
    {
        var items = await ReadAsync();
        // Index 0 holds the newest record, so with 50 stored the insert makes 51 and
        // RemoveRange(50, 1) drops the oldest.
        items.Insert(0, record);
        if (items.Count > 50)
        {
            items.RemoveRange(50, items.Count - 50);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing a .tmp sibling first means an interrupted write leaves the previous file in
        // place.
        var temporary = FilePath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(items, JsonOptions));
        File.Move(temporary, FilePath, overwrite: true);
    }

    private async Task<List<AttendanceGenerationHistory>> ReadAsync()
    {
        // A missing file reads as an empty history rather than an error.
        if (!File.Exists(FilePath))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<AttendanceGenerationHistory>>(await File.ReadAllTextAsync(FilePath), JsonOptions) ?? [];
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("考勤生成历史文件损坏。", exception);
        }
    }
}

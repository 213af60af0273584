/*
 * Stores attendance templates as one JSON array in the module's data directory. Each save or
 * delete reads the whole list, changes it in memory and rewrites the file through a temporary copy
 * moved over the target. SaveAsync treats an empty Id as a new template and assigns an Id and both
 * timestamps; otherwise it refreshes only UpdatedAt and replaces the entry with that Id, then
 * sorts the list by name in the current culture.
 */
using System.IO;
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>本机 JSON 考勤模板仓储。</summary>
public sealed class AttendanceTemplateService(IModulePathService paths) : IAttendanceTemplateService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private string FilePath => Path.Combine(
        paths.GetDataDirectory("AttendanceRecognition"),
        "templates.json");

    /// <inheritdoc />
    public async Task<IReadOnlyList<AttendanceTemplate>> GetAllAsync() => await ReadAsync();

    /// <inheritdoc />
    public async Task<AttendanceTemplate> SaveAsync(AttendanceTemplate template)
    {
        var items = await ReadAsync();
        var now = DateTimeOffset.Now;
        // On update CreatedAt comes from the incoming record, so callers must pass it back
        // unchanged.
        var saved = template.Id == Guid.Empty
            ? template with { Id = Guid.NewGuid(), CreatedAt = now, UpdatedAt = now }
            : template with { UpdatedAt = now };
        // Dropping any entry with the same Id before adding keeps Ids unique; an unknown non-empty
        // Id is simply added.
        items.RemoveAll(item => item.Id == saved.Id);
        items.Add(saved);
        await WriteAsync(items.OrderBy(item => item.Name, StringComparer.CurrentCulture).ToList());
        return saved;
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id)
    {
        var items = await ReadAsync();
        // An unknown Id still rewrites the file, keeping the stored order; with no file yet this
        // creates one holding an empty list.
        items.RemoveAll(item => item.Id == id);
        await WriteAsync(items);
    }

    private async Task<List<AttendanceTemplate>> ReadAsync()
    {
        if (!File.Exists(FilePath))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<AttendanceTemplate>>(await File.ReadAllTextAsync(FilePath), JsonOptions) ?? [];
        }
        catch (JsonException exception)
        {
            // Malformed JSON surfaces as InvalidDataException with the parse error attached.
            throw new InvalidDataException("考勤模板配置文件损坏。", exception);
        }
    }

    private async Task WriteAsync(List<AttendanceTemplate> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(items, JsonOptions));
        File.Move(temporary, FilePath, overwrite: true);
    }
}

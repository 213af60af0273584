/*
 * Loads and saves the update center settings as indented JSON in the module's data directory. It
 * falls back to default settings when the file is missing, holds null or is not valid JSON.
 */
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.UpdateCenter.Models;
namespace TalriVel.Module.UpdateCenter.Services;

public sealed class UpdateCenterSettingsService : IUpdateCenterSettingsService
{
    private readonly IModulePathService _paths;
    public UpdateCenterSettingsService(IModulePathService paths) => _paths = paths;
    private string FilePath => Path.Combine(_paths.GetDataDirectory("UpdateCenter"), "settings.json");
    public async Task<UpdateCenterSettings> LoadAsync()
    {
        if (!File.Exists(FilePath))
            return new();
        try
        {
            return JsonSerializer.Deserialize<UpdateCenterSettings>(await File.ReadAllTextAsync(FilePath))
                   ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public async Task SaveAsync(UpdateCenterSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The settings are written to a .tmp file and then moved over the target, so an
        // interrupted write leaves the previous settings file intact.
        var temporary = FilePath + ".tmp";
        await File.WriteAllTextAsync(temporary,
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, FilePath, true);
    }
}

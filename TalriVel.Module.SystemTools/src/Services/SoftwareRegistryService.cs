/*
 * Keeps the list of registered external programs as one indented JSON array in the module's data
 * directory. LoadAsync reads the whole list and SaveAsync rewrites the whole list, both at
 * ConfigurationPath, so a load returns what the last save wrote. Property names are read without
 * regard to case.
 */
using System.IO;
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.SystemTools.Models;

namespace TalriVel.Module.SystemTools.Services;

/// <summary>已注册外部程序列表，保存在模块数据目录的 JSON 文件中。</summary>
public sealed class SoftwareRegistryService(IModulePathService paths) : ISoftwareRegistryService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string ConfigurationPath => Path.Combine(paths.GetDataDirectory("SystemTools"), "software-registry.json");

    /// <summary>
    /// A missing file is an empty registry.
    /// </summary>
    public async Task<IReadOnlyList<SoftwareRegistration>> LoadAsync()
    {
        if (!File.Exists(ConfigurationPath))
        {
            return [];
        }

        await using var stream = File.OpenRead(ConfigurationPath);
        // A file holding JSON null also gives an empty list, while malformed JSON throws to the
        // caller.
        return await JsonSerializer.DeserializeAsync<List<SoftwareRegistration>>(stream, JsonOptions) ?? [];
    }

    public async Task SaveAsync(IReadOnlyCollection<SoftwareRegistration> registrations)
    {
        // The data directory may not exist before the first save. File.Create truncates an
        // existing file, so the new list replaces the old one completely.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigurationPath)!);
        await using var stream = File.Create(ConfigurationPath);
        await JsonSerializer.SerializeAsync(stream, registrations, JsonOptions);
    }
}

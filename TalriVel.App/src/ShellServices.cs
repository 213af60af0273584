using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;

namespace TalriVel.App;

/// <summary>
/// 模块目录：App 启动时逐个加入模块。
/// </summary>
public sealed class ModuleCatalog : IModuleCatalog
{
    private readonly List<IToolModule> _modules = [];
    public IReadOnlyList<IToolModule> Modules => _modules;
    public void Add(IToolModule module) => _modules.Add(module);
}

/// <summary>
/// 模块路径：每个模块在数据目录下有自己的根目录，其下为 Data、Backup、Software、Source、Documents。
/// 路径随数据根目录设置变化，每次访问重新计算；目录由使用方按需创建。
/// </summary>
public sealed class ModulePathService(IAppPathService paths) : IModulePathService
{
    public string GetModuleRoot(string moduleId) => paths.GetDataPath("Modules", moduleId);
    public string GetSoftwareDirectory(string moduleId) => Path.Combine(GetModuleRoot(moduleId), "Software");
    public string GetSourceDirectory(string moduleId) => Path.Combine(GetModuleRoot(moduleId), "Source");
    public string GetDataDirectory(string moduleId) => Path.Combine(GetModuleRoot(moduleId), "Data");
    public string GetDocumentsDirectory(string moduleId) => Path.Combine(GetModuleRoot(moduleId), "Documents");
    public string GetBackupDirectory(string moduleId) => Path.Combine(GetModuleRoot(moduleId), "Backup");

    /// <summary>
    /// A module seen for the first time (no root folder yet) gets its folders laid out here; after
    /// that every folder that no longer exists is reported. Folders that cannot be created (for
    /// example on a missing drive) are reported as missing too.
    /// </summary>
    public ModuleIntegrityResult CheckIntegrity(string moduleId)
    {
        string[] expected = [GetModuleRoot(moduleId), GetDataDirectory(moduleId), GetBackupDirectory(moduleId), GetSoftwareDirectory(moduleId), GetSourceDirectory(moduleId), GetDocumentsDirectory(moduleId)];
        if (!Directory.Exists(expected[0]))
        {
            try
            {
                foreach (var directory in expected) Directory.CreateDirectory(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // 无法创建的目录在下方按缺失报告。
            }
        }

        var missing = expected.Where(x => !Directory.Exists(x)).ToList();
        return new ModuleIntegrityResult(moduleId, missing.Count == 0, missing);
    }
}

/// <summary>
/// 应用设置：JSON 文件，位置与数据根目录无关（数据根目录本身就是一项设置）。
/// </summary>
public sealed class AppSettingsService : IAppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SettingsData _data = new();

    public AppSettingsService() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalriVel", "settings.json")) { }
    public AppSettingsService(string filePath) => _path = filePath;

    public bool RestoreLastPageOnStartup { get => _data.RestoreLastPageOnStartup; set => _data.RestoreLastPageOnStartup = value; }
    public bool AutoSaveModuleSettings { get => _data.AutoSaveModuleSettings; set => _data.AutoSaveModuleSettings = value; }
    public CloseBehavior CloseBehavior { get => _data.CloseBehavior; set => _data.CloseBehavior = value; }
    public AppearanceMode AppearanceMode { get => _data.AppearanceMode; set => _data.AppearanceMode = value; }
    public string DisplayResolution { get => _data.DisplayResolution; set => _data.DisplayResolution = value; }
    public string DataStorageDirectory { get => _data.DataStorageDirectory; set => _data.DataStorageDirectory = value; }
    public string LastModuleId { get => _data.LastModuleId; set => _data.LastModuleId = value; }

    public async Task LoadAsync()
    {
        if (!File.Exists(_path)) return;
        try
        {
            await using var stream = File.OpenRead(_path);
            _data = await JsonSerializer.DeserializeAsync<SettingsData>(stream, JsonOptions) ?? new SettingsData();
        }
        catch (JsonException)
        {
            // 设置文件损坏时使用默认设置，下次保存时覆盖。
        }
    }

    /// <summary>
    /// Saves run one at a time (callers fire several without awaiting); the file is written to a
    /// temp file and moved over the target. Write failures reach the caller.
    /// </summary>
    public async Task SaveAsync()
    {
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(_data, JsonOptions));
            File.Move(temp, _path, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private sealed class SettingsData
    {
        public bool RestoreLastPageOnStartup { get; set; } = true;
        public bool AutoSaveModuleSettings { get; set; } = true;
        public CloseBehavior CloseBehavior { get; set; } = CloseBehavior.Exit;
        public AppearanceMode AppearanceMode { get; set; } = AppearanceMode.System;
        public string DisplayResolution { get; set; } = "自适应";
        public string DataStorageDirectory { get; set; } = string.Empty;
        public string LastModuleId { get; set; } = string.Empty;
    }
}

/// <summary>
/// 最近使用的模块，最新的在前，最多 10 条，保存在 DataDirectory/ModuleUsage/recent.json。
/// </summary>
public sealed class ModuleUsageService(IAppPathService paths) : IModuleUsageService
{
    private const int MaxEntries = 10;
    private readonly List<ModuleUsage> _recent = [];
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string FilePath => paths.GetDataPath("ModuleUsage", "recent.json");
    public IReadOnlyList<ModuleUsage> Recent => _recent;

    public async Task LoadAsync()
    {
        if (!File.Exists(FilePath)) return;
        try
        {
            await using var stream = File.OpenRead(FilePath);
            var loaded = await JsonSerializer.DeserializeAsync<List<ModuleUsage>>(stream) ?? [];
            _recent.Clear();
            _recent.AddRange(loaded.OrderByDescending(x => x.LastUsedAt).Take(MaxEntries));
        }
        catch (JsonException)
        {
            // 使用记录损坏时从空记录开始，不影响启动。
        }
    }

    /// <summary>
    /// Recent is updated before the first await, so a caller that does not await sees the new
    /// order at once.
    /// </summary>
    public async Task RecordAsync(string moduleId)
    {
        _recent.RemoveAll(x => x.ModuleId == moduleId);
        _recent.Insert(0, new ModuleUsage(moduleId, DateTimeOffset.Now));
        if (_recent.Count > MaxEntries) _recent.RemoveRange(MaxEntries, _recent.Count - MaxEntries);
        var snapshot = _recent.ToList();
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, FilePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 使用记录为本地增强功能，磁盘写入失败不影响导航。
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// 导航：从 DI 取模块的 ViewModel，由 ShowView 交给 WPF 用模块的 ViewType 显示，并记录最近使用和 LastModuleId。
/// </summary>
public class NavigationService(IServiceProvider services, IModuleCatalog catalog, IModuleUsageService usage, IAppSettingsService settings) : INavigationService
{
    public event EventHandler? CurrentViewChanged;
    public object? CurrentViewModel { get; private set; }
    public IToolModule? CurrentModule { get; private set; }
    public IReadOnlyList<IToolModule> RecentModules => usage.Recent
        .Select(x => catalog.Modules.FirstOrDefault(module => module.Id == x.ModuleId))
        .Where(x => x is not null)
        .Select(x => x!)
        .ToList();

    /// <summary>
    /// Throws for an id that is not in the catalog. Home and Settings are shell pages, so only
    /// tools enter the usage list; every page becomes LastModuleId.
    /// </summary>
    public void Navigate(string moduleId)
    {
        var module = catalog.Modules.First(x => x.Id == moduleId);
        var viewModel = services.GetRequiredService(module.ViewModelType);
        ShowView(module);
        CurrentModule = module;
        CurrentViewModel = viewModel;
        if (module.Id is not "Home" and not "Settings")
        {
            _ = usage.RecordAsync(module.Id);
        }

        settings.LastModuleId = module.Id;
        _ = settings.SaveAsync();
        CurrentViewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The WPF part: maps the module's view model type to its ViewType through an application-wide
    /// DataTemplate, so the shell's ContentControl creates the view with the view model as its
    /// DataContext. Does nothing without a running Application.
    /// </summary>
    protected virtual void ShowView(IToolModule module)
    {
        if (System.Windows.Application.Current is not { } application) return;
        var key = new System.Windows.DataTemplateKey(module.ViewModelType);
        if (application.Resources.Contains(key)) return;
        application.Resources.Add(key, new System.Windows.DataTemplate(module.ViewModelType)
        {
            VisualTree = new System.Windows.FrameworkElementFactory(module.ViewType)
        });
    }
}

/*
 * Resolves the app's data and log folders from the configured storage root and writes structured
 * logs under them. AppPathService rebuilds every path from the current setting on each access.
 * AppLogger uses those paths to append one JSON entry per line to daily files, read recent entries
 * back with filters, and delete old files.
 */
using TalriVel.Core;
using System.Text;
using System.Text.Json;
using System.IO;
namespace TalriVel.App;
public sealed class AppPathService : IAppPathService
{
    private IAppSettingsService _settings;

    public AppPathService(IAppSettingsService settings) => _settings = settings;
    /// <summary>
    /// Recomputed on every access, so a change to DataStorageDirectory moves all later data and log
    /// paths.
    /// </summary>
    private string Root => WnDataStorage.ResolveRoot(_settings.DataStorageDirectory);
    public string DataDirectory => Path.Combine(Root, "软件中心");
    public string LogsDirectory => Path.Combine(Root, "日志");
    public string GetDataPath(params string[] parts) => Path.Combine([DataDirectory, .. parts]);
    public string GetLogDirectory(string category, string? module = null) => module is null ? Path.Combine(LogsDirectory, category) : Path.Combine(LogsDirectory, category, module);
}
public sealed class AppLogger : ILogService, IAppLogger
{
    private IAppPathService _paths;

    public AppLogger(IAppPathService paths) => _paths = paths;
    public void Information(string message) => Log(AppLogLevel.Information, "App", "General", message);
    public void Error(string message, Exception exception) => Log(AppLogLevel.Error, "App", "General", message, exception);
    public void Log(AppLogLevel level, string module, string operation, string message, Exception? exception = null)
    {
        try
        {
            // Entries from module "App" go to the App folder under the logs directory. Any other
            // module gets its own folder under Modules.
            var directory = _paths.GetLogDirectory(module == "App" ? "App" : "Modules", module == "App" ? null : module);
            Directory.CreateDirectory(directory);
            var entry = new AppLogEntry(DateTimeOffset.Now, level, module, operation, message, exception?.ToString());
            // Each local day gets one file named yyyy-MM-dd.log, with each entry written as a
            // single JSON line without a byte-order mark.
            File.AppendAllText(Path.Combine(directory, $"{DateTime.Today:yyyy-MM-dd}.log"), JsonSerializer.Serialize(entry) + Environment.NewLine, new UTF8Encoding(false));
        }
        catch
        {
            // 日志保护：本地日志失败不影响正常功能
        }
    }

    public IReadOnlyList<AppLogEntry> ReadRecent(DateOnly? date = null, AppLogLevel? level = null, string? module = null, string? keyword = null, int skip = 0, int take = 100)
    {
        try
        {
            // The files of the seven newest dates (file names are yyyy-MM-dd) are read, across all
            // subfolders together.
            var files = Directory.Exists(_paths.LogsDirectory)
                ? Directory.EnumerateFiles(_paths.LogsDirectory, "*.log", SearchOption.AllDirectories).GroupBy(Path.GetFileName).OrderByDescending(x => x.Key).Take(7).SelectMany(x => x)
                : [];
            // Filters run only after every line of the chosen files has been read. Entries are
            // then sorted newest first before skip and take page them, and any exception while
            // reading or parsing yields an empty list.
            return files.SelectMany(File.ReadLines)
                .Select(line => JsonSerializer.Deserialize<AppLogEntry>(line))
                .Where(x => x is not null)
                .Select(x => x!)
                .Where(x => (!date.HasValue || DateOnly.FromDateTime(x.Timestamp.LocalDateTime) == date.Value)
                    && (!level.HasValue || x.Level == level.Value)
                    && (string.IsNullOrWhiteSpace(module) || x.Module.Contains(module, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrWhiteSpace(keyword) || x.Message.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(x => x.Timestamp)
                .Skip(skip).Take(take).ToList();
        }
        catch { return []; }
    }

    public void CleanupExpiredLogs()
    {
        try
        {
            // Age is judged by last write time, not by the file name: a file last written 31 days
            // before today is deleted, and one written exactly 30 days before is kept. A missing
            // logs folder throws, and the catch below handles it.
            foreach (var path in Directory.EnumerateFiles(_paths.LogsDirectory, "*.log", SearchOption.AllDirectories).Where(x => File.GetLastWriteTime(x).Date < DateTime.Today.AddDays(-30)))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 日志保护：清理失败不影响设置读取和程序启动
        }
    }
}

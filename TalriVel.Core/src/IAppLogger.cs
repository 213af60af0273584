namespace TalriVel.Core;

/// <summary>
/// 应用日志：每个模块按日期写入独立文件。
/// </summary>
public interface IAppLogger
{
    void Log(AppLogLevel level, string module, string operation, string message, Exception? exception = null);

    /// <summary>
    /// Reads the newest entries first, filtered by date, level, module and keyword.
    /// </summary>
    IReadOnlyList<AppLogEntry> ReadRecent(DateOnly? date = null, AppLogLevel? level = null, string? module = null, string? keyword = null, int skip = 0, int take = 100);

    void CleanupExpiredLogs();
}

/// <summary>
/// 一条日志记录，按 JSON 行保存。
/// </summary>
public sealed record AppLogEntry(
    DateTimeOffset Timestamp,
    AppLogLevel Level,
    string Module,
    string Operation,
    string Message,
    string? Exception);

namespace TalriVel.Core;

/// <summary>
/// 应用日志级别。
/// </summary>
public enum AppLogLevel
{
    /// <summary>
    /// Ordered by increasing severity.
    /// </summary>
    Debug,
    Information,
    Warning,
    Error,
    Critical
}

namespace TalriVel.Core;

/// <summary>
/// 数据存储目录：把设置中的目录换算为绝对数据根目录。
/// </summary>
public static class WnDataStorage
{
    /// <summary>
    /// A blank setting falls back to the user's local application data folder.
    /// </summary>
    public static string ResolveRoot(string? configuredDirectory) => string.IsNullOrWhiteSpace(configuredDirectory)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalriVel")
        : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredDirectory.Trim()));
}

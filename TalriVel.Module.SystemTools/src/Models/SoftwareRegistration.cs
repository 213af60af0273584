namespace TalriVel.Module.SystemTools.Models;

/// <summary>单个可管理外部程序的启动配置。</summary>
public sealed class SoftwareRegistration
{
    public string SoftwareId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Executable { get; set; } = string.Empty;
    public string InstallPath { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// When false, no process lookup runs, so the program always shows as Stopped or Abnormal.
    /// </summary>
    public bool IsAutoDetect { get; set; } = true;
    /// <summary>
    /// When false, stop and restart are refused and logged as failures; start is still allowed.
    /// </summary>
    public bool AllowManagement { get; set; } = true;
}

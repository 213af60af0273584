using System;

namespace TalriVel.Module.SystemTools.Models;

/// <summary>
/// 小软件实时状态。
/// </summary>
/// <param name="Registration">小软件注册信息。</param>
/// <param name="ResolvedInstallPath">实际安装目录。</param>
/// <param name="ExecutablePath">实际程序路径。</param>
/// <param name="State">实时运行状态。</param>
/// <param name="CurrentVersion">当前安装版本。</param>
/// <param name="ProcessId">进程 ID。</param>
/// <param name="StartedAt">启动时间。</param>
/// <param name="LastUpdatedAt">最近更新时间。</param>
/// <param name="HasMainWindow">是否存在主窗口。</param>
/// <param name="ErrorMessage">异常信息。</param>
public sealed record SoftwareRuntimeSnapshot(
    SoftwareRegistration Registration,
    string ResolvedInstallPath,
    string ExecutablePath,
    SoftwareRuntimeState State,
    string CurrentVersion,
    int? ProcessId,
    DateTimeOffset? StartedAt,
    DateTimeOffset? LastUpdatedAt,
    bool HasMainWindow,
    string? ErrorMessage = null)
{
    /// <summary>
    /// 获取状态显示文本。
    /// </summary>
    public string StateText => State switch
    {
        SoftwareRuntimeState.NotInstalled => "未安装",
        SoftwareRuntimeState.Stopped => "已停止",
        SoftwareRuntimeState.Running => "运行中",
        SoftwareRuntimeState.Updating => "更新中",
        _ => "异常",
    };

    /// <summary>
    /// 获取 PID 显示文本。
    /// </summary>
    public string ProcessIdText => ProcessId?.ToString() ?? "--";

    /// <summary>
    /// 获取运行时间显示文本。
    /// </summary>
    public string RuntimeText
    {
        get
        {
            // Uptime is shown only while the process is running or updating, even if StartedAt is
            // still set after it stops.
            if (StartedAt is null || State is not (SoftwareRuntimeState.Running or SoftwareRuntimeState.Updating))
            {
                return "--";
            }

            // DateTimeOffset subtraction compares instants, so the offset stored in StartedAt does
            // not skew the result.
            var runtime = DateTimeOffset.Now - StartedAt.Value;
            // The "hh" specifier gives only the hours within a day (0 to 23), so whole days are
            // shown separately. For example, 1 day 2 h 3 min 4 s gives "1天 02:03:04".
            return runtime.TotalDays >= 1
                ? $"{(int)runtime.TotalDays}天 {runtime:hh\\:mm\\:ss}"
                : runtime.ToString(@"hh\:mm\:ss");
        }
    }

    /// <summary>
    /// 获取主窗口显示文本。
    /// </summary>
    public string MainWindowText => ProcessId is not null
        ? (HasMainWindow ? "正常" : "后台运行")
        : "--";

    /// <summary>
    /// 获取最近启动显示文本。
    /// </summary>
    public string LastStartedText => StartedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "--";

    /// <summary>
    /// 获取最近更新显示文本。
    /// </summary>
    public string LastUpdatedText => LastUpdatedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "--";

    /// <summary>
    /// 判断是否允许启动。
    /// </summary>
    public bool CanStart => State == SoftwareRuntimeState.Stopped;

    /// <summary>
    /// 判断是否允许停止。
    /// </summary>
    public bool CanStop => Registration.AllowManagement && State is SoftwareRuntimeState.Running or SoftwareRuntimeState.Updating;

    /// <summary>
    /// 判断是否存在可用更新。
    /// </summary>
    public bool NeedsUpdate
    {
        get
        {
            // Registration.Version is the latest available version and CurrentVersion the
            // installed one. Leading 'v' or 'V' characters are stripped first, and if either side
            // fails to parse no update is reported. Parts left out count as lower than zero, so
            // "1.2.0" is treated as newer than "1.2".
            return Version.TryParse(Registration.Version.TrimStart('v', 'V'), out var latestVersion)
                && Version.TryParse(CurrentVersion.TrimStart('v', 'V'), out var currentVersion)
                && latestVersion > currentVersion;
        }
    }
}

/// <summary>
/// 系统工具运行概览。
/// </summary>
/// <param name="InstalledCount">已安装数量。</param>
/// <param name="RunningCount">运行中数量。</param>
/// <param name="NeedsUpdateCount">待更新数量。</param>
/// <param name="AbnormalCount">异常数量。</param>
public sealed record SoftwareRuntimeSummary(
    int InstalledCount,
    int RunningCount,
    int NeedsUpdateCount,
    int AbnormalCount);

/// <summary>
/// 最近操作记录。
/// </summary>
/// <param name="Timestamp">操作时间。</param>
/// <param name="SoftwareName">小软件名称。</param>
/// <param name="Operation">操作。</param>
/// <param name="Result">结果。</param>
/// <param name="ErrorMessage">错误信息。</param>
public sealed record SoftwareRuntimeOperation(
    DateTimeOffset Timestamp,
    string SoftwareName,
    string Operation,
    string Result,
    string ErrorMessage)
{
    /// <summary>
    /// 获取显示时间。
    /// </summary>
    public string TimeText => Timestamp.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
}

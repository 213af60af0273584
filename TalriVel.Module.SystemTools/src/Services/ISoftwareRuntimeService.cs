using TalriVel.Module.SystemTools.Models;

namespace TalriVel.Module.SystemTools.Services;

/// <summary>统一检测并控制已注册的外部程序。</summary>
public interface ISoftwareRuntimeService
{
    /// <summary>刷新全部已注册程序的运行状态。</summary>
    Task<IReadOnlyList<SoftwareRuntimeSnapshot>> RefreshAsync();

    /// <summary>启动指定程序。</summary>
    Task<SoftwareRuntimeSnapshot> StartAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default);

    /// <summary>停止指定程序。</summary>
    Task<SoftwareRuntimeSnapshot> StopAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default);

    /// <summary>重启指定程序。</summary>
    Task<SoftwareRuntimeSnapshot> RestartAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default);

    /// <summary>读取最近操作记录。</summary>
    IReadOnlyList<SoftwareRuntimeOperation> ReadRecentOperations(int take = 100);
}

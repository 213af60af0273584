/*
 * Declares the asynchronous hooks run at application start and before shutdown; the shutdown hook
 * reports its decision as an AppShutdownResult.
 */
namespace TalriVel.Core;

/// <summary>
/// 与当前启动窗口无关的启动参与者。
/// </summary>
public interface IAppStartupParticipant
{
    Task StartAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// 在主窗口被销毁前根据用户设置决定应用是否退出。
/// </summary>
public interface IAppShutdownParticipant
{
    Task<AppShutdownResult> PrepareShutdownAsync(CancellationToken cancellationToken = default);
}

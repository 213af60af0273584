/*
 * Declares three contracts: loading and saving software registrations at a configuration path,
 * refreshing, starting, stopping and restarting registered software as snapshots, and finding,
 * starting and stopping processes by executable path or process id.
 */
using TalriVel.Module.SystemTools.Models;

namespace TalriVel.Module.SystemTools.Services;

public interface ISoftwareRegistryService
{
    string ConfigurationPath { get; }

    Task<IReadOnlyList<SoftwareRegistration>> LoadAsync();

    Task SaveAsync(IReadOnlyCollection<SoftwareRegistration> registrations);
}

public interface ISoftwareRuntimeService
{
    Task<IReadOnlyList<SoftwareRuntimeSnapshot>> RefreshAsync();

    /// <summary>
    /// Each lifecycle call returns one snapshot for the given registration and takes an optional
    /// cancellation token.
    /// </summary>
    Task<SoftwareRuntimeSnapshot> StartAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default);

    Task<SoftwareRuntimeSnapshot> StopAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default);

    Task<SoftwareRuntimeSnapshot> RestartAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default);

    /// <summary>
    /// With no argument, up to 100 recent operations are requested.
    /// </summary>
    IReadOnlyList<SoftwareRuntimeOperation> ReadRecentOperations(int take = 100);
}

public interface IRuntimeProcessController
{
    /// <summary>
    /// The result is nullable, so callers must handle a missing process.
    /// </summary>
    RuntimeProcessInfo? Find(string executablePath);

    RuntimeProcessInfo Start(string executablePath, string workingDirectory);

    Task StopAsync(int processId, CancellationToken cancellationToken = default);

    bool IsUpdaterRunning { get; }
}

/*
 * Turns registrations into runtime snapshots and carries out start, stop and restart on them,
 * logging each result. Each action first detects the current state, then acts through the process
 * controller, then detects again. Failures are remembered per software id, so later detections
 * report Abnormal until a process is seen or an action succeeds. Log entries keyed
 * "name|operation" feed both the recent-operations list and the last start time shown for stopped
 * programs.
 */
using System.Collections.Concurrent;
using TalriVel.Core;
using TalriVel.Module.SystemTools.Models;

namespace TalriVel.Module.SystemTools.Services;

/// <summary>外部软件注册与进程状态管理服务。</summary>
public sealed class SoftwareRuntimeService(
    ISoftwareRegistryService registry,
    IRuntimeProcessController processes,
    IAppLogger logger,
    string appBase) : ISoftwareRuntimeService
{
    private const string ModuleId = "SystemTools";
    private const string SelfSoftwareId = "wn-software-center";

    private readonly ISoftwareRegistryService _registry = registry;
    private readonly IRuntimeProcessController _processes = processes;
    private readonly IAppLogger _logger = logger;
    private readonly string _appBase = Path.GetFullPath(appBase);
    /// <summary>
    /// Remembers the last failure message per software id, ignoring case; while it is present and
    /// no process is found, Detect reports Abnormal instead of Stopped.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _lastErrors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Wires in a real RuntimeProcessController and AppContext.BaseDirectory, so callers supply
    /// only the registry and the logger.
    /// </summary>
    public SoftwareRuntimeService(ISoftwareRegistryService registry, IAppLogger logger)
        : this(registry, new RuntimeProcessController(), logger, AppContext.BaseDirectory)
    {
    }

    public async Task<IReadOnlyList<SoftwareRuntimeSnapshot>> RefreshAsync()
    {
        // Sorts by category and then by name, so the order stays the same between refreshes.
        var registrations = await _registry.LoadAsync();
        return registrations.Select(Detect)
            .OrderBy(x => x.Registration.Category)
            .ThenBy(x => x.Registration.Name)
            .ToList();
    }

    public async Task<SoftwareRuntimeSnapshot> StartAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default)
    {
        var current = Detect(registration);
        if (current.State == SoftwareRuntimeState.NotInstalled) return LogFailure(registration, "启动", "启动文件不存在。", current);
        // Running or Updating is returned as it is, with nothing launched and nothing logged.
        if (current.State is SoftwareRuntimeState.Running or SoftwareRuntimeState.Updating) return current;

        try
        {
            _processes.Start(current.ExecutablePath, current.ResolvedInstallPath);
            // The short pause lets the new process appear before it is detected again. Cancelling
            // during the pause throws, and the exception is logged as a start failure.
            await Task.Delay(100, cancellationToken);
            // The stored error is cleared before detecting again, or a process that is not yet
            // visible would make the new snapshot Abnormal.
            _lastErrors.TryRemove(registration.SoftwareId, out _);
            var snapshot = Detect(registration);
            LogSuccess(registration, "启动", "启动成功");
            return snapshot;
        }
        catch (Exception ex)
        {
            return LogFailure(registration, "启动", ex.Message, current, ex);
        }
    }

    public async Task<SoftwareRuntimeSnapshot> StopAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default)
    {
        var current = Detect(registration);
        if (!registration.AllowManagement) return LogFailure(registration, "停止", "该软件不允许在运行管理中停止。", current);
        // With no process found there is nothing to stop, so the snapshot comes back without a log
        // entry.
        if (current.ProcessId is null) return current;
        try
        {
            await _processes.StopAsync(current.ProcessId.Value, cancellationToken);
            _lastErrors.TryRemove(registration.SoftwareId, out _);
            var snapshot = Detect(registration);
            LogSuccess(registration, "停止", "停止成功");
            return snapshot;
        }
        catch (Exception ex)
        {
            return LogFailure(registration, "停止", ex.Message, current, ex);
        }
    }

    public async Task<SoftwareRuntimeSnapshot> RestartAsync(SoftwareRegistration registration, CancellationToken cancellationToken = default)
    {
        if (!registration.AllowManagement) return LogFailure(registration, "重启", "该软件不允许在运行管理中重启。", Detect(registration));
        var stopped = await StopAsync(registration, cancellationToken);
        // The restart stops here only when the stop failed with a process still present. For
        // example, a stop that threw keeps the earlier ProcessId, so the start step is never
        // reached.
        if (stopped.State == SoftwareRuntimeState.Abnormal && stopped.ProcessId is not null) return stopped;
        var started = await StartAsync(registration, cancellationToken);
        // StartAsync has already logged its own start entry, and the restart entry is added only
        // when the program ends up Running.
        if (started.State == SoftwareRuntimeState.Running) LogSuccess(registration, "重启", "重启成功");
        return started;
    }

    public IReadOnlyList<SoftwareRuntimeOperation> ReadRecentOperations(int take = 100)
    {
        // Asks for twice the wanted count because entries without a '|' are dropped. For example,
        // "Demo|停止" splits into the name Demo and the operation 停止. Error level or higher becomes
        // 失败, with the exception or the message as the detail.
        return _logger.ReadRecent(null, null, ModuleId, null, 0, take * 2)
            .Where(x => x.Operation.Contains('|', StringComparison.Ordinal))
            .Take(take)
            .Select(x =>
            {
                var pair = x.Operation.Split('|', 2);
                return new SoftwareRuntimeOperation(
                    x.Timestamp,
                    pair[0],
                    pair.Length > 1 ? pair[1] : x.Operation,
                    x.Level >= AppLogLevel.Error ? "失败" : "成功",
                    x.Exception ?? (x.Level >= AppLogLevel.Error ? x.Message : null));
            })
            .ToList();
    }

    private SoftwareRuntimeSnapshot Detect(SoftwareRegistration registration)
    {
        try
        {
            var resolved = SoftwarePathResolver.Resolve(registration.InstallPath, _appBase, null);
            var executable = Path.GetFullPath(Path.Combine(resolved, registration.Executable));
            // A missing executable returns NotInstalled at once, with no process lookup and no
            // stored error applied.
            if (!File.Exists(executable)) return new SoftwareRuntimeSnapshot(registration, resolved, executable, SoftwareRuntimeState.NotInstalled, StringOrDefault(registration.Version), null, null, null, false, null);
            var file = new FileInfo(executable);
            // The file's own version comes first, and the registered Version is the fallback.
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(executable).FileVersion ?? registration.Version;
            var process = registration.IsAutoDetect ? _processes.Find(executable) : null;
            // Updating applies only to the SelfSoftwareId registration while the updater runs, and
            // any other found process is Running.
            var state = process is null ? SoftwareRuntimeState.Stopped : registration.SoftwareId == SelfSoftwareId && _processes.IsUpdaterRunning ? SoftwareRuntimeState.Updating : SoftwareRuntimeState.Running;
            if (process is not null) _lastErrors.TryRemove(registration.SoftwareId, out _);
            // With no live process, the start time comes from the last successful start logged
            // under this name.
            var startedAt = process?.StartedAt ?? ReadLastSuccessfulStart(registration.Name);
            return process is null && _lastErrors.TryGetValue(registration.SoftwareId, out var error)
                ? new SoftwareRuntimeSnapshot(registration, resolved, executable, SoftwareRuntimeState.Abnormal, StringOrDefault(version), null, startedAt, file.LastWriteTimeUtc, false, error)
                : new SoftwareRuntimeSnapshot(registration, resolved, executable, state, StringOrDefault(version), process?.ProcessId, startedAt, file.LastWriteTimeUtc, process?.HasMainWindow == true, null);
        }
        catch (Exception ex)
        {
            // A failure anywhere in detection gives Abnormal with the raw install path and an
            // empty executable path.
            return new SoftwareRuntimeSnapshot(registration, registration.InstallPath, string.Empty, SoftwareRuntimeState.Abnormal, registration.Version, null, null, null, false, ex.Message);
        }
    }

    private static string StringOrDefault(string? value) => string.IsNullOrWhiteSpace(value) ? "--" : value;

    private void LogSuccess(SoftwareRegistration registration, string operation, string message) => _logger.Log(AppLogLevel.Information, ModuleId, $"{registration.Name}|{operation}", message, null);

    private SoftwareRuntimeSnapshot LogFailure(SoftwareRegistration registration, string operation, string message, SoftwareRuntimeSnapshot snapshot, Exception? exception = null)
    {
        // Storing the message makes later detections report Abnormal for as long as no process is
        // found.
        _lastErrors[registration.SoftwareId] = message;
        _logger.Log(AppLogLevel.Error, ModuleId, $"{registration.Name}|{operation}", message, exception);
        return snapshot with { State = SoftwareRuntimeState.Abnormal, ErrorMessage = message };
    }

    /// <summary>
    /// Searches the 200 entries requested from the logger. Names are matched exactly and
    /// case-sensitively, so a renamed registration finds no earlier start.
    /// </summary>
    private DateTimeOffset? ReadLastSuccessfulStart(string softwareName) => _logger
        .ReadRecent(null, null, ModuleId, null, 0, 200)
        .FirstOrDefault(x => x.Level < AppLogLevel.Error && x.Operation.Equals($"{softwareName}|启动", StringComparison.Ordinal))?.Timestamp;
}

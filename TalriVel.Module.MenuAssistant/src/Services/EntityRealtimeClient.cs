/*
 * Keeps one SignalR hub connection that tells the server which entity this device is editing, and
 * passes the server's presence and version pushes on as events. ConfigureAsync builds and starts
 * the connection under a semaphore. If that first start fails, it tries a fallback address once.
 * Any connection still not connected goes to a background retry loop with growing delays.
 * EnterEditAsync stores the current edit and starts an 8-second heartbeat loop, and every
 * successful reconnect sends the stored edit again. The semaphore orders starting, replacing and
 * disposing, while both loops read _currentEdit, _enabled and _connection without it.
 */
using Microsoft.AspNetCore.SignalR.Client;
using TalriVel.Core;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>
/// 实时协同客户端。
/// 传输无法建立时会在后台持续重试；本地编辑数据不会因此丢失。
/// </summary>
public sealed class EntityRealtimeClient : IEntityRealtimeClient, IAsyncDisposable, IAppShutdownParticipant
{
    private readonly IAppLogger _logger;
    /// <summary>
    /// Single-slot lock that lets only one of ConfigureAsync, GetConnectedAsync, the retry loop or
    /// DisposeAsync start, replace or dispose the connection at a time.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private HubConnection? _connection;
    /// <summary>
    /// The edit from the latest EnterEditAsync. LeaveEditAsync for the same entity clears it, and
    /// the heartbeat loop ends once it is null.
    /// </summary>
    private EntityEditRequest? _currentEdit;
    private bool _enabled;
    private string _apiAddress = string.Empty;
    /// <summary>
    /// Flags swapped with Interlocked.Exchange, where 1 means running, so at most one retry loop
    /// and one heartbeat loop exist. _disposed makes disposal run once in the same way.
    /// </summary>
    private int _reconnectLoopRunning;
    private int _heartbeatLoopRunning;
    private int _disposed;

    public EntityRealtimeClient(IAppLogger logger) => _logger = logger;

    public event EventHandler<EntityPresenceUpdate>? PresenceChanged;
    public event EventHandler<EntityVersionUpdate>? VersionChanged;
    public event EventHandler<RealtimeConnectionState>? ConnectionStateChanged;

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public async Task ConfigureAsync(
        bool enabled,
        string apiAddress,
        CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            var normalized = apiAddress.Trim().TrimEnd('/');
            // Returns early when the settings are unchanged and the connection is absent or live
            // or starting. With the same settings and a Disconnected connection, the code falls
            // through and builds a new connection.
            if (_enabled == enabled &&
                string.Equals(_apiAddress, normalized, StringComparison.OrdinalIgnoreCase) &&
                _connection is null or { State: HubConnectionState.Connected or HubConnectionState.Connecting or HubConnectionState.Reconnecting })
            {
                return;
            }

            // DisposeConnectionAsync also nulls _connection, so a retry loop bound to the old
            // instance fails its ReferenceEquals check and stops.
            await DisposeConnectionAsync();

            _enabled = enabled;
            _apiAddress = normalized;
            // An empty address counts as disabled even when enabled is true. _connection stays
            // null, so GetConnectedAsync returns null.
            if (!enabled || string.IsNullOrWhiteSpace(normalized))
            {
                ConnectionStateChanged?.Invoke(this, RealtimeConnectionState.Disabled);
                return;
            }

            var hubUri = new Uri(normalized + "/hubs/entity-realtime");
            _connection = BuildConnection(hubUri);
            RegisterHandlers(_connection);

            ConnectionStateChanged?.Invoke(this, RealtimeConnectionState.Connecting);
            _logger.Log(AppLogLevel.Information, "MenuAssistant", "Realtime", "SignalR连接开始。", null);
            var connected = await StartConnectionAsync(_connection, cancellationToken);
            // The fallback is tried only when the first start fails and TryCreate gives another
            // URI. The new connection needs RegisterHandlers because handlers attach to each
            // connection separately.
            if (!connected &&
                ProductionServerTransportFallback.TryCreate(hubUri, out var fallbackHubUri))
            {
                await DisposeConnectionAsync();
                _logger.Log(
                    AppLogLevel.Warning,
                    "MenuAssistant",
                    "Realtime",
                    "正式域名实时连接异常，改用服务器 IP 重试。",
                    null);
                _connection = BuildConnection(fallbackHubUri);
                RegisterHandlers(_connection);
                connected = await StartConnectionAsync(_connection, cancellationToken);
            }

            // The retry loop is not awaited. It waits 5 seconds before it takes the lock that this
            // method still holds.
            if (_connection.State != HubConnectionState.Connected)
                _ = ReconnectUntilConnectedAsync(_connection);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async Task<EntityPresenceUpdate?> EnterEditAsync(
        string entityType,
        Guid entityId,
        string deviceId,
        string deviceName,
        string displayName,
        long baseVersion,
        CancellationToken cancellationToken = default)
    {
        var request = new EntityEditRequest(entityType, entityId, deviceId, displayName, deviceName, baseVersion);
        // The edit is stored and the heartbeat started before connecting. If the connection is
        // down, a later reconnect sends this request through RestoreCurrentEditAsync.
        _currentEdit = request;
        EnsureHeartbeatLoop();

        // A null result means realtime is disabled or the connection could not reach Connected.
        // The edit stays stored in that case.
        var connection = await GetConnectedAsync(cancellationToken);
        if (connection is null)
            return null;

        var result = await connection.InvokeAsync<EntityPresenceUpdate>("EnterEdit", request, cancellationToken);
        _logger.Log(AppLogLevel.Information, "MenuAssistant", "RealtimeEnterEdit", $"已上报编辑状态：{entityType}/{entityId}，在线编辑设备 {result.Editors.Count} 台。", null);
        return result;
    }

    public async Task LeaveEditAsync(
        string entityType,
        Guid entityId,
        CancellationToken cancellationToken = default)
    {
        // Clears the stored edit only when type (ignoring case) and id match, so leaving another
        // entity keeps heartbeats going for the current one.
        if (_currentEdit is not null &&
            string.Equals(_currentEdit.EntityType, entityType, StringComparison.OrdinalIgnoreCase) &&
            _currentEdit.EntityId == entityId)
        {
            _currentEdit = null;
        }

        var connection = _connection;
        // When not connected, no LeaveEdit is sent.
        if (connection?.State != HubConnectionState.Connected)
            return;

        await connection.InvokeAsync<EntityPresenceUpdate>("LeaveEdit", entityType, entityId, cancellationToken);
        _logger.Log(AppLogLevel.Information, "MenuAssistant", "RealtimeLeaveEdit", $"已解除编辑状态：{entityType}/{entityId}。", null);
    }

    public async ValueTask DisposeAsync()
    {
        // Shutdown disposes first and the container again at exit; only the first call runs.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Waits for any configure or restart in progress. After this the semaphore is disposed, so
        // a later WaitAsync on it throws ObjectDisposedException.
        await _connectionLock.WaitAsync();
        try
        {
            await DisposeConnectionAsync();
        }
        finally
        {
            _connectionLock.Release();
            _connectionLock.Dispose();
        }
    }

    public async Task<AppShutdownResult> PrepareShutdownAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Copied to a local first because LeaveEditAsync clears the field.
            var currentEdit = _currentEdit;
            if (currentEdit is not null)
            {
                // If this throws, DisposeAsync is skipped and the result is a Failure carrying the
                // exception message.
                await LeaveEditAsync(currentEdit.EntityType, currentEdit.EntityId, cancellationToken);
            }

            await DisposeAsync();
            return AppShutdownResult.Success("实时编辑状态已关闭。");
        }
        catch (Exception exception)
        {
            _logger.Log(
                AppLogLevel.Warning,
                "MenuAssistant",
                "RealtimeShutdown",
                "退出时未能正常关闭实时连接。",
                exception);
            return AppShutdownResult.Failure("实时编辑状态未能正常关闭。", exception.Message);
        }
    }

    private HubConnection BuildConnection(Uri hubUri)
    {
        return new HubConnectionBuilder()
            .WithUrl(hubUri, options =>
            {
                // Server-sent events are left out, so only WebSockets or long polling are
                // negotiated.
                options.Transports =
                    Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets |
                    Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
            })
            .WithAutomaticReconnect([
                TimeSpan.Zero,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10)
            ])
            .Build();
    }

    private void RegisterHandlers(HubConnection connection)
    {
        connection.On<EntityPresenceUpdate>("PresenceChanged", update =>
            PresenceChanged?.Invoke(this, update));

        connection.On<EntityVersionUpdate>("EntityVersionChanged", update =>
            VersionChanged?.Invoke(this, update));

        connection.Reconnecting += exception =>
        {
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "Realtime", "实时连接中断，正在重新连接。", exception);
            ConnectionStateChanged?.Invoke(this, RealtimeConnectionState.Reconnecting);
            return Task.CompletedTask;
        };

        connection.Reconnected += async _ =>
        {
            ConnectionStateChanged?.Invoke(this, RealtimeConnectionState.Connected);
            _logger.Log(AppLogLevel.Information, "MenuAssistant", "Realtime", "SignalR重连成功。", null);
            // Sends the stored edit again on the reconnected connection. An exception here ends
            // this handler.
            await RestoreCurrentEditAsync(connection);
        };

        connection.Closed += exception =>
        {
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "Realtime", "实时连接已关闭。", exception);
            // Reports Reconnecting because the retry loop takes over. A close caused by disposal
            // also starts the loop, which exits after its first delay once _connection no longer
            // points to this instance.
            ConnectionStateChanged?.Invoke(this, RealtimeConnectionState.Reconnecting);
            _ = ReconnectUntilConnectedAsync(connection);
            return Task.CompletedTask;
        };
    }

    private async Task<HubConnection?> GetConnectedAsync(CancellationToken cancellationToken)
    {
        var connection = _connection;
        if (!_enabled || connection is null)
            return null;
        // Fast path without the lock.
        if (connection.State == HubConnectionState.Connected)
            return connection;

        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            // Only a Disconnected connection is restarted. One that is Connecting or Reconnecting
            // yields null for now. The captured instance is used even if a replacement appeared
            // while waiting.
            if (connection.State == HubConnectionState.Disconnected)
                await StartConnectionAsync(connection, cancellationToken);
            return connection.State == HubConnectionState.Connected ? connection : null;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private async Task<bool> StartConnectionAsync(
        HubConnection connection,
        CancellationToken cancellationToken)
    {
        try
        {
            // Every start exception, cancellation included, becomes false.
            await connection.StartAsync(cancellationToken);
            ConnectionStateChanged?.Invoke(this, RealtimeConnectionState.Connected);
            _logger.Log(AppLogLevel.Information, "MenuAssistant", "Realtime", "实时协同连接已建立。", null);
            return true;
        }
        catch (Exception exception)
        {
            ConnectionStateChanged?.Invoke(this, RealtimeConnectionState.Disconnected);
            _logger.Log(AppLogLevel.Warning, "MenuAssistant", "Realtime", "实时协同连接暂不可用，正式数据仍保留在本机。", exception);
            return false;
        }
    }

    private async Task DisposeConnectionAsync()
    {
        if (_connection is null)
            return;
        // Disposal errors are ignored so the field is always cleared.
        try { await _connection.DisposeAsync(); }
        catch { }
        _connection = null;
    }

    private async Task ReconnectUntilConnectedAsync(HubConnection connection)
    {
        // One loop for all connections. A call for a second connection while a loop runs returns
        // at once, which is why the finally block checks for a replacement.
        if (Interlocked.Exchange(ref _reconnectLoopRunning, 1) != 0)
            return;

        try
        {
            var delay = TimeSpan.FromSeconds(5);
            while (_enabled && ReferenceEquals(_connection, connection))
            {
                if (connection.State == HubConnectionState.Connected)
                    return;

                await Task.Delay(delay);
                // Checked again after the delay, since ConfigureAsync or DisposeAsync may have
                // replaced or cleared the connection meanwhile.
                if (!_enabled || !ReferenceEquals(_connection, connection))
                    return;

                await _connectionLock.WaitAsync();
                try
                {
                    if (connection.State == HubConnectionState.Disconnected)
                        await StartConnectionAsync(connection, CancellationToken.None);
                    if (connection.State == HubConnectionState.Connected)
                        await RestoreCurrentEditAsync(connection);
                }
                finally
                {
                    _connectionLock.Release();
                }

                // The delay goes 5, 10, 20, 30, 30… seconds, capped at 30.
                delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
            }
        }
        finally
        {
            Interlocked.Exchange(ref _reconnectLoopRunning, 0);
            // A connection that replaced this one while the loop was running gets its own loop.
            var current = _connection;
            if (_enabled && current is not null && !ReferenceEquals(current, connection) &&
                current.State != HubConnectionState.Connected)
                _ = ReconnectUntilConnectedAsync(current);
        }
    }

    private async Task RestoreCurrentEditAsync(HubConnection connection)
    {
        var request = _currentEdit;
        // Does nothing when no edit is stored.
        if (request is null || connection.State != HubConnectionState.Connected)
            return;

        var presence = await connection.InvokeAsync<EntityPresenceUpdate>("EnterEdit", request);
        PresenceChanged?.Invoke(this, presence);
        _logger.Log(AppLogLevel.Information, "MenuAssistant", "RealtimeEnterEdit", $"实时连接恢复后已重新上报编辑状态：{request.EntityType}/{request.EntityId}。", null);
        // Restarts the heartbeat in case it had ended.
        EnsureHeartbeatLoop();
    }

    private void EnsureHeartbeatLoop()
    {
        if (Interlocked.Exchange(ref _heartbeatLoopRunning, 1) != 0)
            return;
        _ = RunHeartbeatLoopAsync();
    }

    private async Task RunHeartbeatLoopAsync()
    {
        try
        {
            // Ends when editing stops or realtime is disabled. While disconnected, each pass still
            // waits 8 seconds and then skips the send.
            while (_enabled && _currentEdit is not null)
            {
                await Task.Delay(TimeSpan.FromSeconds(8));
                var request = _currentEdit;
                var connection = _connection;
                if (request is null || connection?.State != HubConnectionState.Connected)
                    continue;

                try
                {
                    var presence = await connection.InvokeAsync<EntityPresenceUpdate>("Heartbeat", request);
                    PresenceChanged?.Invoke(this, presence);
                }
                catch (Exception exception)
                {
                    // Heartbeat failures are logged only. The loop keeps running and tries again
                    // on the next pass.
                    _logger.Log(AppLogLevel.Warning, "MenuAssistant", "RealtimeHeartbeat", "编辑状态心跳发送失败，等待自动重连。", exception);
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _heartbeatLoopRunning, 0);
            // Clearing the flag and then checking again covers an EnterEditAsync that set
            // _currentEdit after the loop decided to exit, which would otherwise leave it without
            // a heartbeat.
            if (_enabled && _currentEdit is not null)
                EnsureHeartbeatLoop();
        }
    }
}

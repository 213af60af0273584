/*
 * Adapts the menu sync service and the realtime client to the IEntityCollaborationService port.
 * The constructor subscribes to the realtime client's presence, version and connection events and
 * re-raises them as this class's own event types, so callers never handle the underlying ones. An
 * edit runs through BeginEditAsync, optionally UseEditBaseVersionAsync, then EndEditAsync. Device
 * id and name come from the sync service.
 */
using TalriVel.Core;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>将 MenuAssistant 的同步/实时基础设施适配为稳定插件协作端口。</summary>
public sealed class EntityCollaborationService : IEntityCollaborationService
{
    private readonly IMenuSyncService _sync;
    private readonly IEntityRealtimeClient _realtime;

    public EntityCollaborationService(IMenuSyncService sync, IEntityRealtimeClient realtime)
    {
        _sync = sync;
        _realtime = realtime;
        // Editors with a blank device name are shown under their device id. Each event is raised
        // only when something has subscribed to it.
        _realtime.PresenceChanged += (_, update) => PresenceChanged?.Invoke(this,
            new EntityCollaborationPresence(update.EntityType, update.EntityId,
                update.Editors.Select(editor => new EntityCollaborationEditor(editor.DeviceId,
                    string.IsNullOrWhiteSpace(editor.DeviceName) ? editor.DeviceId : editor.DeviceName,
                    editor.LastSeenAt)).ToArray()));
        _realtime.VersionChanged += (_, update) => VersionChanged?.Invoke(this,
            new EntityCollaborationVersion(update.EntityType, update.EntityId, update.Version,
                update.UpdatedDevice, update.UpdatedAt, update.IsDeleted));
        // Each connection state is mapped to user-facing status text; any state not listed reports
        // the failure text.
        _realtime.ConnectionStateChanged += (_, state) => ConnectionStatusChanged?.Invoke(this, state switch
        {
            RealtimeConnectionState.Disabled => "未启用",
            RealtimeConnectionState.Connecting => "正在连接",
            RealtimeConnectionState.Connected => "已连接",
            RealtimeConnectionState.Reconnecting => "实时连接中断，正在重新连接",
            _ => "连接失败",
        });
    }

    public event EventHandler<EntityCollaborationPresence>? PresenceChanged;
    public event EventHandler<EntityCollaborationVersion>? VersionChanged;
    public event EventHandler<string>? ConnectionStatusChanged;

    public string DeviceId => _sync.DeviceId;
    public string DeviceName => _sync.DeviceName;

    /// <summary>
    /// The server version is fetched before the edit is announced, so presence carries the same
    /// version that is returned to the caller as its base.
    /// </summary>
    public async Task<long> BeginEditAsync(string entityType, Guid entityId, string displayName, CancellationToken cancellationToken = default)
    {
        long version = await _sync.GetEntityServerVersionAsync(entityType, entityId);
        await _realtime.EnterEditAsync(entityType, entityId, DeviceId, DeviceName, displayName, version, cancellationToken);
        return version;
    }

    /// <summary>
    /// The cancellation token is not passed on to the sync service.
    /// </summary>
    public Task UseEditBaseVersionAsync(string entityType, Guid entityId, long version, CancellationToken cancellationToken = default)
        => _sync.UseEntityEditBaseVersionAsync(entityType, entityId, version);

    public Task EndEditAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
        => _realtime.LeaveEditAsync(entityType, entityId, cancellationToken);
}

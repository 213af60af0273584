/*
 * Defines the contract for an asynchronously disposable realtime client that enters and leaves
 * editing of an entity. It raises events when presence, version or connection state changes.
 */
namespace TalriVel.Module.MenuAssistant.Services;

public interface IEntityRealtimeClient : IAsyncDisposable
{
    bool IsConnected { get; }

    event EventHandler<EntityPresenceUpdate>? PresenceChanged;

    event EventHandler<EntityVersionUpdate>? VersionChanged;

    event EventHandler<RealtimeConnectionState>? ConnectionStateChanged;

    Task ConfigureAsync(bool enabled, string apiAddress, CancellationToken cancellationToken = default);

    Task<EntityPresenceUpdate> EnterEditAsync(
        string entityType,
        Guid entityId,
        string deviceId,
        string deviceName,
        string displayName,
        long baseVersion,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs only the entity type and id, while EnterEditAsync also takes device details and a base
    /// version.
    /// </summary>
    Task LeaveEditAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);
}

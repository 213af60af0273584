// Stand-in menu server (see Program.cs): who is editing which entity, for the client's realtime presence.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace TalriVel.Stubs.MenuServer;

public sealed record EntityEditRequest(string EntityType, Guid EntityId, string DeviceId, string? DisplayName = null, string? DeviceName = null, long BaseVersion = 0);

public sealed record EntityEditor(string DeviceId, string DisplayName, DateTimeOffset StartedAt, DateTimeOffset LastSeenAt, string? DeviceName = null, long BaseVersion = 0);

public sealed record EntityPresenceUpdate(string EntityType, Guid EntityId, IReadOnlyCollection<EntityEditor> Editors);

/// <summary>Editors per entity, each tied to the connection that entered.</summary>
public sealed class PresenceStore
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly ConcurrentDictionary<(string Type, Guid Id), ConcurrentDictionary<string, (string Connection, EntityEditor Editor)>> _entities = new();

    public EntityPresenceUpdate Touch(string connectionId, EntityEditRequest request)
    {
        var editors = _entities.GetOrAdd((request.EntityType, request.EntityId), _ => new());
        var now = DateTimeOffset.UtcNow;
        editors.AddOrUpdate(request.DeviceId,
            _ => (connectionId, new EntityEditor(request.DeviceId, request.DisplayName ?? request.DeviceId, now, now, request.DeviceName, request.BaseVersion)),
            (_, old) => (connectionId, old.Editor with { LastSeenAt = now, BaseVersion = request.BaseVersion }));
        return Snapshot(request.EntityType, request.EntityId);
    }

    public EntityPresenceUpdate Leave(string connectionId, string entityType, Guid entityId)
    {
        if (_entities.TryGetValue((entityType, entityId), out var editors))
            foreach (var pair in editors.Where(pair => pair.Value.Connection == connectionId).ToArray()) editors.TryRemove(pair.Key, out _);
        return Snapshot(entityType, entityId);
    }

    /// <summary>Removes the editors of a closed connection, or (connectionId null) those not seen within the timeout; returns the entities that changed.</summary>
    public IReadOnlyList<EntityPresenceUpdate> Remove(string? connectionId)
    {
        var changed = new List<EntityPresenceUpdate>();
        var cutoff = DateTimeOffset.UtcNow - Timeout;
        foreach (var ((type, id), editors) in _entities)
        {
            var gone = editors.Where(pair => connectionId is null ? pair.Value.Editor.LastSeenAt < cutoff : pair.Value.Connection == connectionId).ToArray();
            foreach (var pair in gone) editors.TryRemove(pair.Key, out _);
            if (gone.Length > 0) changed.Add(Snapshot(type, id));
        }
        return changed;
    }

    private EntityPresenceUpdate Snapshot(string entityType, Guid entityId)
        => new(entityType, entityId, _entities.TryGetValue((entityType, entityId), out var editors)
            ? editors.Values.Select(value => value.Editor).OrderBy(editor => editor.StartedAt).ToArray() : []);
}

public sealed class EntityRealtimeHub(PresenceStore presence) : Hub
{
    public async Task<EntityPresenceUpdate> EnterEdit(EntityEditRequest request) => await Announce(presence.Touch(Context.ConnectionId, request));

    public async Task<EntityPresenceUpdate> Heartbeat(EntityEditRequest request) => await Announce(presence.Touch(Context.ConnectionId, request));

    public async Task<EntityPresenceUpdate> LeaveEdit(string entityType, Guid entityId) => await Announce(presence.Leave(Context.ConnectionId, entityType, entityId));

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var update in presence.Remove(Context.ConnectionId)) await Clients.Others.SendAsync("PresenceChanged", update);
        await base.OnDisconnectedAsync(exception);
    }

    private async Task<EntityPresenceUpdate> Announce(EntityPresenceUpdate update)
    {
        await Clients.Others.SendAsync("PresenceChanged", update);
        return update;
    }
}

/// <summary>Drops editors that stopped sending heartbeats and tells every client.</summary>
public sealed class PresenceExpiry(PresenceStore presence, IHubContext<EntityRealtimeHub> hub) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        while (await timer.WaitForNextTickAsync(stoppingToken))
            foreach (var update in presence.Remove(null)) await hub.Clients.All.SendAsync("PresenceChanged", update, stoppingToken);
    }
}

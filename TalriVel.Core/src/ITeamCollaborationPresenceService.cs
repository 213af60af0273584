/*
 * Immutable records grouping an entity's type and id with the devices editing it, each carrying a
 * device id, name and last-seen time.
 */
namespace TalriVel.Core;

public sealed record EntityCollaborationEditor(
    string DeviceId,
    string DeviceName,
    DateTimeOffset LastSeenAt);

public sealed record EntityCollaborationPresence(
    string EntityType,
    Guid EntityId,
    IReadOnlyCollection<EntityCollaborationEditor> Editors);

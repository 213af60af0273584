/*
 * Immutable records describing who is editing an entity, keyed by type name and Guid, and which
 * version it has reached; presence updates group editor entries, and version updates also flag
 * deletion.
 */
namespace TalriVel.Module.MenuAssistant.Services;

public sealed record EntityEditor(
    string DeviceId,
    string DisplayName,
    DateTimeOffset StartedAt,
    DateTimeOffset LastSeenAt,
    // 可选：目标端可一并填上设备名与本地版本（方便 UI 显示）
    string? DeviceName = null,
    long BaseVersion = 0);

public sealed record EntityEditRequest(
    string EntityType,
    Guid EntityId,
    string DeviceId,
    string? DisplayName = null,
    string? DeviceName = null,
    long BaseVersion = 0);

public sealed record EntityPresenceUpdate(
    string EntityType,
    Guid EntityId,
    IReadOnlyCollection<EntityEditor> Editors);

/// <summary>
/// A deletion still carries a version number, the updating device and a timestamp.
/// </summary>
public sealed record EntityVersionUpdate(string EntityType, Guid EntityId, long Version, string UpdatedDevice, DateTimeOffset UpdatedAt, bool IsDeleted);

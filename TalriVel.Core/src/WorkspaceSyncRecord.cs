/*
 * Immutable sync entry carrying a client id, a category and a string payload, with IsDeleted
 * defaulting to false when omitted.
 */
namespace TalriVel.Core;

public sealed record WorkspaceSyncRecord(
    Guid ClientId,
    string Category,
    string Payload,
    bool IsDeleted = false);

/*
 * Flat record of a recycle-bin entry's fields plus a Payload string, the deleting device, the
 * reason and an optional restore time.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record RecycleBinSyncItem(
    Guid Id,
    RecycleBinItemKind Kind,
    Guid OriginalId,
    string Name,
    string MenuText,
    string Payload,
    DateTime DeletedAt,
    string DeletedDevice,
    string DeleteReason,
    DateTime? RestoredAt);

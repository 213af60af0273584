/*
 * Immutable record of one menu export: exported time, file type, and originating device.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Models;

public sealed record ExportHistorySyncItem(
    Guid Id,
    Guid MenuId,
    DateTime ExportedAt,
    string FileType,
    string DeviceId);

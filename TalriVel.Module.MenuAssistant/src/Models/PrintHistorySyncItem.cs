/*
 * Immutable record of one print event: menu, print type, count, time and device.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Models;
public sealed record PrintHistorySyncItem(
    Guid Id,
    Guid MenuId,
    DateTime PrintedAt,
    string PrintType,
    int PrintCount,
    string DeviceId);

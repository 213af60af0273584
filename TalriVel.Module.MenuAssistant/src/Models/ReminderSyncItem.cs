/*
 * Reminder state with a completion flag, a nullable completion time, the creating device, and
 * creation and update times.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Models;
public sealed record ReminderSyncItem(
    Guid Id,
    string Title,
    DateTime ReminderDate,
    bool IsCompleted,
    DateTime? CompletedAt,
    DateTime CreatedAt,
    string CreatedDevice,
    DateTime UpdatedAt);

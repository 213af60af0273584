/*
 * One key-value preference entry with its own identifier and last-update timestamp.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Models;
public sealed record WorkspacePreferenceSyncItem(
    Guid Id,
    string Key,
    string Value,
    DateTime UpdatedAt);

/*
 * Immutable record holding a menu identifier with its save time and saving device.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed record MenuSaveMetadata(Guid MenuId, DateTime SavedAt, string SavedDevice);

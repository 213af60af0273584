/*
 * Immutable data record carrying a read-only list of menu records alongside descriptive key
 * fields.
 */
using System;
using System.Collections.Generic;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>
/// Value equality compares Menus by list reference, not by its contents.
/// </summary>
public sealed record MenuDuplicateGroup(
    string BusinessKey,
    string Signature,
    DateTime UseDate,
    string MealPeriod,
    string RoomNumber,
    IReadOnlyList<MenuRecord> Menus);

/*
 * Pairs a menu record with the time at which it was saved.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Models;
public sealed record MenuDraft(
    MenuRecord Menu,
    DateTime SavedAt);

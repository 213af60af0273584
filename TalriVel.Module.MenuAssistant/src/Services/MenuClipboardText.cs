/*
 * Produces clipboard text from a menu's display text or a recycle-bin item's stored menu text,
 * with trailing whitespace removed.
 */
using System;
using Microsoft.Data.Sqlite;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuClipboardText
{
    public static string Build(MenuRecord menu) => menu.MenuDisplayText.TrimEnd();
    public static string Build(RecycleBinItem item) => item.MenuText.TrimEnd();
}

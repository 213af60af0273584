/*
 * Carries the menu, export scope and format for one export.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record MenuLibraryExportRequest(
    MenuRecord Menu,
    MenuLibraryExportScope Scope,
    MenuLibraryExportFormat Format);

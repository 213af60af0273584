/*
 * Two positional records each pair an import mode or a library view mode with a display name.
 */
namespace TalriVel.Module.BudgetMenu.Models;

public sealed record BudgetTemplateImportModeOption(
    BudgetTemplateImportMode Value,
    string Name);

public sealed record BudgetLibraryViewModeOption(
    BudgetLibraryViewMode Value,
    string Name);

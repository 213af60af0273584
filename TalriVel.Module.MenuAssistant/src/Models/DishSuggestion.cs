/*
 * Immutable record holding a dish's name, category, unit, notes and usage count.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record DishSuggestion(
    string Name,
    string Category,
    string Unit,
    string Notes,
    int UsageCount);

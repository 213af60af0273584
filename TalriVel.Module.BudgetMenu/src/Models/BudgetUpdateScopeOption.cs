/*
 * Pairs a BudgetUpdateScope value with a name; records compare equal when both match.
 */
namespace TalriVel.Module.BudgetMenu.Models;

public sealed record BudgetUpdateScopeOption(BudgetUpdateScope Value, string Name);

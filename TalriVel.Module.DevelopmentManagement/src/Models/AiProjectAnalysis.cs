/*
 * Bundles one analysis's results into a single immutable value.
 */
using System.Collections.Generic;

namespace TalriVel.Module.DevelopmentManagement.Models;

/// <summary>
/// Record equality compares the Conflicts list by reference, not by its items.
/// </summary>
public sealed record AiProjectAnalysis(
    ProjectKnowledge Knowledge,
    RequirementImpactAnalysis RequirementAnalysis,
    IReadOnlyList<RuleConflict> Conflicts,
    string GeneratedTask,
    string ReportMarkdown);

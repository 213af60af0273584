/*
 * Carries a requirement's impacted areas, suggested documents, risks and Markdown text.
 */
namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed record RequirementImpactAnalysis(
    string Requirement,
    IReadOnlyList<string> ImpactedAreas,
    IReadOnlyList<string> SuggestedDocuments,
    IReadOnlyList<string> Risks,
    string Markdown);

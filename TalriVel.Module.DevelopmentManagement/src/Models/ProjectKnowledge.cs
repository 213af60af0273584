/*
 * Bundles a project's name, path, summary, core rules, version highlights and pending items.
 */
namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed record ProjectKnowledge(
    string ProjectName,
    string ProjectPath,
    string Summary,
    IReadOnlyList<string> CoreRules,
    IReadOnlyList<string> VersionHighlights,
    IReadOnlyList<string> PendingItems);

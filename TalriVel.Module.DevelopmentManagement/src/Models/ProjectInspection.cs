/*
 * Holds one project's inspection result: present and missing documents, last update time, pending
 * rule count.
 */
namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed record ProjectInspection(
    DevelopmentProject Project,
    IReadOnlyList<string> ExistingDocuments,
    IReadOnlyList<string> MissingDocuments,
    DateTimeOffset? LastUpdatedAt,
    int PendingRuleCount)
{
    public bool IsComplete => MissingDocuments.Count == 0;
}

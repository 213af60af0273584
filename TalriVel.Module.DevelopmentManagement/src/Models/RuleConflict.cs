/*
 * Pairs an old rule with a new rule and the conflict's reason.
 */
namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed record RuleConflict(
    string OldRule,
    string NewRule,
    string Reason);

/*
 * Immutable result pairing a module id with a validity flag and a list of missing paths.
 */
namespace TalriVel.Core;

public sealed record ModuleIntegrityResult(
    string ModuleId,
    bool IsValid,
    IReadOnlyList<string> MissingPaths);

/*
 * Immutable record bundling a model definition with its directory, load state, missing file names
 * and optional error text.
 */
using System.Collections.Generic;
using TalriVel.Core.Models;

namespace TalriVel.Core.Models;

public sealed record AiModelStatus(
    AiModelDefinition Model,
    string Directory,
    AiModelLoadState State,
    IReadOnlyList<string> MissingFiles,
    string? Error = null)
{
    /// <summary>
    /// True whenever MissingFiles is empty, independent of State or Error.
    /// </summary>
    public bool IsInstalled => MissingFiles.Count == 0;
}

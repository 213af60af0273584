using System.Collections.Generic;

namespace TalriVel.Module.DevelopmentManagement.Models;

/// <summary>
/// Preview result for explicit project import.
/// </summary>
public sealed record ImportPreview(
    string SourceDirectory,
    string SuggestedProjectName,
    IReadOnlyList<ImportCandidate> Files,
    int MarkdownCount,
    int DocumentCount,
    int VersionReportCount,
    int ImageCount)
{
}

/*
 * Declares immutable data records for projects, document definitions, Markdown section spans,
 * search hits and import candidates, with no logic beyond record value equality.
 */
using System.IO;

namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed record DevelopmentProject(
    string Id,
    string Name,
    string DirectoryPath,
    DateTimeOffset CreatedAt);

public sealed record DocumentDefinition(
    string FileName,
    string DisplayName,
    IReadOnlyList<string> DefaultSections);

/// <summary>
/// A section is kept as a Start and Length span plus a heading Level, not as copied body text.
/// </summary>
public sealed record MarkdownSection(
    string Title,
    int Start,
    int Length,
    int Level);

public sealed record DocumentSearchResult(
    string ProjectId,
    string ProjectName,
    string FileName,
    string DocumentName,
    string Section,
    string Preview,
    int LineNumber);

public sealed record ImportCandidate(
    string Path,
    string Kind,
    long Size);

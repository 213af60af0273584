using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriVel.Module.DevelopmentManagement.Models;

/// <summary>
/// Project-level mapping from a legacy directory to a managed source directory.
/// </summary>
public sealed record MigrationMapping(
    string ProjectName,
    string SourceDirectory,
    string TargetDirectory)
{
}

/// <summary>
/// Copy candidate and conflict state for one source file.
/// </summary>
public sealed record MigrationFile(
    string ProjectName,
    string SourcePath,
    string TargetPath,
    long Size,
    bool HasConflict)
{
}

/// <summary>
/// Complete migration preview calculated before any write operation.
/// </summary>
public sealed record MigrationPreview(
    string LegacyRoot,
    string TargetRoot,
    IReadOnlyList<MigrationMapping> Mappings,
    IReadOnlyList<MigrationFile> Files,
    int ConflictCount)
{
    /// <summary>
    /// Gets files that can be copied without conflict.
    /// </summary>
    public int CopyCount => Files.Count - ConflictCount;
}

/// <summary>
/// Result of a completed migration operation.
/// </summary>
public sealed record MigrationResult(
    int CopiedFiles,
    int Conflicts,
    IReadOnlyList<MigrationSourceRecord> Records)
{
}

/// <summary>
/// Per-project audit record from one migration operation.
/// </summary>
public sealed record MigrationSourceRecord(
    string ProjectName,
    string SourceDirectory,
    string TargetDirectory,
    DateTimeOffset MigratedAt,
    int CopiedFiles,
    int Conflicts)
{
}

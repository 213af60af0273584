/*
 * Declares file-based management of development projects: loading, scanning, creating and deleting
 * them, reading, saving and backing up document tabs, exporting, searching, importing and legacy
 * migration. Import and migration each take two steps: a scan returns a preview, then a second
 * call acts on that preview.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalriVel.Module.DevelopmentManagement.Models;

namespace TalriVel.Module.DevelopmentManagement.Services;

public interface IDevelopmentDocumentService
{
    string DevelopmentRoot { get; }

    string LegacyRoot { get; }

    IReadOnlyList<DocumentDefinition> Definitions { get; }

    Task<IReadOnlyList<DevelopmentProject>> LoadProjectsAsync();

    Task<IReadOnlyList<ProjectInspection>> ScanProjectsAsync();

    Task<DevelopmentProject> CreateProjectAsync(string name);

    Task DeleteProjectAsync(DevelopmentProject project);

    Task<string> ReadAsync(DevelopmentProject project, DocumentDefinition definition);

    Task SaveAsync(DocumentTab tab);

    Task<string> BackupAsync(DocumentTab tab);

    Task<string> ExportProjectAsync(DevelopmentProject project, string targetDirectory);

    Task<IReadOnlyList<DocumentSearchResult>> SearchAsync(string query);

    Task<ImportPreview> ScanImportAsync(string sourceDirectory);

    Task<DevelopmentProject> ImportAsync(ImportPreview preview);

    /// <summary>
    /// The nullable result lets a scan return null instead of a preview.
    /// </summary>
    Task<MigrationPreview?> ScanLegacyMigrationAsync();

    Task<MigrationResult> ExecuteMigrationAsync(MigrationPreview preview);

    string ArchiveLatestChanges(string markdown);

    string GenerateTask(DocumentTab requirements, DocumentTab standards, string version);
}

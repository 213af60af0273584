/*
 * Declares assistant operations on a project's knowledge: reading it from document definitions,
 * analysing a requirement, finding rule conflicts in requirements markdown, and generating tasks,
 * summaries and reports. Knowledge from ReadKnowledgeAsync feeds the analysis, task and report
 * methods. Conflicts from DetectConflicts are passed into task generation and the report.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TalriVel.Module.DevelopmentManagement.Models;

namespace TalriVel.Module.DevelopmentManagement.Services;

public interface IDevelopmentAiAssistantService
{
    string ModelRoot { get; }

    Task<ProjectKnowledge> ReadKnowledgeAsync(DevelopmentProject project, IReadOnlyList<DocumentDefinition> definitions);

    RequirementImpactAnalysis AnalyzeRequirement(string requirement, ProjectKnowledge knowledge);

    IReadOnlyList<RuleConflict> DetectConflicts(string requirementsMarkdown);

    string OrganizeRequirement(string conversation);

    string GenerateEnhancedTask(ProjectKnowledge knowledge, string version, string requirement, IReadOnlyList<RuleConflict> conflicts);

    string GenerateVersionSummary(string versionsMarkdown);

    string GenerateReport(ProjectKnowledge knowledge, RequirementImpactAnalysis analysis, IReadOnlyList<RuleConflict> conflicts);

    Task<string> ExportReportAsync(DevelopmentProject project, string reportMarkdown, string targetDirectory);
}

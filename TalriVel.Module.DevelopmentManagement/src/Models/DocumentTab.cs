/*
 * Holds one project document open for editing. The project and document definition are fixed at
 * construction. The loaded text, editor text, selected section and dirty flag are observable, so
 * bindings see changes to them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;

namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed partial class DocumentTab : ObservableObject
{
    public DocumentTab(DevelopmentProject project, DocumentDefinition definition, string fullContent)
    {
        Project = project;
        Definition = definition;
        FullContent = fullContent;
    }

    public DevelopmentProject Project { get; }
    public DocumentDefinition Definition { get; }
    /// <summary>
    /// Joins the project id and file name with a bar, so each project-and-file pair gets its own
    /// key.
    /// </summary>
    public string Key => Project.Id + "|" + Definition.FileName;
    public string Header => Project.Name + " · " + Definition.DisplayName;
    public string FilePath => Path.Combine(Project.DirectoryPath, Definition.FileName);
    [ObservableProperty] private string fullContent;
    /// <summary>
    /// Starts empty; the constructor sets only the full content, not the editor text.
    /// </summary>
    [ObservableProperty] private string editorContent = string.Empty;
    [ObservableProperty] private MarkdownSection? selectedSection;
    [ObservableProperty] private bool isDirty;
}

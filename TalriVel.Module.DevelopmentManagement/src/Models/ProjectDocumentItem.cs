/*
 * Pairs a document definition with whether the document exists, for display.
 */
namespace TalriVel.Module.DevelopmentManagement.Models;

public sealed record ProjectDocumentItem(DocumentDefinition Definition, bool Exists)
{
    public string DisplayText => $"{(Exists ? "✓" : "⚠")} {Definition.FileName}";
}

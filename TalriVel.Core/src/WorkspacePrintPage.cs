/*
 * Immutable printable page holding a title and content, with an optional source id that defaults
 * to null.
 */
namespace TalriVel.Core;

public sealed record WorkspacePrintPage(string Title, string Content, string? SourceId = null);

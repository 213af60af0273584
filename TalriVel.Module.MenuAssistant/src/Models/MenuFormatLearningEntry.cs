/*
 * Immutable record holding raw menu text with its corrected header, kinds, creation time and usage
 * count.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Models
{
    public sealed record MenuFormatLearningEntry(
        string RawText,
        string CorrectedHeader,
        string FileKind,
        string MenuType,
        DateTime CreatedAt,
        int UsageCount);
}

namespace TalriVel.Module.RenameCleaner.Models;

/// <summary>文件名中的连续片段，IsDifferent 用于 UI 颜色高亮。</summary>
public sealed record RenameNamePart(string Text, bool IsDifferent);

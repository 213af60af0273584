namespace TalriVel.Module.MenuAssistant.Models;

/// <summary>
/// Word 页面中识别出的候选菜单。
/// </summary>
public sealed record WordMenuCandidate(
    int PageNumber,
    string RawText,
    BanquetMenuCandidate Menu);

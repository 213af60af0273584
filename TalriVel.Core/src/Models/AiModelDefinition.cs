namespace TalriVel.Core.Models;

/// <summary>
/// 注册的 AI 模型：相对模型中心根目录的位置与必需文件。
/// </summary>
public sealed record AiModelDefinition(
    string Id,
    string Name,
    string RelativeDirectory,
    IReadOnlyList<string> RequiredFiles,
    string Version);

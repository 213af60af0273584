/*
 * Contract for resolving directories and file paths under the application's internal data area.
 */
namespace TalriVel.Core;

/// <summary>
/// 解析应用内部数据路径。
/// </summary>
public interface IAppPathService
{
    string DataDirectory { get; }

    string LogsDirectory { get; }

    string GetDataPath(params string[] parts);

    string GetLogDirectory(string category, string? module = null);
}

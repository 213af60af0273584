namespace TalriVel.Module.UpdateCenter.Models;

/// <summary>
/// 更新器 JSON 结果记录。
/// </summary>
/// <param name="HistoryId">更新历史记录标识。</param>
/// <param name="UpdatedAt">更新时间。</param>
/// <param name="OldVersion">原版本。</param>
/// <param name="NewVersion">新版本。</param>
/// <param name="UpdatedFileCount">更新文件数量。</param>
/// <param name="BackupPath">备份目录。</param>
/// <param name="Success">是否成功。</param>
/// <param name="Result">执行结果。</param>
/// <param name="ErrorMessage">错误信息。</param>
/// <param name="DurationMilliseconds">耗时毫秒数。</param>
/// <param name="Sha256">文件 SHA256。</param>
/// <param name="UpdaterLog">日志路径。</param>
public sealed record UpdaterResultRecord(
    string HistoryId,
    DateTimeOffset UpdatedAt,
    string OldVersion,
    string NewVersion,
    int UpdatedFileCount,
    string BackupPath,
    bool Success,
    string Result,
    string ErrorMessage,
    long DurationMilliseconds = 0,
    string Sha256 = "",
    string UpdaterLog = "");

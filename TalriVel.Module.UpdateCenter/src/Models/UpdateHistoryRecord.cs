/*
 * Holds one update-history entry and derives display values from its stored fields. Size shows in
 * KB below 1 MiB and in MB otherwise, so 2097152 bytes gives "2.00 MB". Duration shows as
 * hh:mm:ss, and size, duration and file count show "--" when zero or negative. EffectiveNewVersion
 * falls back to Version when NewVersion is blank. Status is recomputed on every access by
 * keyword-matching the result texts, and StatusText maps it to a label, showing "处理中" for Pending.
 */
namespace TalriVel.Module.UpdateCenter.Models;

/// <summary>
/// 更新历史记录。
/// </summary>
/// <param name="Id">记录标识。</param>
/// <param name="UpdatedAt">更新时间。</param>
/// <param name="Version">记录主版本号。</param>
/// <param name="Result">执行结果。</param>
/// <param name="DownloadSize">下载包大小，单位字节。</param>
/// <param name="VerificationResult">校验结果。</param>
/// <param name="InstallationResult">安装结果。</param>
/// <param name="ErrorMessage">错误信息。</param>
/// <param name="SoftwareName">软件名称。</param>
/// <param name="OldVersion">原版本。</param>
/// <param name="NewVersion">新版本。</param>
/// <param name="DurationMilliseconds">耗时毫秒数。</param>
/// <param name="Sha256">文件 SHA256。</param>
/// <param name="BackupPath">备份目录。</param>
/// <param name="UpdatedFileCount">更新文件数量。</param>
/// <param name="UpdaterLog">更新器日志路径。</param>
public sealed record UpdateHistoryRecord(
    string Id,
    DateTimeOffset UpdatedAt,
    string Version,
    string Result,
    long DownloadSize,
    string VerificationResult,
    string InstallationResult,
    string ErrorMessage,
    string SoftwareName = "TalriVel",
    string OldVersion = "",
    string NewVersion = "",
    long DurationMilliseconds = 0,
    string Sha256 = "",
    string BackupPath = "",
    int UpdatedFileCount = 0,
    string UpdaterLog = "")
{
    /// <summary>获取下载大小显示文本。</summary>
    public string DownloadSizeText => DownloadSize > 0
        ? DownloadSize < 1024 * 1024 ? $"{DownloadSize / 1024d:F1} KB" : $"{DownloadSize / 1024d / 1024d:F2} MB"
        : "--";

    /// <summary>获取实际新版本。</summary>
    public string EffectiveNewVersion => string.IsNullOrWhiteSpace(NewVersion) ? Version : NewVersion;

    /// <summary>获取耗时显示文本。</summary>
    public string DurationText => DurationMilliseconds > 0
        ? TimeSpan.FromMilliseconds(DurationMilliseconds).ToString("hh\\:mm\\:ss")
        : "--";

    /// <summary>获取更新文件数量显示文本。</summary>
    public string UpdatedFileCountText => UpdatedFileCount > 0 ? UpdatedFileCount.ToString() : "--";

    /// <summary>获取历史状态。</summary>
    public UpdateHistoryStatus Status => DetectStatus(Result, InstallationResult);

    /// <summary>获取状态显示文本。</summary>
    public string StatusText => Status switch
    {
        UpdateHistoryStatus.Success => "成功",
        UpdateHistoryStatus.Failed => "失败",
        UpdateHistoryStatus.RolledBack => "回滚",
        UpdateHistoryStatus.UserCancelled => "用户取消",
        _ => "处理中"
    };

    /// <summary>根据结果文本识别历史状态。</summary>
    /// <param name="result">执行结果。</param>
    /// <param name="installationResult">安装结果。</param>
    /// <returns>历史状态。</returns>
    private static UpdateHistoryStatus DetectStatus(string result, string installationResult)
    {
        // Joins both fields with a space so a keyword in either one is found; the order of the
        // checks below sets priority as cancel, rollback, failure, then success.
        var text = $"{result} {installationResult}";
        // Tested first, so a cancelled run whose text also contains 失败 still counts as cancelled.
        if (text.Contains("用户取消", StringComparison.Ordinal))
        {
            return UpdateHistoryStatus.UserCancelled;
        }

        // Rollback outranks failure, so "安装失败，已回滚" yields RolledBack.
        if (text.Contains("回滚", StringComparison.Ordinal))
        {
            return UpdateHistoryStatus.RolledBack;
        }

        // Tested before success, so text holding both 失败 and 成功 counts as failed.
        if (text.Contains("失败", StringComparison.Ordinal) || text.Contains("校验失败", StringComparison.Ordinal))
        {
            return UpdateHistoryStatus.Failed;
        }

        if (text.Contains("安装完成", StringComparison.Ordinal) || text.Contains("成功", StringComparison.Ordinal))
        {
            return UpdateHistoryStatus.Success;
        }

        // Reached when no keyword matches, including when both fields are empty.
        return UpdateHistoryStatus.Pending;
    }
}

/*
 * Display records for the update staging area: download progress, each staged package, a storage
 * summary and a cleanup result. Each one turns its byte counts into text through the shared
 * UpdateSizeText formatter.
 */
namespace TalriVel.Module.UpdateCenter.Models;

/// <summary>下载与校验进度；TotalBytes 未知时为 null。</summary>
public sealed record UpdateDownloadProgress(UpdatePackageState State, long BytesReceived, long? TotalBytes)
{
    /// <summary>百分比（0-100），总大小未知时为 0。</summary>
    public double Percentage => TotalBytes is > 0 ? Math.Min(100d, BytesReceived * 100d / TotalBytes.Value) : 0d;
}

/// <summary>暂存目录中的一个更新包。</summary>
public sealed record StagedUpdatePackage(
    string FilePath,
    string FileName,
    string Version,
    long FileSize,
    DateTimeOffset DownloadedAt,
    UpdatePackageAvailability Availability)
{
    public string FileSizeText => UpdateSizeText.Format(FileSize);

    /// <summary>
    /// Any availability not listed here, Available included, shows as waiting to be installed.
    /// </summary>
    public string AvailabilityText => Availability switch
    {
        UpdatePackageAvailability.Installed => "已安装",
        UpdatePackageAvailability.Deprecated => "已过期",
        UpdatePackageAvailability.VerificationFailed => "校验失败",
        _ => "待安装"
    };
}

/// <summary>暂存空间统计；可清理部分为已安装、已过期和未完成的下载。</summary>
public sealed record UpdateStorageSummary(int PackageCount, long TotalBytes, int CleanableCount, long CleanableBytes)
{
    public string TotalSizeText => UpdateSizeText.Format(TotalBytes);
    public string CleanableSizeText => UpdateSizeText.Format(CleanableBytes);
}

/// <summary>清理结果。</summary>
public sealed record UpdateCleanupResult(int DeletedCount, long FreedBytes)
{
    public string FreedSizeText => UpdateSizeText.Format(FreedBytes);
}

/// <summary>
/// Sizes below 1 MiB show as KB with one decimal, larger ones as MB with two. For example, 512
/// gives "0.5 KB" and 1572864 gives "1.50 MB", while zero or negative sizes give "0 KB".
/// </summary>
internal static class UpdateSizeText
{
    /// <summary>与 UpdateHistoryRecord.DownloadSizeText 相同的显示方式。</summary>
    public static string Format(long bytes) => bytes > 0
        ? bytes < 1024 * 1024 ? $"{bytes / 1024d:F1} KB" : $"{bytes / 1024d / 1024d:F2} MB"
        : "0 KB";
}

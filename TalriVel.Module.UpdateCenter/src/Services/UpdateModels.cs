/*
 * Declares the service contracts of the update center. An UpdateCheckResult returned by the API
 * client is the input type for package staging, and the PreparedUpdate that staging yields is what
 * the installer launcher takes, together with a history id. Settings and history records are
 * loaded and saved through their own services, and the package service also reports on, cleans and
 * deletes what sits in its staging directory.
 */
namespace TalriVel.Module.UpdateCenter.Services;

public interface IApplicationVersionProvider
{
    string CurrentVersion { get; }
}

public interface IUpdateApiClient
{
    Task<global::TalriVel.Module.UpdateCenter.Models.UpdateCheckResult> CheckAsync(string apiAddress, string softwareName, string currentVersion, CancellationToken cancellationToken = default);
    Task<global::TalriVel.Module.UpdateCenter.Models.SoftwareVersionInfo> GetVersionAsync(string apiAddress, string softwareName, string version, CancellationToken cancellationToken = default);
}

public interface IUpdateCenterSettingsService
{
    Task<global::TalriVel.Module.UpdateCenter.Models.UpdateCenterSettings> LoadAsync();
    Task SaveAsync(global::TalriVel.Module.UpdateCenter.Models.UpdateCenterSettings settings);
}

public interface IUpdatePackageService
{
    string StagingDirectory { get; }
    /// <summary>
    /// Progress reporting and cancellation are optional, and progress defaults to null.
    /// </summary>
    Task<global::TalriVel.Module.UpdateCenter.Models.PreparedUpdate> PrepareAsync(global::TalriVel.Module.UpdateCenter.Models.UpdateCheckResult release, string currentVersion, IProgress<global::TalriVel.Module.UpdateCenter.Models.UpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The package listing, storage summary and cleanup calls all take the same optional pair of
    /// current and latest successful versions.
    /// </summary>
    Task<IReadOnlyList<global::TalriVel.Module.UpdateCenter.Models.StagedUpdatePackage>> GetStagedPackagesAsync(string? currentVersion = null, string? latestSuccessfulVersion = null);
    Task<global::TalriVel.Module.UpdateCenter.Models.UpdateStorageSummary> GetStorageSummaryAsync(string? currentVersion = null, string? latestSuccessfulVersion = null);
    Task<global::TalriVel.Module.UpdateCenter.Models.UpdateCleanupResult> CleanupAsync(string? currentVersion = null, string? latestSuccessfulVersion = null);
    Task DeleteStagedPackageAsync(string filePath);
}

public interface IUpdateInstallerLauncher
{
    Task LaunchAsync(global::TalriVel.Module.UpdateCenter.Models.PreparedUpdate update, string currentVersion, string historyId);
}

public interface IUpdateHistoryService
{
    Task<IReadOnlyList<global::TalriVel.Module.UpdateCenter.Models.UpdateHistoryRecord>> LoadAsync();
    Task SaveAsync(global::TalriVel.Module.UpdateCenter.Models.UpdateHistoryRecord record);
    Task ConsumeUpdaterResultsAsync();
    string ResultsDirectory { get; }
}

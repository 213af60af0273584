/*
 * Drives the update page: checking the server, downloading and verifying a package, handing it to
 * the separate updater, and showing history and staged packages. A check clears any prepared
 * package, a download fills PreparedUpdate, and install needs PreparedUpdate, so the steps must
 * run in that order. The full history is cached in _allHistory and filtered into History whenever
 * a filter changes. The latest successful version in that history decides which staged packages
 * count as installed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.UpdateCenter.Models;
using TalriVel.Module.UpdateCenter.Services;

namespace TalriVel.Module.UpdateCenter.ViewModels;

public sealed partial class UpdateCenterViewModel(
    IUpdateApiClient api,
    IUpdatePackageService packages,
    IUpdateCenterSettingsService settings,
    IUpdateHistoryService history,
    IUpdateInstallerLauncher launcher,
    IApplicationVersionProvider versionProvider,
    INotificationService notifications) : ObservableObject
{
    /// <summary>
    /// The name sent to the update server and written into the history.
    /// </summary>
    public const string SoftwareName = "TalriVel";

    /// <summary>
    /// Unfiltered history. LatestSuccessfulVersion takes the first success found here, so the order
    /// returned by history.LoadAsync decides which success counts.
    /// </summary>
    private readonly List<UpdateHistoryRecord> _allHistory = [];

    [ObservableProperty] private string apiAddress = string.Empty;
    [ObservableProperty] private UpdateCheckResult? latestRelease;
    [ObservableProperty] private ReleaseNoteSections? releaseNoteSections;
    [ObservableProperty] private SoftwareVersionInfo? versionDetails;
    /// <summary>
    /// Progress reports move this through Downloading, Verifying and VerificationSucceeded.
    /// DownloadAsync then sets WaitingForInstall or a failure state.
    /// </summary>
    [ObservableProperty] private UpdatePackageState packageState = UpdatePackageState.NotDownloaded;
    [ObservableProperty] private UpdateDownloadProgress? downloadProgress;
    [ObservableProperty] private PreparedUpdate? preparedUpdate;
    [ObservableProperty] private UpdateStorageSummary? storageSummary;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string historyStatusFilter = "全部";
    [ObservableProperty] private string historyVersionFilter = string.Empty;
    [ObservableProperty] private string historyTimeRange = "全部";

    /// <summary>
    /// Raised after DorriVia has been started: the view closes the main window so the updater can
    /// replace the files once this process has exited.
    /// </summary>
    public event EventHandler? ApplicationExitRequested;

    /// <summary>
    /// Read once at construction. The same value is sent to the server, names the backup, and
    /// classifies staged packages.
    /// </summary>
    public string CurrentVersion { get; } = versionProvider.CurrentVersion;
    public ObservableCollection<UpdateHistoryRecord> History { get; } = [];
    public ObservableCollection<StagedUpdatePackage> StagedPackages { get; } = [];
    public IReadOnlyList<string> HistoryStatusFilters { get; } = ["全部", "成功", "失败", "回滚", "用户取消", "处理中"];
    public IReadOnlyList<string> HistoryTimeRanges { get; } = ["全部", "今天", "最近7天", "最近30天"];

    /// <summary>
    /// Runs when the page opens: results DorriVia left behind are read into the history first.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        ApiAddress = (await settings.LoadAsync()).ApiAddress;
        await RefreshHistoryAsync();
        await RefreshStagedPackagesAsync();
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Only the saved value is trimmed; ApiAddress keeps any surrounding spaces until the page
        // reloads.
        await settings.SaveAsync(new UpdateCenterSettings { ApiAddress = ApiAddress.Trim() });
        notifications.Show("更新服务器地址已保存", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task CheckAsync()
    {
        try
        {
            StatusMessage = "正在检查更新...";
            var release = await api.CheckAsync(ApiAddress, SoftwareName, CurrentVersion);
            LatestRelease = release;
            ReleaseNoteSections = ReleaseNoteSections.Parse(release.ReleaseNotes);
            // A new check drops any earlier prepared package, so InstallAsync has nothing to hand
            // over until the new release is downloaded.
            PreparedUpdate = null;
            PackageState = UpdatePackageState.NotDownloaded;
            DownloadProgress = null;
            StatusMessage = release.HasUpdate ? $"发现新版本 v{release.LatestVersion}" : "当前已是最新版本";
        }
        catch (Exception exception)
        {
            StatusMessage = $"检查更新失败：{exception.Message}";
            notifications.Show(StatusMessage, NotificationLevel.Error);
        }
    }

    /// <summary>
    /// Reads the server's record of the checked release, or of the running version before a check.
    /// </summary>
    [RelayCommand]
    private async Task ShowVersionDetailsAsync()
    {
        try
        {
            VersionDetails = await api.GetVersionAsync(ApiAddress, SoftwareName, LatestRelease?.LatestVersion ?? CurrentVersion);
        }
        catch (Exception exception)
        {
            notifications.Show($"读取版本信息失败：{exception.Message}", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task DownloadAsync()
    {
        // Does nothing when no check has run or the server reported no update.
        if (LatestRelease is not { HasUpdate: true } release) return;
        try
        {
            PackageState = UpdatePackageState.Downloading;
            StatusMessage = $"正在下载 v{release.LatestVersion}...";
            PreparedUpdate = await packages.PrepareAsync(release, CurrentVersion, new InlineProgress(progress =>
            {
                DownloadProgress = progress;
                PackageState = progress.State;
            }));
            PackageState = UpdatePackageState.WaitingForInstall;
            StatusMessage = $"更新包 v{PreparedUpdate.Version} 已下载并通过校验，可以安装";
        }
        catch (Exception exception)
        {
            // InvalidDataException comes from a missing hash, a size mismatch or a hash mismatch,
            // and shows as a verification failure. Any other error, such as an HTTP failure, shows
            // as Failed.
            PackageState = exception is InvalidDataException ? UpdatePackageState.VerificationFailed : UpdatePackageState.Failed;
            StatusMessage = $"下载更新失败：{exception.Message}";
            notifications.Show(StatusMessage, NotificationLevel.Error);
        }
        // Runs after success and after failure, so a new package or a removed .part file appears
        // in the list at once.
        await RefreshStagedPackagesAsync();
    }

    /// <summary>
    /// Records a pending history entry, hands the prepared package to DorriVia and asks the shell
    /// to close, because DorriVia waits for this process to exit before replacing files.
    /// </summary>
    [RelayCommand]
    private async Task InstallAsync()
    {
        if (PreparedUpdate is not { } update) return;
        // The pending entry is saved before the launch, and its Id is passed to the launcher,
        // linking the entry to this launch.
        var record = new UpdateHistoryRecord(Guid.NewGuid().ToString("N"), DateTimeOffset.Now, update.Version, "等待安装",
            update.FileSize, "校验成功", "已交给独立更新器", string.Empty, SoftwareName, CurrentVersion, update.Version,
            Sha256: update.Sha256, BackupPath: update.BackupPath);
        await history.SaveAsync(record);
        try
        {
            await launcher.LaunchAsync(update, CurrentVersion, record.Id);
        }
        catch (Exception exception)
        {
            // The failure is saved under the same Id as the pending entry, with failure texts and
            // the exception message.
            await history.SaveAsync(record with { Result = "安装失败", InstallationResult = "独立更新器启动失败", ErrorMessage = exception.Message });
            await RefreshHistoryAsync();
            StatusMessage = $"无法启动更新器：{exception.Message}";
            notifications.Show(StatusMessage, NotificationLevel.Error);
            return;
        }
        StatusMessage = "更新器已启动，软件即将退出并完成更新";
        // Raised only after a successful launch; a failed launch returns above and keeps the
        // program open.
        ApplicationExitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// DorriVia writes its result after the restarted program has opened this page, so each refresh reads it first.
    /// </summary>
    [RelayCommand]
    private async Task RefreshHistoryAsync()
    {
        await history.ConsumeUpdaterResultsAsync();
        _allHistory.Clear();
        _allHistory.AddRange(await history.LoadAsync());
        ApplyHistoryFilter();
    }

    [RelayCommand]
    private async Task RefreshStagedPackagesAsync()
    {
        // Taken once, so the listing and the storage summary classify packages against the same
        // version.
        var latestSuccessful = LatestSuccessfulVersion();
        StagedPackages.Clear();
        foreach (var package in await packages.GetStagedPackagesAsync(CurrentVersion, latestSuccessful))
            StagedPackages.Add(package);
        StorageSummary = await packages.GetStorageSummaryAsync(CurrentVersion, latestSuccessful);
    }

    [RelayCommand]
    private async Task CleanupAsync()
    {
        // Files the service could not delete are left out of the counts shown.
        var result = await packages.CleanupAsync(CurrentVersion, LatestSuccessfulVersion());
        notifications.Show($"已清理 {result.DeletedCount} 个更新包，释放 {result.FreedSizeText}", NotificationLevel.Success);
        await RefreshStagedPackagesAsync();
    }

    [RelayCommand]
    private async Task DeletePackageAsync(StagedUpdatePackage? package)
    {
        if (package is null) return;
        try
        {
            await packages.DeleteStagedPackageAsync(package.FilePath);
            // Deleting the package that install would use clears PreparedUpdate, so install cannot
            // hand over a missing file.
            if (PreparedUpdate?.PackagePath == package.FilePath)
            {
                PreparedUpdate = null;
                PackageState = UpdatePackageState.NotDownloaded;
            }
        }
        catch (Exception exception)
        {
            notifications.Show($"删除更新包失败：{exception.Message}", NotificationLevel.Error);
        }
        await RefreshStagedPackagesAsync();
    }

    /// <summary>
    /// Any filter change re-filters the cached history without reloading it.
    /// </summary>
    partial void OnHistoryStatusFilterChanged(string value) => ApplyHistoryFilter();
    partial void OnHistoryVersionFilterChanged(string value) => ApplyHistoryFilter();
    partial void OnHistoryTimeRangeChanged(string value) => ApplyHistoryFilter();

    private void ApplyHistoryFilter()
    {
        History.Clear();
        // The current time is taken on each filtering, so ranges such as today follow the clock.
        foreach (var record in UpdateHistoryFilter.Apply(_allHistory, HistoryStatusFilter, HistoryVersionFilter, HistoryTimeRange, DateTimeOffset.Now))
            History.Add(record);
    }

    /// <summary>
    /// Reports on the thread that reports: the service's awaits resume on the caller's context, so no
    /// report can arrive after the download has finished (as a posted Progress&lt;T&gt; report could).
    /// </summary>
    private sealed class InlineProgress(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => report(value);
    }

    /// <summary>
    /// Null when no update has succeeded; only the running version then marks packages as
    /// installed.
    /// </summary>
    private string? LatestSuccessfulVersion()
        => _allHistory.FirstOrDefault(x => x.Status == UpdateHistoryStatus.Success)?.EffectiveNewVersion;
}

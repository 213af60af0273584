/*
 * Runs the update center view model end to end against a real update server on loopback. For each
 * test, InitializeAsync writes a release zip and a releases.json manifest, starts the server on an
 * OS-chosen port, and wires the UpdateCenter module onto the test shell. It replaces the version
 * provider, package service, history service and installer launcher so that all state lands under
 * one temporary root. It then saves the server's actual address into the update center settings.
 * Tests open the view model through LoadCommand, then run Check, Download, Install or the history
 * and staging commands, and assert on its state and on the files left on disk.
 */
using System.IO.Compression;
using System.Text.Json;
using DorriVia;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.UpdateCenter.Models;
using TalriVel.Module.UpdateCenter.Module;
using TalriVel.Module.UpdateCenter.Services;
using TalriVel.Module.UpdateCenter.ViewModels;
using TalriVel.Stubs.UpdateServer;

namespace TalriVel.Tests.UpdateCenter;

/// <summary>
/// Runs the update center against the stand-in update server (stubs/UpdateServer) on a free loopback port.
/// </summary>
public sealed class UpdateCenterTests : IAsyncLifetime
{
    /// <summary>
    /// A summary line followed by headed sections of dash items. The check test expects each
    /// heading's items, in order, in NewFeatures, FixedIssues and Notices, with multiple items
    /// joined by Environment.NewLine.
    /// </summary>
    private const string Notes = "界面更清爽\n## 新增功能\n- 历史筛选\n## 修复问题\n- 解决启动慢\n- 修复打印问题\n## 注意事项\n- 请先关闭其他窗口";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "uc-" + Guid.NewGuid().ToString("N"));
    private WebApplication _server = null!;
    private ServiceProvider _provider = null!;
    private string PackagesFolder => Path.Combine(_root, "server");
    /// <summary>
    /// The manifest entry carries no version field; 1.5.0, which the check test expects as
    /// LatestVersion, appears only in this file name.
    /// </summary>
    private string ReleaseZip => Path.Combine(PackagesFolder, "TalriVel-1.5.0.zip");
    private string Target => Path.Combine(_root, "app");

    public async Task InitializeAsync()
    {
        var content = Directory.CreateDirectory(Path.Combine(_root, "release")).FullName;
        Directory.CreateDirectory(Path.Combine(content, "Data"));
        File.WriteAllText(Path.Combine(content, "a.txt"), "new");
        File.WriteAllText(Path.Combine(content, "b.txt"), "added");
        // The target later holds its own Data/db.txt, and the end-to-end test expects it
        // unchanged, so this packaged copy must not overwrite it.
        File.WriteAllText(Path.Combine(content, "Data", "db.txt"), "overwritten");
        Directory.CreateDirectory(PackagesFolder);
        // The zip's entries are relative to the release folder (a.txt, b.txt, Data/db.txt), with
        // no enclosing directory.
        ZipFile.CreateFromDirectory(content, ReleaseZip);
        File.WriteAllText(Path.Combine(PackagesFolder, "releases.json"), JsonSerializer.Serialize(new[]
        {
            new { file = "TalriVel-1.5.0.zip", releaseNotes = Notes, minimumVersion = "1.2.0", isMandatory = true }
        }));

        // Port 0 lets the OS choose a free port. The Warning log level keeps the server's request
        // logging out of test output.
        _server = UpdateServerApp.Build(["--urls", "http://127.0.0.1:0", "--packages", PackagesFolder, "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();

        var services = new ServiceCollection().AddTestShell(_root);
        new UpdateCenterModule().RegisterServices(services);
        // These registrations come after the module's own, so single-service resolution returns
        // them instead of the module's defaults. Staging, results and the install target all stay
        // under the test root.
        services.AddSingleton<IApplicationVersionProvider, FixedVersion>()
            .AddSingleton<IUpdatePackageService>(sp => new UpdatePackageService(sp.GetRequiredService<IAppLogger>(), new HttpClient(), Path.Combine(_root, "staging")))
            .AddSingleton<IUpdateHistoryService>(sp => new UpdateHistoryService(sp.GetRequiredService<IModulePathService>(), sp.GetRequiredService<IAppLogger>(), Path.Combine(_root, "results")))
            .AddSingleton<IUpdateInstallerLauncher>(sp => new EngineLauncher(sp.GetRequiredService<IUpdateHistoryService>(), Target));
        _provider = services.BuildServiceProvider();
        // Urls.Single() is read only after StartAsync, when it holds the port actually bound;
        // saving it lets LoadCommand show and use this server.
        await _provider.GetRequiredService<IUpdateCenterSettingsService>().SaveAsync(new UpdateCenterSettings { ApiAddress = _server.Urls.Single() });
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed before the server and the folder is deleted last, so nothing
        // still holds files open in the root.
        await _provider.DisposeAsync();
        await _server.DisposeAsync();
        TestShell.Delete(_root);
    }

    private async Task<UpdateCenterViewModel> OpenAsync()
    {
        var vm = _provider.GetRequiredService<UpdateCenterViewModel>();
        // Every open goes through LoadCommand, so later assertions read state loaded through the
        // settings and history services, not just fields a test assigned.
        await vm.LoadCommand.ExecuteAsync(null);
        return vm;
    }

    private async Task<UpdateCenterViewModel> DownloadAsync()
    {
        var vm = await OpenAsync();
        // The download needs the release found by the check, so Check must run first.
        await vm.CheckCommand.ExecuteAsync(null);
        await vm.DownloadCommand.ExecuteAsync(null);
        return vm;
    }

    [Fact]
    public async Task SavedServerAddressIsShownOnOpen()
    {
        var vm = await OpenAsync();
        // Leading and trailing spaces are added so the reopened value shows that saving trims
        // them. Port 1 is never contacted, since no check runs.
        vm.ApiAddress = " http://127.0.0.1:1/ ";
        await vm.SaveSettingsCommand.ExecuteAsync(null);

        Assert.Equal("http://127.0.0.1:1/", (await OpenAsync()).ApiAddress);
    }

    [Fact]
    public async Task CheckReportsNewerReleaseWithNoteSections()
    {
        var vm = await OpenAsync();
        await vm.CheckCommand.ExecuteAsync(null);

        var release = vm.LatestRelease!;
        Assert.Equal("1.4.0", vm.CurrentVersion);
        Assert.True(release.HasUpdate);
        Assert.True(release.IsMandatory);
        // FileSize must equal the zip's length on disk, which the download's size check later
        // relies on.
        Assert.Equal(("1.5.0", "1.2.0", new FileInfo(ReleaseZip).Length), (release.LatestVersion, release.MinimumVersion, release.FileSize));
        Assert.Equal(("界面更清爽", "历史筛选", "解决启动慢" + Environment.NewLine + "修复打印问题", "请先关闭其他窗口"),
            (vm.ReleaseNoteSections!.Summary, vm.ReleaseNoteSections.NewFeatures, vm.ReleaseNoteSections.FixedIssues, vm.ReleaseNoteSections.Notices));
    }

    [Fact]
    public async Task VersionDetailsReadTheCheckedRelease()
    {
        var vm = await OpenAsync();
        await vm.CheckCommand.ExecuteAsync(null);
        await vm.ShowVersionDetailsCommand.ExecuteAsync(null);

        Assert.Equal("1.5.0", vm.VersionDetails!.Version);
        Assert.Equal(vm.LatestRelease!.Sha256, vm.VersionDetails.Sha256);
    }

    [Fact]
    public async Task DownloadVerifiesAndStagesThePackage()
    {
        var vm = await DownloadAsync();

        var prepared = vm.PreparedUpdate!;
        Assert.Equal(UpdatePackageState.WaitingForInstall, vm.PackageState);
        Assert.Equal(vm.LatestRelease!.Sha256, prepared.Sha256);
        Assert.Equal(File.ReadAllBytes(ReleaseZip), File.ReadAllBytes(prepared.PackagePath));
        // The backup name is built from the current version, 1.4.0 here, giving before-v1.4.0.zip.
        Assert.Equal("before-v1.4.0.zip", Path.GetFileName(prepared.BackupPath));
        var staged = Assert.Single(vm.StagedPackages);
        Assert.Equal(("1.5.0", UpdatePackageAvailability.Available), (staged.Version, staged.Availability));
    }

    [Fact]
    public async Task TamperedOrResizedPackageIsRefused()
    {
        var vm = await OpenAsync();
        await vm.CheckCommand.ExecuteAsync(null);
        // Same length, other bytes: only the SHA-256 can catch it.
        var bytes = File.ReadAllBytes(ReleaseZip);
        // XOR with 0xFF inverts every bit of the last byte, so a byte 0x00 becomes 0xFF while the
        // file length stays the same.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(ReleaseZip, bytes);

        await vm.DownloadCommand.ExecuteAsync(null);

        Assert.Equal(UpdatePackageState.VerificationFailed, vm.PackageState);
        Assert.Null(vm.PreparedUpdate);
        Assert.Empty(vm.StagedPackages);
        var service = _provider.GetRequiredService<IUpdatePackageService>();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.PrepareAsync(vm.LatestRelease! with { FileSize = bytes.Length + 1 }, "1.4.0"));
        Assert.Contains("大小", error.Message);
        // Neither the hash failure nor the size failure may leave a file in the staging Packages
        // folder.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_root, "staging", "Packages")));
    }

    [Fact]
    public async Task CleanupKeepsOnlyPackagesWaitingForInstall()
    {
        var vm = await DownloadAsync();
        var packages = Path.Combine(_root, "staging", "Packages");
        File.WriteAllText(Path.Combine(packages, "TalriVel-v1.3.0.zip"), "old");
        // An older release and an unfinished .part download are planted beside the freshly staged
        // 1.5.0 package.
        File.WriteAllText(Path.Combine(packages, "TalriVel-v1.6.0.zip.part"), "cut");
        await vm.RefreshStagedPackagesCommand.ExecuteAsync(null);

        // Three files counted: the 1.5.0 package, the 1.3.0 package and the .part file. Only the
        // last two can be cleaned, because 1.5.0 is waiting for install.
        Assert.Equal((3, 2), (vm.StorageSummary!.PackageCount, vm.StorageSummary.CleanableCount));
        await vm.CleanupCommand.ExecuteAsync(null);
        Assert.Equal("1.5.0", Assert.Single(vm.StagedPackages).Version);

        // Deleting the prepared package also clears PreparedUpdate, so Install no longer has
        // anything to hand over.
        await vm.DeletePackageCommand.ExecuteAsync(vm.StagedPackages[0]);
        Assert.Empty(vm.StagedPackages);
        Assert.Null(vm.PreparedUpdate);
    }

    [Fact]
    public async Task HistoryReadsUpdaterResultsAndFilters()
    {
        var results = Directory.CreateDirectory(Path.Combine(_root, "results")).FullName;
        var now = DateTimeOffset.Now;
        // Dated 40 days back, so the 30-day time range later excludes it, and marked unsuccessful
        // so it maps to the failure status.
        WriteResult(results, new UpdateResult("b", now.AddDays(-40), "1.8.0", "1.9.0", 0, "b.zip", false, "安装失败", "更新包 SHA256 校验失败。"));
        var vm = await OpenAsync();
        Assert.Equal(["失败"], vm.History.Select(x => x.StatusText));

        // DorriVia writes its result only after the restarted program has opened the page.
        WriteResult(results, new UpdateResult("a", now, "1.9.0", "2.0.1", 12, "b.zip", true, "安装完成", null!));
        // Only a refresh picks up result files written after the page opened.
        await vm.RefreshHistoryCommand.ExecuteAsync(null);

        // Reading the results moves or removes each result file, leaving the folder empty.
        Assert.Empty(Directory.EnumerateFiles(results));
        // Newest first: record a is dated now, record b 40 days ago.
        Assert.Equal(["成功", "失败"], vm.History.Select(x => x.StatusText));
        Assert.Equal("安装完成（12 个文件）", vm.History[0].InstallationResult);
        vm.HistoryStatusFilter = "失败";
        Assert.Equal("b", Assert.Single(vm.History).Id);
        vm.HistoryStatusFilter = "全部";
        // Record a goes from 1.9.0 to 2.0.1 and b from 1.8.0 to 1.9.0, so only a has a 2.x
        // version.
        vm.HistoryVersionFilter = "2.x";
        Assert.Equal("a", Assert.Single(vm.History).Id);
        vm.HistoryVersionFilter = "";
        vm.HistoryTimeRange = "最近30天";
        Assert.Equal("a", Assert.Single(vm.History).Id);
    }

    private static void WriteResult(string folder, UpdateResult result)
        => File.WriteAllText(Path.Combine(folder, $"result-{result.HistoryId}.json"), JsonSerializer.Serialize(result));

    /// <summary>
    /// Download → install: the pending record and the arguments the launcher would pass go to DorriVia's
    /// engine, which installs into a temp target; reopening the page reads its result into the history.
    /// </summary>
    [Fact]
    public async Task InstallHandsPreparedPackageToDorriViaEndToEnd()
    {
        Directory.CreateDirectory(Path.Combine(Target, "Data"));
        File.WriteAllText(Path.Combine(Target, "a.txt"), "old");
        // The target starts with an old a.txt and a Data/db.txt whose content must survive the
        // install.
        File.WriteAllText(Path.Combine(Target, "Data", "db.txt"), "keep");
        // The launcher is cast back to its concrete type to read what it saw at launch and the
        // engine's exit code.
        var launcher = (EngineLauncher)_provider.GetRequiredService<IUpdateInstallerLauncher>();
        var vm = await DownloadAsync();
        var exitRequested = false;
        vm.ApplicationExitRequested += (_, _) => exitRequested = true;

        await vm.InstallCommand.ExecuteAsync(null);

        Assert.True(exitRequested);
        // A history record with the in-progress status must already exist when the launcher runs,
        // so the pending record is written before the hand-over.
        Assert.Equal("处理中", launcher.StatusAtLaunch);
        Assert.Equal(0, launcher.ExitCode);
        Assert.Equal(("new", "added", "keep"), (File.ReadAllText(Path.Combine(Target, "a.txt")),
            File.ReadAllText(Path.Combine(Target, "b.txt")), File.ReadAllText(Path.Combine(Target, "Data", "db.txt"))));
        Assert.True(File.Exists(vm.PreparedUpdate!.BackupPath));
        var record = Assert.Single((await OpenAsync()).History);
        // Two updated files, a.txt and b.txt; Data/db.txt kept its old content.
        Assert.Equal(("成功", "1.4.0", "1.5.0", 2), (record.StatusText, record.OldVersion, record.NewVersion, record.UpdatedFileCount));
        Assert.Equal(new FileInfo(ReleaseZip).Length, record.DownloadSize);
    }

    /// <summary>Starts DorriVia's engine in-process with the launcher's arguments (no restart: no --executable).</summary>
    private sealed class EngineLauncher(IUpdateHistoryService history, string target) : IUpdateInstallerLauncher
    {
        public string? StatusAtLaunch { get; private set; }
        /// <summary>
        /// Starts at -1, so a test can tell the engine never ran from a run that returned 0.
        /// </summary>
        public int ExitCode { get; private set; } = -1;

        public async Task LaunchAsync(PreparedUpdate update, string currentVersion, string historyId)
        {
            // Single throws if the view model did not write exactly one history record with this
            // id before launching.
            StatusAtLaunch = (await history.LoadAsync()).Single(x => x.Id == historyId).StatusText;
            ExitCode = await new UpdaterEngine().ExecuteAsync(UpdateRequest.Parse([
                "--package", update.PackagePath, "--target", target, "--backup", update.BackupPath,
                "--sha256", update.Sha256, "--old-version", currentVersion, "--new-version", update.Version,
                "--result", Path.Combine(history.ResultsDirectory, $"result-{historyId}.json"), "--history-id", historyId]));
        }
    }

    private sealed class FixedVersion : IApplicationVersionProvider
    {
        /// <summary>
        /// 1.4.0 is below the released 1.5.0 and above its minimum of 1.2.0, so the check reports
        /// an available update.
        /// </summary>
        public string CurrentVersion => "1.4.0";
    }
}

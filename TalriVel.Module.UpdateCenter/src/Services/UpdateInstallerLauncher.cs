/*
 * Starts the separate updater program to install a prepared update package. It copies the
 * updater's runtime files from the application folder into a fresh, uniquely named staging folder,
 * so the updater runs outside the folder it is given as the target. It then starts the updater
 * with named arguments for the package, backup, hash, versions, this process id and the path of
 * its result file. That result file name matches the pattern
 * UpdateHistoryService.ConsumeUpdaterResultsAsync reads.
 */
using TalriVel.Module.UpdateCenter.Models;

namespace TalriVel.Module.UpdateCenter.Services;

public sealed class UpdateInstallerLauncher(IUpdateHistoryService history) : IUpdateInstallerLauncher
{
    private static readonly string[] RuntimeFiles =
        { "DorriVia.exe", "DorriVia.dll", "DorriVia.deps.json", "DorriVia.runtimeconfig.json" };

    private IUpdateHistoryService _history = history;

    public Task LaunchAsync(PreparedUpdate update, string currentVersion, string historyId)
    {
        var runtimeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalriVel", "UpdateStaging", "UpdaterRuntime", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runtimeDirectory);
        foreach (var file in RuntimeFiles)
        {
            var source = Path.Combine(AppContext.BaseDirectory, file);
            // A missing runtime file aborts the launch with FileNotFoundException before anything
            // is started.
            if (!File.Exists(source)) throw new FileNotFoundException($"独立更新器文件缺失：{file}", source);
            File.Copy(source, Path.Combine(runtimeDirectory, file), true);
        }
        Directory.CreateDirectory(_history.ResultsDirectory);
        var resultPath = Path.Combine(_history.ResultsDirectory, $"result-{historyId}.json");
        var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(runtimeDirectory, "DorriVia.exe"))
        {
            WorkingDirectory = runtimeDirectory,
            UseShellExecute = true
        };
        // Each Add appends the flag and its value as separate ArgumentList entries, so paths
        // containing spaces need no manual quoting.
        Add("package", update.PackagePath); Add("target", AppContext.BaseDirectory); Add("backup", update.BackupPath);
        Add("sha256", update.Sha256); Add("old-version", currentVersion); Add("new-version", update.Version);
        Add("executable", "TalriVel.exe"); Add("process-id", Environment.ProcessId.ToString());
        Add("result", resultPath); Add("history-id", historyId);
        // The method returns as soon as the process starts and does not wait for the updater.
        if (System.Diagnostics.Process.Start(startInfo) is null) throw new InvalidOperationException("无法启动独立更新器。");
        return Task.CompletedTask;
        void Add(string name, string value) { startInfo.ArgumentList.Add($"--{name}"); startInfo.ArgumentList.Add(value); }
    }
}

/*
 * Finds, starts and stops Windows processes by executable path, and checks whether any process
 * with one fixed name is still running. Find matches first by file name and then by full module
 * path. StopAsync asks for a window close before it forces termination.
 */
using System.Diagnostics;
using System.ComponentModel;
using TalriVel.Module.SystemTools.Models;

namespace TalriVel.Module.SystemTools.Services;

/// <summary>Windows 进程状态与启动/关闭控制实现。</summary>
public sealed class RuntimeProcessController : IRuntimeProcessController
{
    public bool IsUpdaterRunning
    {
        get
        {
            // Returns true as soon as any process with that name has not exited, and each process
            // is disposed once it has been checked.
            foreach (var process in Process.GetProcessesByName("DorriVia"))
            {
                using (process)
                {
                    if (!process.HasExited) return true;
                }
            }
            return false;
        }
    }

    public RuntimeProcessInfo? Find(string executablePath)
    {
        var target = Path.GetFullPath(executablePath);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
        {
            using (process)
            {
                // Reading MainModule or StartTime can throw if the process has exited or access is
                // refused, so that process is passed over rather than failing the whole lookup.
                try
                {
                    // A process with the same file name that runs from another folder is skipped,
                    // and the path comparison ignores case.
                    if (!Path.GetFullPath(process.MainModule?.FileName ?? string.Empty).Equals(target, StringComparison.OrdinalIgnoreCase)) continue;
                    return new RuntimeProcessInfo(process.Id, process.StartTime, process.MainWindowHandle != nint.Zero);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                catch (Win32Exception)
                {
                    continue;
                }
            }
        }
        return null;
    }

    public RuntimeProcessInfo Start(string executablePath, string workingDirectory)
    {
        using var process = Process.Start(new ProcessStartInfo(executablePath)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = true
        }) ?? throw new InvalidOperationException("无法启动外部程序。");
        // The start time is taken as the current time, not read from the process.
        return new RuntimeProcessInfo(process.Id, DateTimeOffset.Now, process.MainWindowHandle != nint.Zero);
    }

    public async Task StopAsync(int processId, CancellationToken cancellationToken = default)
    {
        using var process = Process.GetProcessById(processId);
        if (process.HasExited) return;
        if (process.MainWindowHandle != nint.Zero) process.CloseMainWindow();
        try
        {
            // Waits at most five seconds. A process with no main window gets no close request, so
            // it is killed after the timeout unless it exits by itself first.
            await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
        }
        catch (TimeoutException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(cancellationToken);
        }
    }
}

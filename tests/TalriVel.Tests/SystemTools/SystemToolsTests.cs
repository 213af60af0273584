// Linux-only calls (File.SetUnixFileMode): these tests run on the Linux CI host.
#pragma warning disable CA1416
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.SystemTools.Models;
using TalriVel.Module.SystemTools.Module;
using TalriVel.Module.SystemTools.Services;
using TalriVel.Module.SystemTools.ViewModels;

namespace TalriVel.Tests.SystemTools;

/// <summary>
/// Runs the real process controller against a tiny Linux x86-64 program in a temp install folder.
/// A shell script cannot stand in for it: the controller confirms a process by its main module,
/// which for a script is the interpreter (/usr/bin/dash), never the script's own path.
/// </summary>
public sealed class SystemToolsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "st-" + Guid.NewGuid().ToString("N"));
    private readonly string _install;
    private readonly ServiceProvider _provider;
    /// <summary>
    /// Every process id that Row sees is kept, so Dispose can end workers that a test left running.
    /// </summary>
    private readonly List<int> _pids = [];

    public SystemToolsTests()
    {
        _install = Directory.CreateDirectory(Path.Combine(_root, "install")).FullName;
        // Every registration points at this one worker file in the install folder.
        WriteWorker(Path.Combine(_install, "tvworker"));
        var services = new ServiceCollection().AddTestShell(_root);
        new SystemToolsModule().RegisterServices(services);
        _provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        foreach (var pid in _pids)
        {
            // GetProcessById throws ArgumentException once the process is gone. A stopped worker,
            // or a pid listed twice, is therefore skipped.
            try { using var process = Process.GetProcessById(pid); process.Kill(); process.WaitForExit(); }
            catch (ArgumentException) { }
        }
        // The dialogs are resolved before the provider is disposed, since a disposed provider
        // cannot resolve them. The assertion comes after cleanup, so cleanup runs even when it
        // fails.
        var dialogs = _provider.GetRequiredService<RecordingDialogs>();
        _provider.Dispose();
        TestShell.Delete(_root);
        // No job here should reach an error dialog.
        Assert.Empty(dialogs.Errors);
    }

    /// <summary>
    /// An ELF64 executable whose only code is "loop: mov eax, 34 (pause); syscall; jmp loop", so it
    /// waits for a signal without arguments, input or CPU use.
    /// </summary>
    private static void WriteWorker(string path)
    {
        byte[] code = [0xB8, 34, 0, 0, 0, 0x0F, 0x05, 0xEB, 0xF7];
        // The headers take 64 + 56 bytes and the code follows them directly.
        const ulong baseAddress = 0x400000, headersSize = 64 + 56;
        var fileSize = headersSize + (ulong)code.Length;
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write([0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0]); // 64-bit, little endian
            writer.Write((ushort)2); writer.Write((ushort)0x3E); writer.Write(1u); // executable, x86-64, version 1
            // The only segment maps the file from offset 0 at baseAddress. So baseAddress +
            // headersSize is the address of the first code byte.
            writer.Write(baseAddress + headersSize); writer.Write(64UL); writer.Write(0UL); // entry, program headers, no sections
            writer.Write(0u); writer.Write((ushort)64); writer.Write((ushort)56); writer.Write((ushort)1);
            writer.Write((ushort)0); writer.Write((ushort)0); writer.Write((ushort)0);
            writer.Write(1u); writer.Write(5u); writer.Write(0UL); writer.Write(baseAddress); writer.Write(baseAddress); // LOAD, read + execute
            // File size and memory size are equal, so the segment maps exactly the bytes written.
            writer.Write(fileSize); writer.Write(fileSize); writer.Write(0x1000UL);
            writer.Write(code);
        }
        // The file only needs read, write and execute for the user to start under this account.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Every entry uses the temp install folder. Tests change only the name, the executable or the
    /// management flag.
    /// </summary>
    private SoftwareRegistration Entry(string name, string executable = "tvworker", bool allowManagement = true) => new()
    {
        SoftwareId = name, Name = name, Category = "工具", Version = "1.0", Executable = executable,
        InstallPath = _install, AllowManagement = allowManagement
    };

    /// <summary>
    /// The registry is saved before refresh, so the view model loads exactly these entries.
    /// </summary>
    private async Task<SystemToolsViewModel> OpenAsync(params SoftwareRegistration[] entries)
    {
        await _provider.GetRequiredService<ISoftwareRegistryService>().SaveAsync(entries);
        var vm = _provider.GetRequiredService<SystemToolsViewModel>();
        await vm.RefreshCommand.ExecuteAsync(null);
        return vm;
    }

    private SoftwareRuntimeSnapshot Row(SystemToolsViewModel vm, string name)
    {
        var row = vm.Items.Single(x => x.Registration.Name == name);
        if (row.ProcessId is int pid) _pids.Add(pid);
        return row;
    }

    private static bool IsAlive(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    [Fact]
    public async Task RefreshShowsStoppedAndNotInstalledWithSummary()
    {
        var registry = _provider.GetRequiredService<ISoftwareRegistryService>();
        // Before anything is saved, loading returns no entries.
        Assert.Empty(await registry.LoadAsync());
        // The second entry names an executable that does not exist, so it shows as not installed.
        var vm = await OpenAsync(Entry("worker"), Entry("gone", "missing"));

        Assert.Equal(Path.Combine(_provider.GetRequiredService<IModulePathService>().GetDataDirectory("SystemTools"), "software-registry.json"), vm.ConfigurationPath);
        Assert.True(File.Exists(vm.ConfigurationPath));
        var worker = Row(vm, "worker");
        Assert.Equal(("已停止", "--", true, false), (worker.StateText, worker.ProcessIdText, worker.CanStart, worker.CanStop));
        Assert.Equal(Path.Combine(_install, "tvworker"), worker.ExecutablePath);
        Assert.Equal(SoftwareRuntimeState.NotInstalled, Row(vm, "gone").State);
        Assert.Equal(new SoftwareRuntimeSummary(1, 0, 0, 0), vm.Summary);
    }

    [Fact]
    public async Task StartRunsWithPidAndStopEndsIt()
    {
        var vm = await OpenAsync(Entry("worker"));
        await vm.StartCommand.ExecuteAsync(vm.Items[0]);

        var running = Row(vm, "worker");
        Assert.Equal(SoftwareRuntimeState.Running, running.State);
        Assert.True(IsAlive(running.ProcessId!.Value));
        Assert.True(running.CanStop);
        Assert.Equal(1, vm.Summary.RunningCount);
        // Operations are listed newest first, so index 0 is the action just run.
        Assert.Equal(("worker", "启动", "成功"), (vm.Operations[0].SoftwareName, vm.Operations[0].Operation, vm.Operations[0].Result));

        await vm.RefreshCommand.ExecuteAsync(null);
        // Refresh finds the running worker again and keeps its process id.
        Assert.Equal(running.ProcessId, Row(vm, "worker").ProcessId);

        await vm.StopCommand.ExecuteAsync(vm.Items[0]);
        Assert.Equal((SoftwareRuntimeState.Stopped, null), (vm.Items[0].State, vm.Items[0].ProcessId));
        Assert.False(IsAlive(running.ProcessId.Value));
        Assert.Equal("停止", vm.Operations[0].Operation);
    }

    [Fact]
    public async Task RestartReplacesTheProcess()
    {
        var vm = await OpenAsync(Entry("worker"));
        await vm.StartCommand.ExecuteAsync(vm.Items[0]);
        var first = Row(vm, "worker").ProcessId!.Value;

        await vm.RestartCommand.ExecuteAsync(vm.Items[0]);
        var second = Row(vm, "worker");
        Assert.Equal(SoftwareRuntimeState.Running, second.State);
        Assert.NotEqual(first, second.ProcessId);
        Assert.False(IsAlive(first));
        // Newest first: the restart record, then its start and its stop, then the first start.
        Assert.Equal(["重启", "启动", "停止", "启动"], vm.Operations.Select(x => x.Operation));
    }

    [Fact]
    public async Task StopAndRestartRefusedWithoutManagement()
    {
        var vm = await OpenAsync(Entry("locked", allowManagement: false));
        // A disabled management flag still allows starting. Only stop and restart are refused.
        Assert.True(vm.Items[0].CanStart);
        await vm.StartCommand.ExecuteAsync(vm.Items[0]);
        var pid = Row(vm, "locked").ProcessId!.Value;

        await vm.StopCommand.ExecuteAsync(vm.Items[0]);
        Assert.Equal((SoftwareRuntimeState.Abnormal, "该软件不允许在运行管理中停止。"), (vm.Items[0].State, vm.Items[0].ErrorMessage));
        // A refused stop leaves the process running and marks the row abnormal.
        Assert.True(IsAlive(pid));
        Assert.Equal(("停止", "失败", "该软件不允许在运行管理中停止。"), (vm.Operations[0].Operation, vm.Operations[0].Result, vm.Operations[0].ErrorMessage));
        Assert.Equal(1, vm.Summary.AbnormalCount);

        await vm.RestartCommand.ExecuteAsync(vm.Items[0]);
        Assert.Equal("该软件不允许在运行管理中重启。", vm.Items[0].ErrorMessage);
        // The refusal is also sent as an error-level notification.
        Assert.Equal(NotificationLevel.Error, _provider.GetRequiredService<INotificationService>().History[0].Level);
    }

    [Fact]
    public async Task FailedStartStaysAbnormalAfterRefresh()
    {
        var broken = Path.Combine(_install, "broken");
        // The file has the execute bit but is text, so starting it fails.
        File.WriteAllText(broken, "not a program");
        File.SetUnixFileMode(broken, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var vm = await OpenAsync(Entry("broken", "broken"));
        await vm.StartCommand.ExecuteAsync(vm.Items[0]);

        Assert.Equal(SoftwareRuntimeState.Abnormal, vm.Items[0].State);
        Assert.Equal("失败", vm.Operations[0].Result);
        // Refresh keeps the abnormal state and the error of the failed start.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(SoftwareRuntimeState.Abnormal, vm.Items[0].State);
        Assert.NotNull(vm.Items[0].ErrorMessage);

        // Once the program is mended, restart starts it although the failed start is still shown.
        WriteWorker(broken);
        await vm.RestartCommand.ExecuteAsync(vm.Items[0]);
        Assert.Equal(SoftwareRuntimeState.Running, Row(vm, "broken").State);
    }

    [Fact]
    public async Task RelativeInstallPathIsRootedAtAppBase()
    {
        var registry = _provider.GetRequiredService<ISoftwareRegistryService>();
        var relative = Entry("worker");
        // A relative install path is resolved against the base directory passed below.
        relative.InstallPath = "install";
        var inBase = Entry("base", "install/tvworker");
        // With no install path, the executable path is taken relative to the base itself, as the
        // assertion on the base row shows.
        inBase.InstallPath = string.Empty;
        await registry.SaveAsync([relative, inBase]);
        // The service is built by hand so that _root, not the app's own folder, is the base
        // directory.
        var service = new SoftwareRuntimeService(registry, new RuntimeProcessController(), _provider.GetRequiredService<IAppLogger>(), _root);

        var rows = await service.RefreshAsync();
        Assert.All(rows, x => Assert.Equal(SoftwareRuntimeState.Stopped, x.State));
        Assert.Equal(_install, rows.Single(x => x.Registration.Name == "worker").ResolvedInstallPath);
        Assert.Equal(_root, rows.Single(x => x.Registration.Name == "base").ResolvedInstallPath);
    }
}

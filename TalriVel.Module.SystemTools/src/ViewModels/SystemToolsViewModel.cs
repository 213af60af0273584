/*
 * Backs the page that lists registered programs with their runtime state. RefreshAsync replaces
 * every row with fresh snapshots from the runtime service. The start, stop and restart commands
 * replace only the affected row with the snapshot their action returns. After either path,
 * UpdateSummaryAndOperations recomputes the summary counts from Items and reloads the recent
 * operations. A refresh failure goes to an error dialog, and each action result is shown as a
 * notification.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.SystemTools.Models;
using TalriVel.Module.SystemTools.Services;

namespace TalriVel.Module.SystemTools.ViewModels;

/// <summary>软件运行管理页面：状态列表、概览、启动/停止/重启和最近操作。</summary>
public sealed partial class SystemToolsViewModel(
    ISoftwareRuntimeService runtime,
    ISoftwareRegistryService registry,
    INotificationService notifications,
    IDialogService dialogs) : ObservableObject
{
    /// <summary>
    /// Stays at all zeros until the first refresh or action fills Items.
    /// </summary>
    [ObservableProperty] private SoftwareRuntimeSummary _summary = new(0, 0, 0, 0);
    [ObservableProperty] private SoftwareRuntimeSnapshot? _selectedItem;

    public ObservableCollection<SoftwareRuntimeSnapshot> Items { get; } = [];
    public ObservableCollection<SoftwareRuntimeOperation> Operations { get; } = [];

    /// <summary>注册表文件位置。</summary>
    public string ConfigurationPath => registry.ConfigurationPath;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            var snapshots = await runtime.RefreshAsync();
            Items.Clear();
            foreach (var snapshot in snapshots) Items.Add(snapshot);
            UpdateSummaryAndOperations();
        }
        catch (Exception ex)
        {
            // If the runtime call throws, Items and Summary keep their previous contents.
            dialogs.Error("刷新失败", ex.Message, ConfigurationPath);
        }
    }

    [RelayCommand]
    private Task StartAsync(SoftwareRuntimeSnapshot? item) => RunAsync(item, "启动", runtime.StartAsync);

    [RelayCommand]
    private Task StopAsync(SoftwareRuntimeSnapshot? item) => RunAsync(item, "停止", runtime.StopAsync);

    [RelayCommand]
    private Task RestartAsync(SoftwareRuntimeSnapshot? item) => RunAsync(item, "重启", runtime.RestartAsync);

    private async Task RunAsync(SoftwareRuntimeSnapshot? item, string operation, Func<SoftwareRegistration, CancellationToken, Task<SoftwareRuntimeSnapshot>> action)
    {
        // A command called without a parameter acts on the selected row. With neither a parameter
        // nor a selection it does nothing.
        item ??= SelectedItem;
        if (item is null) return;
        var result = await action(item.Registration, CancellationToken.None);
        // The returned snapshot replaces the row, so a refused or failed action shows its error.
        var index = Items.IndexOf(item);
        // If the row is no longer in Items, for example because a refresh replaced the rows while
        // the action ran, the result is appended instead.
        if (index >= 0) Items[index] = result;
        else Items.Add(result);
        UpdateSummaryAndOperations();
        // Only Abnormal counts as failure. Any other resulting state, NotInstalled included, is
        // announced as success with its state text.
        if (result.State == SoftwareRuntimeState.Abnormal)
        {
            notifications.Show($"{item.Registration.Name}{operation}失败：{result.ErrorMessage}", NotificationLevel.Error);
        }
        else
        {
            notifications.Show($"{item.Registration.Name}：{result.StateText}", NotificationLevel.Success);
        }
    }

    private void UpdateSummaryAndOperations()
    {
        // The counts are: installed (anything but NotInstalled), active (Running or Updating),
        // needing update, and abnormal. For example, rows Running, Updating and NotInstalled give
        // 2 installed and 2 active. NeedsUpdate is counted regardless of state.
        Summary = new SoftwareRuntimeSummary(
            Items.Count(x => x.State != SoftwareRuntimeState.NotInstalled),
            Items.Count(x => x.State is SoftwareRuntimeState.Running or SoftwareRuntimeState.Updating),
            Items.Count(x => x.NeedsUpdate),
            Items.Count(x => x.State == SoftwareRuntimeState.Abnormal));
        Operations.Clear();
        // Recent operations are read back from the runtime service each time rather than appended
        // here.
        foreach (var operation in runtime.ReadRecentOperations()) Operations.Add(operation);
    }
}

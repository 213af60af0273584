/*
 * Supplies home-screen data: catalog tools other than Home and Settings, the three most recently
 * updated of them, and a recently used list rebuilt from usage records on each navigation change;
 * a command passes a module id to navigation.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;

namespace TalriVel.Module.Home.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    private readonly IModuleCatalog _catalog;
    private readonly IModuleUsageService _usage;
    private readonly INavigationService _navigation;
    public IReadOnlyList<IToolModule> Tools { get; }
    public IReadOnlyList<IToolModule> RecentUpdates { get; }
    public ObservableCollection<IToolModule> RecentlyUsed { get; } = new();
    /// <summary>
    /// Placeholder text is shown when nothing has been used yet.
    /// </summary>
    public string RecentOpenName => RecentlyUsed.FirstOrDefault()?.Name ?? "尚无记录";
    public string SystemSummary { get; } =
        $"{Environment.OSVersion.VersionString} · .NET {Environment.Version} · {Environment.ProcessorCount} 核心";
    public HomeViewModel(IModuleCatalog catalog,
        INavigationService navigation,
        IModuleUsageService usage)
    {
        _catalog = catalog;
        _usage = usage;
        _navigation = navigation;
        Tools = catalog.Modules.Where(x => x.Id is not "Home" and not "Settings").OrderBy(x => x.SortOrder).ToList();
        // Ties on LastUpdated fall back to SortOrder.
        RecentUpdates = Tools.OrderByDescending(x => x.LastUpdated).ThenBy(x => x.SortOrder).Take(3).ToList();
        // Rebuilds the recent list whenever the current view changes.
        navigation.CurrentViewChanged += (_, _) => RefreshRecentModules();
        RefreshRecentModules();
    }
    [RelayCommand] private void Navigate(string id) => _navigation.Navigate(id);

    private void RefreshRecentModules()
    {
        RecentlyUsed.Clear();
        // Usage entries with no matching catalog module are dropped, and order follows the usage
        // service.
        foreach (var module in _usage.Recent
            .Select(x => _catalog.Modules.FirstOrDefault(module => module.Id == x.ModuleId))
            .Where(x => x is not null))
            RecentlyUsed.Add(module!);
        // RecentOpenName is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(RecentOpenName));
    }
}

/*
 * Drives the main window: it splits the module catalog into Home, Settings and sorted navigation
 * groups, and sends navigation commands to the navigation service. When the current view changes,
 * it re-raises the properties derived from it and recomputes which navigation item is selected.
 * Each notification from the service becomes a toast. At most three toasts are visible, and later
 * ones wait in arrival order until a visible toast is removed. Opening the notification history
 * marks all messages read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TalriVel.Core;

namespace TalriVel.App;

public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    private readonly INavigationService _navigation;
    private readonly INotificationService _notifications;
    /// <summary>
    /// Holds toasts that arrived while three were visible; each successful RemoveToast promotes the
    /// oldest one.
    /// </summary>
    private readonly Queue<ToastItem> _waitingToasts = new();
    private bool _isNotificationHistoryOpen;

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainWindowViewModel(IModuleCatalog catalog, INavigationService navigation, INotificationService notifications)
    {
        _navigation = navigation;
        _notifications = notifications;
        // Single throws unless exactly one module has the id, so the catalog must hold one Home
        // and one Settings module.
        HomeModule = catalog.Modules.Single(x => x.Id == "Home");
        SettingsModule = catalog.Modules.Single(x => x.Id == "Settings");
        // Groups sort by the lowest SortOrder among their modules, and items sort within a group
        // by their own; e.g. a category with orders 5 and 2 comes before one whose lowest is 3.
        NavigationGroups = catalog.Modules
            .Where(x => x.Id is not "Home" and not "Settings")
            .GroupBy(x => x.Category)
            .OrderBy(x => x.Min(module => module.SortOrder))
            .Select(x => new NavigationGroup(x.Key, x.OrderBy(module => module.SortOrder).Select(module => new NavigationItem(module)).ToList()))
            .ToList();
        NavigateModuleCommand = new RelayCommand<IToolModule>(Navigate);
        ReturnToRestaurantManagementCommand = new RelayCommand(() => Navigate(HomeModule));
        ToggleNotificationHistoryCommand = new RelayCommand(() =>
        {
            IsNotificationHistoryOpen = !IsNotificationHistoryOpen;
            // Only opening marks messages read; closing leaves the unread count alone. The count
            // is re-raised by hand because MarkAllRead changes service state that this class
            // doesn't otherwise hear about.
            if (IsNotificationHistoryOpen)
            {
                _notifications.MarkAllRead();
                OnChanged(nameof(UnreadNotificationCount));
            }
        });
        navigation.CurrentViewChanged += OnCurrentViewChanged;
        notifications.NotificationRaised += (_, value) => EnqueueToast(value);
        // Sets the highlight for whatever module is already current, since the handler only runs
        // on later view changes.
        UpdateSelection();
    }

    public IReadOnlyList<NavigationGroup> NavigationGroups { get; }
    public IToolModule HomeModule { get; }
    public IToolModule SettingsModule { get; }
    public ObservableCollection<ToastItem> VisibleToasts { get; } = [];
    public object? CurrentView => _navigation.CurrentViewModel;
    public IToolModule? CurrentModule => _navigation.CurrentModule;
    public bool IsMenuAssistantWorkspace => CurrentModule?.Id == "MenuAssistant";
    public string WindowTitle => CurrentModule is null ? "TORRAVIA" : $"TORRAVIA - {CurrentModule.Name}";
    public string Breadcrumb => CurrentModule switch
    {
        null or { Id: "Home" } => "首页",
        { Id: "Settings" } => "首页  >  设置",
        var module => $"首页  >  {module.Category}  >  {module.Name}"
    };
    public bool IsNotificationHistoryOpen { get => _isNotificationHistoryOpen; private set { _isNotificationHistoryOpen = value; OnChanged(); } }
    /// <summary>
    /// A new list on each read, so re-raising the property makes a bound list show the change.
    /// </summary>
    public IReadOnlyList<NotificationMessage> NotificationHistory => _notifications.History.ToList();
    public int UnreadNotificationCount => _notifications.UnreadCount;
    public ICommand NavigateModuleCommand { get; }
    public ICommand ReturnToRestaurantManagementCommand { get; }
    public ICommand ToggleNotificationHistoryCommand { get; }

    private void EnqueueToast(NotificationMessage message)
    {
        // The toast is given RemoveToast as its removal callback.
        var toast = new ToastItem(message, RemoveToast);
        if (VisibleToasts.Count < 3)
        {
            ShowToast(toast);
        }
        else
        {
            _waitingToasts.Enqueue(toast);
        }
        // Both properties read the service directly, so they are re-raised for every new message
        // whether the toast is shown or queued.
        OnChanged(nameof(NotificationHistory));
        OnChanged(nameof(UnreadNotificationCount));
    }

    private void ShowToast(ToastItem toast)
    {
        VisibleToasts.Add(toast);
        // Start runs only once a toast is visible, so queued toasts are not started while they
        // wait.
        toast.Start();
    }

    private void RemoveToast(ToastItem toast)
    {
        // A toast not in the visible list is ignored, so a repeated removal can't promote a second
        // waiting toast.
        if (!VisibleToasts.Remove(toast))
        {
            return;
        }
        if (_waitingToasts.TryDequeue(out var next))
        {
            ShowToast(next);
        }
    }

    /// <summary>
    /// A null module, such as a command parameter that isn't an IToolModule, does nothing.
    /// </summary>
    private void Navigate(IToolModule? module)
    {
        if (module is not null)
        {
            _navigation.Navigate(module.Id);
        }
    }

    private void OnCurrentViewChanged(object? sender, EventArgs e)
    {
        OnChanged(nameof(CurrentView));
        OnChanged(nameof(CurrentModule));
        OnChanged(nameof(IsMenuAssistantWorkspace));
        OnChanged(nameof(WindowTitle));
        OnChanged(nameof(Breadcrumb));
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        foreach (var item in NavigationGroups.SelectMany(x => x.Items))
        {
            // With no current module, or with Home or Settings current, no item matches, so every
            // item ends up deselected.
            item.IsSelected = item.Module.Id == CurrentModule?.Id;
        }
    }

    private void OnChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private sealed class RelayCommand(Action action) : ICommand
    {
        /// <summary>
        /// The event does nothing because CanExecute always returns true.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }

    private sealed class RelayCommand<T>(Action<T?> action) : ICommand where T : class
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        /// <summary>
        /// Enabled only when the parameter is a T; Execute still passes null for any other
        /// parameter, which Navigate ignores.
        /// </summary>
        public bool CanExecute(object? parameter) => parameter is T;
        public void Execute(object? parameter) => action(parameter as T);
    }
}

public sealed record NavigationGroup(string Name, IReadOnlyList<NavigationItem> Items);

public sealed class NavigationItem(IToolModule module) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public IToolModule Module { get; } = module;
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skips the event for an unchanged value, so a full UpdateSelection pass notifies only
            // the items whose state flipped.
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}

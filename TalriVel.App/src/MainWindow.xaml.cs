/*
 * Hosts the main window: it swaps the layout and replays an entrance animation when the view model
 * reports changes, pauses whichever toast the pointer is over, and runs a guarded shutdown. A
 * window message hook flags closes the user asked for; OnClosing reads that flag to apply the
 * close setting (hide to tray, ask, or exit), then awaits each shutdown participant in turn behind
 * an overlay and closes for real only after setting _allowClose. The tray icon is created on the
 * first hide and disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using TalriVel.Core;

namespace TalriVel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The toast currently paused because the pointer is over it; null when none.
    /// </summary>
    private ToastItem? _hoveredToast;
    private readonly IReadOnlyList<IAppShutdownParticipant> _shutdownParticipants;
    private readonly IDialogService _dialogs;
    private readonly IAppLogger _logger;
    private readonly IAppSettingsService _settings;
    /// <summary>
    /// True while shutdown participants are running, so further close requests are ignored.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Once set, the next Close call passes through OnClosing without being cancelled.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Set by the window hook and consumed by the next OnClosing call.
    /// </summary>
    private bool _closedByUser;
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    public MainWindow(
        MainWindowViewModel viewModel,
        IEnumerable<IAppShutdownParticipant> shutdownParticipants,
        IDialogService dialogs,
        IAppLogger logger,
        IAppSettingsService settings)
    {
        InitializeComponent();
        // Materialized once so every shutdown walks the same participants in the same order.
        _shutdownParticipants = shutdownParticipants.ToList();
        _dialogs = dialogs;
        _logger = logger;
        _settings = settings;
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Applied here for the initial value, since PropertyChanged only reports later changes.
        ApplyWorkspaceLayout(viewModel.IsMenuAssistantWorkspace);
        MouseMove += OnMouseMove;
        MouseLeave += (_, _) => SetHoveredToast(null);
        Closing += OnClosing;
        Closed += (_, _) => _trayIcon?.Dispose();
        // The window handle exists only after SourceInitialized, so the message hook is attached
        // here.
        SourceInitialized += (_, _) => System.Windows.Interop.HwndSource.FromHwnd(
            new System.Windows.Interop.WindowInteropHelper(this).Handle)?.AddHook(OnWindowMessage);
    }

    /// <summary>
    /// Marks a close that the user asked for (title bar, Alt+F4, taskbar: WM_SYSCOMMAND with
    /// SC_CLOSE); a close from code, such as the update center's exit, skips CloseBehavior.
    /// </summary>
    private IntPtr OnWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The low four bits of wParam are masked off before the command is compared.
        if (message == 0x0112 && (wParam.ToInt64() & 0xFFF0) == 0xF060) _closedByUser = true;
        return IntPtr.Zero;
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Read and cleared at once so a later close from code is not taken for a user close.
        var closedByUser = _closedByUser;
        _closedByUser = false;
        if (_allowClose)
        {
            return;
        }

        // Cancelled before any await; the real close happens through a second Close call once
        // _allowClose is set.
        e.Cancel = true;
        // A close request while a sync is already running is dropped.
        if (_isClosing)
        {
            return;
        }

        // CloseBehavior applies when the user closes the window: MinimizeToTray hides it to the
        // tray; Ask lets the user choose between exiting and the tray; Exit goes straight on.
        if (closedByUser && (_settings.CloseBehavior == CloseBehavior.MinimizeToTray ||
            (_settings.CloseBehavior == CloseBehavior.Ask &&
             !_dialogs.Confirm("关闭软件中心", "是否退出软件中心？\n\n选择“确定”退出；选择“取消”最小化到系统托盘。"))))
        {
            HideToTray();
            return;
        }

        _isClosing = true;
        ShutdownStatusText.Text = "正在同步数据...";
        ShutdownOverlay.Visibility = Visibility.Visible;
        IsEnabled = false;
        try
        {
            var failures = new List<AppShutdownResult>();
            foreach (var participant in _shutdownParticipants)
            {
                // Participants run one after another; an exception from any of them skips the rest
                // and goes to the catch block.
                var result = await participant.PrepareShutdownAsync();
                ShutdownStatusText.Text = result.Message;
                if (!result.IsSuccess)
                {
                    failures.Add(result);
                }
            }

            if (failures.Count == 0)
            {
                ShutdownStatusText.Text = "数据已同步，正在退出...";
                // Short pause so the final status can be seen before the window goes.
                await Task.Delay(250);
                _allowClose = true;
                // Re-enters OnClosing, which now returns early because _allowClose is true.
                Close();
                return;
            }

            ShutdownOverlay.Visibility = Visibility.Collapsed;
            IsEnabled = true;
            var details = string.Join(
                Environment.NewLine,
                failures.Select(result => result.ErrorMessage ?? result.Message));
            if (_dialogs.Confirm(
                "部分数据尚未同步",
                "部分数据尚未同步。是否继续退出？\n\n" +
                "选择“确认”继续退出；选择“取消”返回软件并等待同步。",
                true,
                details))
            {
                _allowClose = true;
                Close();
            }
        }
        catch (Exception exception)
        {
            _logger.Log(AppLogLevel.Error, "App", "ShutdownSync", "退出前同步发生异常。", exception);
            ShutdownOverlay.Visibility = Visibility.Collapsed;
            IsEnabled = true;
            if (_dialogs.Confirm("退出前同步失败", "同步未完成。是否仍然继续退出？", true, exception.Message))
            {
                _allowClose = true;
                Close();
            }
        }
        finally
        {
            // Reset so a later close can retry the sync; the overlay is cleared and input
            // re-enabled only if no close was allowed.
            _isClosing = false;
            if (!_allowClose)
            {
                ShutdownOverlay.Visibility = Visibility.Collapsed;
                IsEnabled = true;
            }
        }
    }

    private void HideToTray()
    {
        if (_trayIcon is null)
        {
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "软件中心",
                ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
            };
            // Handlers are attached only when the icon is first created, so later hides reuse
            // them.
            _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
            _trayIcon.ContextMenuStrip.Items.Add("显示主窗口", null, (_, _) => RestoreFromTray());
            // Exit shows the window and calls Close from code, so CloseBehavior is skipped and the
            // shutdown sync runs.
            _trayIcon.ContextMenuStrip.Items.Add("退出", null, (_, _) =>
            {
                RestoreFromTray();
                Close();
            });
        }

        _trayIcon.Visible = true;
        Hide();
    }

    private void RestoreFromTray()
    {
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
        }

        Show();
        // Show alone does not undo a minimized state.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsMenuAssistantWorkspace))
        {
            ApplyWorkspaceLayout(((MainWindowViewModel)DataContext).IsMenuAssistantWorkspace);
        }

        if (e.PropertyName != nameof(MainWindowViewModel.CurrentView))
        {
            return;
        }

        // Each CurrentView change fades the workspace in and slides it 10 units from the right
        // over 180 ms.
        WorkspaceContent.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        WorkspaceTranslate.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
    }

    private void ApplyWorkspaceLayout(bool isMenuAssistant)
    {
        // Zero-width columns hide navigation and brand in the menu-assistant workspace; otherwise
        // they are 232 and 212 wide.
        NavigationColumn.Width = isMenuAssistant ? new GridLength(0) : new GridLength(232);
        HeaderBrandColumn.Width = isMenuAssistant ? new GridLength(0) : new GridLength(212);
        BrandArea.Visibility = isMenuAssistant ? Visibility.Collapsed : Visibility.Visible;
        MainNavigation.Visibility = isMenuAssistant ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        // Walks up from the element under the pointer until one whose DataContext is a ToastItem;
        // reaching the root clears the hover.
        var source = e.OriginalSource as DependencyObject;
        while (source is not null)
        {
            if (source is FrameworkElement element &&
                element.DataContext is ToastItem toast)
            {
                SetHoveredToast(toast);
                return;
            }

            source = GetInputParent(source);
        }

        SetHoveredToast(null);
    }

    private static DependencyObject? GetInputParent(DependencyObject element)
    {
        // Content elements such as text runs are not visuals, so the visual parent is looked up
        // only for Visual or Visual3D.
        if (element is Visual or Visual3D)
        {
            return VisualTreeHelper.GetParent(element);
        }

        if (element is FrameworkContentElement contentElement)
        {
            return contentElement.Parent;
        }

        return LogicalTreeHelper.GetParent(element);
    }

    private void SetHoveredToast(ToastItem? toast)
    {
        // The same toast is ignored, so repeated mouse moves do not toggle pause and resume.
        if (ReferenceEquals(_hoveredToast, toast))
        {
            return;
        }

        // The previous toast resumes before the new one pauses; null on either side is skipped.
        _hoveredToast?.Resume();
        _hoveredToast = toast;
        _hoveredToast?.Pause();
    }
}

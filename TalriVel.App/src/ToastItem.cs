/*
 * Models one on-screen toast that closes itself after a time set by its level and can be paused
 * and resumed. A 100 ms dispatcher timer compares a stopwatch against the remaining time. Close,
 * whether it comes from the timer or from CloseCommand, hands the toast to the owner's callback.
 */
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Threading;
using TalriVel.Core;

namespace TalriVel.App;
public sealed class ToastItem
{
    private readonly Action<ToastItem> _close;
    private readonly DispatcherTimer _timer;
    private TimeSpan _remaining;
    private readonly Stopwatch _clock = new();
    public ToastItem(NotificationMessage message, Action<ToastItem> close)
    {
        Message = message;
        _close = close;
        // Errors and any unlisted level stay longest, at 8 seconds.
        _remaining = message.Level switch
        {
            NotificationLevel.Success => TimeSpan.FromSeconds(3),
            NotificationLevel.Information => TimeSpan.FromSeconds(4),
            NotificationLevel.Warning => TimeSpan.FromSeconds(6),
            _ => TimeSpan.FromSeconds(8)
        };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Because the check runs only on each 100 ms tick, a toast can close up to one interval
        // after its time runs out.
        _timer.Tick += (_, _) => { if (_clock.Elapsed >= _remaining) Close(); };
        CloseCommand = new RelayCommand(Close);
    }
    public NotificationMessage Message { get; }
    public string Icon => Message.Level switch
    {
        NotificationLevel.Success => "\uE73E",
        NotificationLevel.Warning => "\uE7BA",
        NotificationLevel.Error => "\uEA39",
        _ => "\uE946"
    };
    public string Title => Message.Level.ToString();
    public ICommand CloseCommand { get; }
    public void Start() { _clock.Restart(); _timer.Start(); }
    public void Pause()
    {
        if (!_timer.IsEnabled) return;
        // Banks the time already shown: an Information toast paused after 1.5 s keeps 2.5 s, and
        // Resume restarts the stopwatch against that.
        _remaining -= _clock.Elapsed;
        _clock.Reset();
        _timer.Stop();
    }
    public void Resume()
    {
        // Does nothing while the toast is running or once its time is used up.
        if (_timer.IsEnabled || _remaining <= TimeSpan.Zero) return;
        _clock.Restart();
        _timer.Start();
    }
    public void Close()
    {
        _timer.Stop();
        _clock.Reset();
        // The timer is stopped before the callback, so no later tick calls Close again.
        _close(this);
    }
    private sealed class RelayCommand(Action action) : ICommand
    {
        private Action _action = action;

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _action();
    }
}

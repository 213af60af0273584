/*
 * Exposes one command that shows a success notification through the injected notification service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;

namespace TalriVel.Module.Demo.ViewModels;

public sealed partial class DemoViewModel(INotificationService notifications) : ObservableObject
{
    private readonly INotificationService _notifications = notifications;

    /// <summary>
    /// The toolkit generates ShowNotificationCommand from this method for bindings.
    /// </summary>
    [RelayCommand]
    private void ShowNotification()
    {
        _notifications.Show("DemoModule 运行正常", NotificationLevel.Success);
    }
}

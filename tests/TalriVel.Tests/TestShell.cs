/*
 * Registers the application's shell services into a service collection rooted at a given temporary
 * folder, so tests can build real module services without WPF. Settings, the model folder and the
 * data storage directory all point inside that root. The dialog and folder-picker interfaces
 * resolve to RecordingDialogs and TestFolderPicker singletons, which record calls or return preset
 * values. Delete removes the root afterwards, retrying while files are still in use.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.App;
using TalriVel.Core;
using TalriVel.Core.Models;

namespace TalriVel.Tests;

/// <summary>
/// The shell services App.OnStartup registers, on a temporary data root (settings file at
/// root/settings/settings.json). DialogService and FolderPickerService are WPF windows: a recording
/// stand-in and a picker with a settable folder take their place, resolvable by their own types.
/// </summary>
internal static class TestShell
{
    /// <summary>
    /// DataStorageDirectory is set to the root itself, so services that derive their paths from
    /// settings write inside the test folder.
    /// </summary>
    public static AppSettingsService Settings(string root) => new(Path.Combine(root, "settings", "settings.json")) { DataStorageDirectory = root };

    public static IServiceCollection AddTestShell(this IServiceCollection services, string root)
    {
        services.AddSingleton<IAppSettingsService>(Settings(root));
        services.AddSingleton<IAppPathService, AppPathService>();
        services.AddSingleton<IAppLogger, AppLogger>();
        // Forwards ILogService to the same AppLogger singleton. The cast throws if IAppLogger is
        // ever registered with a type other than AppLogger.
        services.AddSingleton<ILogService>(provider => (AppLogger)provider.GetRequiredService<IAppLogger>());
        services.AddSingleton<NotificationService>();
        // A forwarding factory, so that resolving NotificationService or INotificationService
        // yields one shared instance rather than two.
        services.AddSingleton<INotificationService>(provider => provider.GetRequiredService<NotificationService>());
        services.AddSingleton<IModulePathService, ModulePathService>();
        services.AddSingleton<IAiModelService>(new AiModelService(Path.Combine(root, "models")));
        services.AddSingleton<RecordingDialogs>();
        // The concrete RecordingDialogs is registered too, so a test can resolve it directly and
        // inspect what the code under test reported.
        services.AddSingleton<IDialogService>(provider => provider.GetRequiredService<RecordingDialogs>());
        services.AddSingleton<TestFolderPicker>();
        // Likewise, a test resolves TestFolderPicker to set Folder before code asks the interface
        // for a folder.
        services.AddSingleton<IFolderPickerService>(provider => provider.GetRequiredService<TestFolderPicker>());
        return services;
    }

    /// <summary>Deletes a test root; retried, as the notification history is saved without awaiting.</summary>
    public static void Delete(string root)
    {
        // The loop has no exit condition of its own; it ends on a successful delete or a rethrown
        // exception.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
                return;
            }
            catch (IOException) when (attempt < 10)
            {
                Thread.Sleep(50);
            }
        }
    }
}

/// <summary>
/// Information and Error append to lists in call order, so tests can assert on exactly what was
/// reported.
/// </summary>
internal sealed class RecordingDialogs : IDialogService
{
    public List<(string Title, string Message)> Informations { get; } = [];
    public List<(string Title, string Message, string? Details)> Errors { get; } = [];
    public bool ConfirmResult { get; set; } = true;

    public void Information(string title, string message) => Informations.Add((title, message));
    /// <summary>
    /// Ignores every argument and returns ConfirmResult, which is true unless a test sets it
    /// otherwise.
    /// </summary>
    public bool Confirm(string title, string message, bool isDangerous = false, string? details = null) => ConfirmResult;
    public void Error(string title, string message, string? details = null) => Errors.Add((title, message, details));
}

internal sealed class TestFolderPicker : IFolderPickerService
{
    public string Folder { get; set; } = string.Empty;
    /// <summary>
    /// Returns Folder whatever the title. Folder starts empty until a test sets it.
    /// </summary>
    public string PickFolder(string title) => Folder;
}

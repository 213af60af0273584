/*
 * Shows modal message dialogs and a single-folder picker. Information, Confirm and Error all go
 * through one Show method, which varies only the danger flag, the details and whether the dialog
 * is a confirmation.
 */
using System.Windows;
using TalriVel.Core;
namespace TalriVel.App;
public sealed class DialogService : IDialogService
{
    public void Information(string title, string message) => Show(title, message, false, null, false);
    public bool Confirm(string title, string message, bool isDangerous = false, string? details = null) => Show(title, message, isDangerous, details, true);
    public void Error(string title, string message, string? details = null) => Show(title, message, true, details, false);
    private static bool Show(string title, string message, bool dangerous, string? details, bool confirmation)
    {
        var owner = Application.Current?.MainWindow;
        var dialog = new DialogWindow(title, message, dangerous, details, confirmation);
        // The dialog is attached to the main window when there is one, and is never made its own
        // owner.
        if (owner is not null && owner != dialog) dialog.Owner = owner;
        return dialog.ShowDialog() == true;
    }
}
public sealed class FolderPickerService : IFolderPickerService
{
    /// <summary>
    /// Returns null when the picker is cancelled.
    /// </summary>
    public string? PickFolder(string title) { var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title, Multiselect = false }; return dialog.ShowDialog() == true ? dialog.FolderName : null; }
}

/*
 * Backs a settings page that loads current values from the settings service, writes each changed
 * option back and saves it at once, and can move the data storage folder by copying files before
 * the new path is saved. The log section rebuilds its list from the logger whenever it is
 * refreshed, using the selected level, module and keyword as filters. Several of the commands ask
 * for confirmation through the dialog service before they change anything.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using TalriVel.Core;

namespace TalriVel.Module.Home.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly INotificationService _notifications;
    private readonly IAppSettingsService _settings;
    private readonly IThemeService _themes;
    private readonly IAppLogger _logger;
    private readonly IAppPathService _paths;
    private readonly IDialogService _dialogs;
    private readonly IFolderPickerService _folderPicker;
    /// <summary>
    /// Each field here gets a generated public property, and the first four also get the
    /// On...Changed hooks further down, which persist the value.
    /// </summary>
    [ObservableProperty] private bool restoreLastPageOnStartup;
    [ObservableProperty] private bool autoSaveModuleSettings;
    [ObservableProperty] private CloseBehavior selectedCloseBehavior;
    [ObservableProperty] private AppearanceMode selectedAppearanceMode;
    [ObservableProperty] private string dataStorageDirectory = string.Empty;
    [ObservableProperty] private string logKeyword = string.Empty;
    [ObservableProperty] private AppLogLevel? selectedLogLevel;
    [ObservableProperty] private string selectedLogModule = string.Empty;
    [ObservableProperty] private AppLogEntry? selectedLogEntry;

    public bool HasLogs => LogEntries.Count > 0;
    public bool IsLogEmpty => !HasLogs;
    public ObservableCollection<AppLogEntry> LogEntries { get; } = [];
    public IReadOnlyList<IToolModule> Modules { get; }
    public IReadOnlyList<AppearanceMode> AppearanceModes { get; } = Enum.GetValues<AppearanceMode>();
    public IReadOnlyList<CloseBehavior> CloseBehaviors { get; } = Enum.GetValues<CloseBehavior>();

    /// <summary>
    /// The four option fields are set directly rather than through their properties, so loading
    /// does not fire the change hooks and does not save or show a notification at startup.
    /// </summary>
    public SettingsViewModel(INotificationService notifications, IAppSettingsService settings, IThemeService themes, IAppLogger logger, IAppPathService paths, IDialogService dialogs, IFolderPickerService folderPicker, IModuleCatalog catalog)
    { _notifications = notifications; _settings = settings; _themes = themes; _logger = logger; _paths = paths; _dialogs = dialogs; _folderPicker = folderPicker; Modules = catalog.Modules; restoreLastPageOnStartup = settings.RestoreLastPageOnStartup; autoSaveModuleSettings = settings.AutoSaveModuleSettings; selectedCloseBehavior = settings.CloseBehavior; selectedAppearanceMode = settings.AppearanceMode; DataStorageDirectory = WnDataStorage.ResolveRoot(settings.DataStorageDirectory); RefreshLogs(); }

    [RelayCommand]
    private async Task ChooseDataStorageDirectoryAsync()
    {
        var selectedDirectory = _folderPicker.PickFolder("选择 EVVALOR 软件中心数据保存位置");
        // A blank result means no folder was chosen, so nothing changes.
        if (string.IsNullOrWhiteSpace(selectedDirectory))
        {
            return;
        }

        // Both paths go through ResolveRoot, so the comparisons below use the same resolved form.
        var sourceDirectory = WnDataStorage.ResolveRoot(_settings.DataStorageDirectory);
        var targetDirectory = WnDataStorage.ResolveRoot(selectedDirectory);
        if (sourceDirectory.Equals(targetDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The separator is appended so that a sibling such as C:\Data2 is not taken as a child of
        // C:\Data, while C:\Data\Sub is rejected, because the recursive copy would then walk into
        // its own target.
        if (targetDirectory.StartsWith(sourceDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            _dialogs.Error("无法选择该位置", "数据保存位置不能是当前数据目录的子目录。");
            return;
        }

        // Confirmation is asked only when there is existing data to copy; an empty or missing
        // source goes straight to switching the path.
        if (Directory.Exists(sourceDirectory) && Directory.EnumerateFileSystemEntries(sourceDirectory).Any() && !_dialogs.Confirm("迁移软件中心数据", $"将把现有数据从\n{sourceDirectory}\n复制到\n{targetDirectory}\n\n源数据会保留，目标中已有的同名文件不会被覆盖。是否继续？", false))
        {
            return;
        }

        try
        {
            if (Directory.Exists(sourceDirectory))
            {
                // Only files are copied, so empty subfolders are not recreated at the target.
                foreach (var sourceFile in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
                {
                    var relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
                    var targetFile = Path.Combine(targetDirectory, relativePath);
                    // Files that already exist at the target are skipped, and overwrite: false
                    // also refuses to replace them.
                    if (!File.Exists(targetFile))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
                        File.Copy(sourceFile, targetFile, overwrite: false);
                    }
                }
            }

            // The target is created even when nothing was copied, so the saved path exists.
            Directory.CreateDirectory(targetDirectory);
            // The setting changes only after every copy has succeeded; if a copy throws, the old
            // path is kept but files already copied stay at the target.
            _settings.DataStorageDirectory = targetDirectory;
            DataStorageDirectory = targetDirectory;
            await _settings.SaveAsync();
            _notifications.Show("数据保存位置已更新。请重启软件中心后继续使用迁移的数据。", NotificationLevel.Success);
        }
        catch (Exception exception)
        {
            _logger.Log(AppLogLevel.Error, "Home", "ChangeDataStorageDirectory", "迁移软件中心数据失败。", exception);
            _dialogs.Error("数据迁移失败", "数据保存位置未变更。", exception.Message);
        }
    }

    partial void OnRestoreLastPageOnStartupChanged(bool value) { _settings.RestoreLastPageOnStartup = value; Save(); }
    partial void OnAutoSaveModuleSettingsChanged(bool value) { _settings.AutoSaveModuleSettings = value; Save(); }
    partial void OnSelectedCloseBehaviorChanged(CloseBehavior value) { _settings.CloseBehavior = value; Save(); }
    /// <summary>
    /// The theme is applied immediately as well as stored.
    /// </summary>
    partial void OnSelectedAppearanceModeChanged(AppearanceMode value) { _settings.AppearanceMode = value; _themes.Apply(value); Save(); }
    /// <summary>
    /// The save is started without being awaited, so the notification appears before saving
    /// finishes.
    /// </summary>
    private void Save() { _ = _settings.SaveAsync(); _notifications.Show("设置已保存", NotificationLevel.Success); }
    [RelayCommand] private async Task ClearNotificationsAsync() { await _notifications.ClearHistoryAsync(); _notifications.Show("通知历史已清除", NotificationLevel.Information); }
    [RelayCommand]
    private void RefreshLogs()
    {
        // The list is rebuilt from scratch, so each refresh shows only what the current filters
        // return.
        LogEntries.Clear();
        foreach (var entry in _logger.ReadRecent(null, SelectedLogLevel, SelectedLogModule, LogKeyword, 0, 100))
            LogEntries.Add(entry);
        // HasLogs and IsLogEmpty are computed from the list, so their change must be raised by
        // hand after it is rebuilt.
        OnPropertyChanged(nameof(HasLogs));
        OnPropertyChanged(nameof(IsLogEmpty));
    }
    /// <summary>
    /// The timestamp uses the "u" format, and the exception text follows on its own line.
    /// </summary>
    [RelayCommand] private void CopySelectedLog() { if (SelectedLogEntry is not null) System.Windows.Clipboard.SetText($"{SelectedLogEntry.Timestamp:u} [{SelectedLogEntry.Level}] {SelectedLogEntry.Module}/{SelectedLogEntry.Operation}: {SelectedLogEntry.Message}{Environment.NewLine}{SelectedLogEntry.Exception}"); }
    /// <summary>
    /// The folder is created first so there is always a folder to open, and UseShellExecute lets
    /// the shell open a folder path.
    /// </summary>
    [RelayCommand] private void OpenLogDirectory() { Directory.CreateDirectory(_paths.LogsDirectory); Process.Start(new ProcessStartInfo(_paths.LogsDirectory) { UseShellExecute = true }); }
    /// <summary>
    /// The list is refreshed afterwards so removed entries disappear from the view.
    /// </summary>
    [RelayCommand] private void CleanupLogs() { if (!_dialogs.Confirm("清理过期日志", "将删除 30 天前的日志，不会删除当天正在使用的日志。是否继续？", true)) return; _logger.CleanupExpiredLogs(); RefreshLogs(); _notifications.Show("已清理过期日志", NotificationLevel.Success); }
}

namespace TalriVel.Core;

/// <summary>
/// 关闭主窗口时的行为。
/// </summary>
public enum CloseBehavior
{
    /// <summary>
    /// 完全退出。
    /// </summary>
    Exit,

    /// <summary>
    /// 最小化到系统托盘。
    /// </summary>
    MinimizeToTray,

    /// <summary>
    /// 每次关闭时询问。
    /// </summary>
    Ask
}

/// <summary>
/// 应用程序设置。
/// </summary>
public interface IAppSettingsService
{
    bool RestoreLastPageOnStartup { get; set; }

    bool AutoSaveModuleSettings { get; set; }

    /// <summary>
    /// Consulted when the main window closes; Ask defers the choice to the user each time.
    /// </summary>
    CloseBehavior CloseBehavior { get; set; }

    AppearanceMode AppearanceMode { get; set; }

    string DisplayResolution { get; set; }

    string DataStorageDirectory { get; set; }

    /// <summary>
    /// Used when RestoreLastPageOnStartup is enabled to reopen the previous module.
    /// </summary>
    string LastModuleId { get; set; }

    Task LoadAsync();

    /// <summary>
    /// Changes to properties persist only after SaveAsync.
    /// </summary>
    Task SaveAsync();
}

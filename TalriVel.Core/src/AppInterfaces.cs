/*
 * Declares the shell's service contracts and its module-type and notification-level enums; nothing
 * here has a body, only the signatures that implementations and callers share. Modules describe
 * themselves through IToolModule and add their own dependency-injection registrations to an
 * IServiceCollection, IModuleCatalog holds the module list, and INavigationService switches
 * modules by their string Id. Module paths, usage records and navigation are all keyed by that
 * same module id, while sync contributors key records by a category string plus a Guid.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TalriVel.Core;

/// <summary>
/// 详情页内嵌的独立工作区；允许模块保留自有导航结构，但必须暴露稳定宿主标识。
/// </summary>
public interface IEmbeddedWorkspace
{
    string Id { get; }
    string HostModuleId { get; }
    /// <summary>
    /// Typed as object so this contract names no UI type; the host has to cast it to whatever it
    /// displays.
    /// </summary>
    object View { get; }

    /// <summary>激活工作区内部稳定页面标识。</summary>
    void Activate(string pageId);

    /// <summary>工作区请求打印。</summary>
    event EventHandler<WorkspacePrintRequestedEventArgs>? PrintRequested;
}

/// <summary>
/// 实体协作服务。
/// </summary>
public interface IEntityCollaborationService
{
    event EventHandler<EntityCollaborationPresence> PresenceChanged;

    event EventHandler<EntityCollaborationVersion> VersionChanged;

    event EventHandler<string> ConnectionStatusChanged;

    string DeviceId { get; }

    string DeviceName { get; }

    /// <summary>
    /// Returns a long, the same type as the version later passed to UseEditBaseVersionAsync; all
    /// three edit calls name one entity by the entity type string and Guid pair.
    /// </summary>
    Task<long> BeginEditAsync(string entityType, Guid entityId, string displayName, CancellationToken cancellationToken = default);

    Task UseEditBaseVersionAsync(string entityType, Guid entityId, long version, CancellationToken cancellationToken = default);

    Task EndEditAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);
}

/// <summary>
/// 显示对话框。
/// </summary>
public interface IDialogService
{
    void Information(string title, string message);

    /// <summary>
    /// Returns the user's answer; isDangerous defaults to false and details to null, so callers can
    /// omit both.
    /// </summary>
    bool Confirm(string title, string message, bool isDangerous = false, string? details = null);

    void Error(string title, string message, string? details = null);
}

/// <summary>
/// 文件夹选择服务。
/// </summary>
public interface IFolderPickerService
{
    string PickFolder(string title);
}

/// <summary>
/// 日志服务。
/// </summary>
public interface ILogService : IAppLogger
{
    /// <summary>
    /// Adds an Information overload and an Error overload taking the exception on top of
    /// IAppLogger.
    /// </summary>
    void Information(string message);

    void Error(string message, Exception exception);
}

/// <summary>
/// 模块目录。
/// </summary>
public interface IModuleCatalog
{
    IReadOnlyList<IToolModule> Modules { get; }

    void Add(IToolModule module);
}

/// <summary>
/// 数据与模块路径。
/// </summary>
public interface IModulePathService
{
    string GetModuleRoot(string moduleId);

    string GetSoftwareDirectory(string moduleId);

    string GetSourceDirectory(string moduleId);

    string GetDataDirectory(string moduleId);

    string GetDocumentsDirectory(string moduleId);

    string GetBackupDirectory(string moduleId);

    /// <summary>
    /// Unlike the other members keyed by module id, this returns a ModuleIntegrityResult rather
    /// than a path string.
    /// </summary>
    ModuleIntegrityResult CheckIntegrity(string moduleId);
}

/// <summary>
/// 最近使用记录。
/// </summary>
public interface IModuleUsageService
{
    IReadOnlyList<ModuleUsage> Recent { get; }

    Task LoadAsync();

    Task RecordAsync(string moduleId);
}

/// <summary>
/// 导航服务。
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// Plain EventHandler carries no data, so handlers must read CurrentViewModel and CurrentModule
    /// to learn the new state.
    /// </summary>
    event EventHandler CurrentViewChanged;

    object? CurrentViewModel { get; }

    IToolModule? CurrentModule { get; }

    IReadOnlyList<IToolModule> RecentModules { get; }

    /// <summary>
    /// Takes a module Id string, the value IToolModule.Id exposes, rather than a module instance.
    /// </summary>
    void Navigate(string moduleId);
}

/// <summary>
/// 通知消息服务。
/// </summary>
public interface INotificationService
{
    event EventHandler<NotificationMessage> NotificationRaised;

    void Show(string message, NotificationLevel level = NotificationLevel.Information);

    IReadOnlyList<NotificationMessage> History { get; }

    int UnreadCount { get; }

    void MarkAllRead();

    /// <summary>
    /// The only asynchronous member of this contract.
    /// </summary>
    Task ClearHistoryAsync();
}

/// <summary>
/// 主题服务。
/// </summary>
public interface IThemeService
{
    AppearanceMode CurrentMode { get; }

    void Apply(AppearanceMode mode);
}

/// <summary>
/// 软件模块契约。
/// </summary>
public interface IToolModule
{
    string Id { get; }

    string Name { get; }

    string Description { get; }

    string IconKey { get; }

    string Category { get; }

    ModuleType Type { get; }

    Version Version { get; }

    DateOnly LastUpdated { get; }

    int SortOrder { get; }

    /// <summary>
    /// ViewType and ViewModelType are Type objects, not instances, so creating the view and view
    /// model is left to the caller.
    /// </summary>
    Type ViewType { get; }

    Type ViewModelType { get; }

    /// <summary>
    /// Receives the shared IServiceCollection; registrations added here only affect a service
    /// provider built afterwards.
    /// </summary>
    void RegisterServices(IServiceCollection services);
}

/// <summary>
/// 窗口显示分辨率服务。
/// </summary>
public interface IWindowDisplayService
{
    /// <summary>
    /// Takes the resolution as a string, the same type as IAppSettingsService.DisplayResolution.
    /// </summary>
    void Apply(string resolution);
}

/// <summary>
/// 工作区同步数据提供者。
/// </summary>
public interface IWorkspaceSyncContributor
{
    bool CanHandle(string category);

    Task<IReadOnlyList<WorkspaceSyncRecord>> ReadAllAsync();

    Task<string> ReadPayloadAsync(string category, Guid clientId);

    /// <summary>
    /// The isDeleted flag lets one call carry either new payload content or a deletion for the
    /// record named by category and clientId.
    /// </summary>
    Task ApplyAsync(string category, Guid clientId, string payload, bool isDeleted);
}

/// <summary>
/// 模块类型。
/// </summary>
public enum ModuleType
{
    /// <summary>
    /// 外壳内部页面。
    /// </summary>
    Internal,

    /// <summary>
    /// 独立外部软件。
    /// </summary>
    External,

    /// <summary>
    /// 外壳内置页面。
    /// </summary>
    BuiltIn,

    /// <summary>
    /// 核心业务模块。
    /// </summary>
    Core,

    /// <summary>
    /// 本地运行模块。
    /// </summary>
    Local,

    /// <summary>
    /// 本地优先模块。
    /// </summary>
    LocalFirst,

    /// <summary>
    /// 工具模块。
    /// </summary>
    Tool
}

/// <summary>
/// 通知级别。
/// </summary>
public enum NotificationLevel
{
    Information,
    Success,
    Warning,
    Error
}

/*
 * Declares the sync service the menu assistant calls to run manual or automatic syncs, record
 * local menu edits and deletions, and resolve menu and business conflicts, with progress reported
 * through IProgress. Several members have inert defaults so a simpler implementation still works.
 * DeviceId falls back to DeviceName, the stored server version reads as 0, and no latest snapshot
 * or realtime conflict is returned. Setting the edit base and applying a snapshot do nothing, and
 * merging with an in-memory menu returns a failed result carrying a not-supported message.
 */
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public interface IMenuSyncService
{
    string DeviceName { get; }

    /// <summary>
    /// 当前设备标识，用于标记同步操作的来源设备；默认使用设备名称。
    /// </summary>
    string DeviceId => DeviceName;

    Task<MenuSyncDashboard> GetSyncDashboardAsync();

    /// <summary>
    /// The isAutomatic flag lets the same entry point serve both manual and automatic runs;
    /// progress may be null when no caller listens.
    /// </summary>
    Task<MenuSyncResult> SynchronizeAsync(
        IProgress<MenuSyncProgress>? progress = null,
        bool isAutomatic = false,
        CancellationToken cancellationToken = default);

    Task MarkMenuChangedAsync(Guid menuId);

    Task MarkMenuDeletedAsync(Guid menuId);

    Task<MenuSyncResult> ResolveConflictAsync(
        Guid conflictId,
        MenuSyncConflictResolution resolution,
        IProgress<MenuSyncProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<MenuSyncResult> ResolveAllConflictsWithCloudAsync(
        IProgress<MenuSyncProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Business conflicts are resolved without progress reporting, unlike the menu conflict
    /// methods.
    /// </summary>
    Task<MenuSyncResult> ResolveBusinessConflictAsync(
        Guid conflictId,
        MenuSyncConflictResolution resolution,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes text that is already merged instead of picking the local or cloud side.
    /// </summary>
    Task<MenuSyncResult> ResolveBusinessConflictWithPayloadAsync(
        Guid conflictId,
        string mergedPayload,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 每个逻辑菜单只保存一套最新版本；新创建的服务器菜单使用 0 表示编辑基线尚未建立。
    /// </summary>
    Task<long> GetEntityServerVersionAsync(string entityType, Guid entityId)
        => Task.FromResult(0L);

    /// <summary>
    /// The default ignores the version, so implementations that keep no edit baseline need not
    /// override it.
    /// </summary>
    Task UseEntityEditBaseVersionAsync(string entityType, Guid entityId, long serverVersion)
        => Task.CompletedTask;

    /// <summary>
    /// 按菜单 GUID 读取服务器当前唯一最新快照，用于切换菜单时刷新其他设备的编辑。
    /// </summary>
    Task<MenuCloudSnapshot?> GetLatestMenuSnapshotAsync(Guid menuId, CancellationToken cancellationToken = default)
        => Task.FromResult<MenuCloudSnapshot?>(null);

    /// <summary>
    /// 将服务器最新快照应用到当前内存菜单并刷新本地同步基线。
    /// </summary>
    Task ApplyLatestMenuSnapshotAsync(MenuCloudSnapshot snapshot, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// 保存编辑时若发现服务器已有新版本，将当前草稿转入同步冲突队列。
    /// </summary>
    Task<MenuSyncConflict?> RegisterRealtimeMenuConflictAsync(
        MenuRecord localMenu,
        MenuCloudSnapshot cloud,
        CancellationToken cancellationToken = default)
        => Task.FromResult<MenuSyncConflict?>(null);

    /// <summary>
    /// 解决单个冲突时，使用本地编辑页中已经合并好的内存菜单。
    /// 这里不能先保存草稿再把菜单重载出来，否则未保存完成的冲突会从列表中消失。
    /// </summary>
    Task<MenuSyncResult> ResolveConflictWithMenuAsync(
        Guid conflictId,
        MenuRecord mergedMenu,
        IProgress<MenuSyncProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new MenuSyncResult(false, 0, 0, 1, "当前同步服务不支持手动合并。", "", 0, 0));
}

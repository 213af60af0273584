namespace TalriVel.Core;

/// <summary>
/// 通知消息；Id 为无分隔符的 Guid 文本。
/// </summary>
public sealed record NotificationMessage(
    string Id,
    string Message,
    NotificationLevel Level,
    DateTimeOffset CreatedAt,
    bool IsRead);

/// <summary>
/// 模块最近一次打开的记录。
/// </summary>
public sealed record ModuleUsage(string ModuleId, DateTimeOffset LastUsedAt);

/// <summary>
/// 退出参与者的结果；失败时由外壳询问用户是否仍然退出。
/// </summary>
public sealed record AppShutdownResult(bool IsSuccess, string Message, string? ErrorMessage = null)
{
    /// <summary>
    /// Success always leaves ErrorMessage null; Message is set in both outcomes.
    /// </summary>
    public static AppShutdownResult Success(string message) => new(true, message);

    public static AppShutdownResult Failure(string message, string? errorMessage = null) => new(false, message, errorMessage);
}

/// <summary>
/// 工作区打印请求。
/// </summary>
public sealed class WorkspacePrintRequestedEventArgs(IEnumerable<WorkspacePrintPage> pages) : EventArgs
{
    /// <summary>
    /// The sequence is stored as passed; a lazy sequence is re-evaluated on each enumeration, so a
    /// consumer that walks Pages twice should buffer it first.
    /// </summary>
    public IEnumerable<WorkspacePrintPage> Pages { get; } = pages;
}

/// <summary>
/// 其他设备写入实体后的版本通知；删除也以版本通知送达。
/// </summary>
public sealed record EntityCollaborationVersion(
    string EntityType,
    Guid EntityId,
    long Version,
    string UpdatedDevice,
    DateTimeOffset UpdatedAt,
    bool IsDeleted);

/// <summary>
/// 工作区同步触发器：本地业务变更后触发同步、从云端刷新、查询待处理冲突。
/// </summary>
public interface IWorkspaceSyncTrigger
{
    Task NotifyLocalChangeAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);

    Task RefreshFromCloudAsync(CancellationToken cancellationToken = default);

    Task<bool> HasPendingConflictAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);
}

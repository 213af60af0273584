/*
 * Defines the calls the sync code uses to talk to the menu server: a connection check, menu and
 * dish reads and writes, and business record pulls and upserts, each taking the server address per
 * call. Default bodies let simpler or test implementations work without business sync. The unpaged
 * pull returns an empty list, and the upsert faults with a MenuCloudException. The paged pull is
 * emulated: it fetches everything through the unpaged pull, keeps records with UpdatedAt after the
 * cutoff, sorts by UpdatedAt then Id, and slices. For example, skip 100 and take 50 yield the
 * 101st to 150th records in that order.
 */
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public interface IMenuApiClient
{
    /// <summary>
    /// Returns a result rather than throwing when the server answers but its database is not
    /// connected; network and HTTP failures still come back as exceptions in MenuApiClient.
    /// </summary>
    Task<MenuServerConnectionResult> TestConnectionAsync(string apiAddress, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CloudMenuModel>> GetMenusAsync(string apiAddress, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads a different server route than GetMenusAsync; MenuApiClient maps this one to
    /// api/menus/sync instead of api/menus.
    /// </summary>
    Task<IReadOnlyList<CloudMenuModel>> GetMenusForSyncAsync(string apiAddress, CancellationToken cancellationToken = default);
    Task<CloudMenuModel> CreateMenuAsync(string apiAddress, CloudMenuWriteModel menu, CancellationToken cancellationToken = default);
    Task<CloudMenuModel> UpdateMenuAsync(string apiAddress, long id, CloudMenuWriteModel menu, CancellationToken cancellationToken = default);
    /// <summary>
    /// The version and device are sent only when given; MenuApiClient adds them as query
    /// parameters, and a 409 reply surfaces as MenuCloudVersionConflictException.
    /// </summary>
    Task DeleteMenuAsync(string apiAddress, long id, long? expectedVersion = null, string? updatedDevice = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CloudDishModel>> GetDishesAsync(string apiAddress, CancellationToken cancellationToken = default);
    Task<CloudDishModel> CreateDishAsync(string apiAddress, CloudDishWriteModel dish, CancellationToken cancellationToken = default);

    /// <summary>
    /// 拉取云端业务资料，包括已删除的墓碑记录。
    /// </summary>
    Task<IReadOnlyList<CloudBusinessSyncRecord>> GetBusinessSyncRecordsAsync(
        string apiAddress,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<CloudBusinessSyncRecord>>(Array.Empty<CloudBusinessSyncRecord>());

    /// <summary>
    /// 分页查询云端业务资料，避免大同步一次性读取并反序列化全部记录。
    /// </summary>
    Task<IReadOnlyList<CloudBusinessSyncRecord>> GetBusinessSyncRecordsAsync(
        string apiAddress,
        DateTimeOffset? updatedAfter,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
        => GetBusinessSyncRecordsPageFromLegacyClientAsync(apiAddress, updatedAfter, skip, take, cancellationToken);

    /// <summary>
    /// 上传业务资料实体或删除墓碑；版本冲突由服务器以标准 409 表达。
    /// </summary>
    Task<CloudBusinessSyncRecord> UpsertBusinessSyncRecordAsync(
        string apiAddress,
        CloudBusinessSyncWriteModel record,
        CancellationToken cancellationToken = default)
        => Task.FromException<CloudBusinessSyncRecord>(
            new MenuCloudException("当前服务器客户端尚未支持业务资料同步。"));

    /// <summary>
    /// 为仍使用旧拉取接口的轻量客户端或测试实现提供分页语义兼容。
    /// 正式客户端覆盖此方法并移除下载侧 Skip/Take。
    /// </summary>
    private async Task<IReadOnlyList<CloudBusinessSyncRecord>> GetBusinessSyncRecordsPageFromLegacyClientAsync(
        string apiAddress,
        DateTimeOffset? updatedAfter,
        int skip,
        int take,
        CancellationToken cancellationToken)
        => (await GetBusinessSyncRecordsAsync(apiAddress, cancellationToken))
            .Where(record => updatedAfter is null || record.UpdatedAt > updatedAfter.Value)
            .OrderBy(record => record.UpdatedAt)
            .ThenBy(record => record.Id)
            .Skip(skip)
            .Take(take)
            .ToList();
}

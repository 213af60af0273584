/*
 * Sends menu, dish, health and business sync requests to the server as JSON over HTTP and turns
 * every failure into a MenuCloudException with a readable message. Each public call builds an
 * absolute URI from the configured address, then goes through SendAsync or
 * SendWithoutResponseAsync. These try the request once and retry once on a fallback address when
 * the transport fails, then check the status code and deserialize the body. Caller cancellation
 * passes through unchanged, while an HttpClient timeout becomes a timeout message. All calls share
 * one HttpClient, which this class disposes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>
/// Menu 服务器 HTTP/JSON 客户端，只负责客户端和服务器之间的数据传输。
/// </summary>
public sealed class MenuApiClient : IMenuApiClient, IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, for both request bodies and
    /// responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly IAppLogger _logger;

    /// <summary>
    /// Creates its own HttpClient; Dispose releases it.
    /// </summary>
    public MenuApiClient(IAppLogger logger) : this(logger, new HttpClient())
    {
    }

    /// <summary>
    /// The Timeout is set on the given client, so pass one that has not sent a request yet, since
    /// HttpClient rejects timeout changes after its first request. An injected client is also
    /// disposed by Dispose.
    /// </summary>
    public MenuApiClient(IAppLogger logger, HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
        _httpClient.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<MenuServerConnectionResult> TestConnectionAsync(
        string apiAddress,
        CancellationToken cancellationToken = default)
    {
        var health = await SendAsync<HealthResponse>(
            HttpMethod.Get,
            BuildUri(apiAddress, "api/health"),
            null,
            cancellationToken);

        // Running needs both an ok status and a connected database; status "ok" with database
        // "down" gives running false and the database warning text.
        var databaseConnected = string.Equals(health.Database, "connected", StringComparison.OrdinalIgnoreCase);
        var running = string.Equals(health.Status, "ok", StringComparison.OrdinalIgnoreCase) && databaseConnected;

        return new MenuServerConnectionResult(
            running,
            databaseConnected,
            string.IsNullOrWhiteSpace(health.Version) ? "未知" : health.Version,
            databaseConnected ? "服务器正常，数据库正常" : "服务器可访问，但数据库未连接");
    }

    public Task<IReadOnlyList<CloudMenuModel>> GetMenusAsync(string apiAddress, CancellationToken cancellationToken = default)
        => GetListAsync<CloudMenuModel>(apiAddress, "api/menus", cancellationToken);

    public Task<IReadOnlyList<CloudMenuModel>> GetMenusForSyncAsync(
        string apiAddress,
        CancellationToken cancellationToken = default)
        => GetListAsync<CloudMenuModel>(apiAddress, "api/menus/sync", cancellationToken);

    public Task<CloudMenuModel> CreateMenuAsync(
        string apiAddress,
        CloudMenuWriteModel menu,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudMenuModel>(HttpMethod.Post, BuildUri(apiAddress, "api/menus"), menu, cancellationToken);

    public Task<CloudMenuModel> UpdateMenuAsync(
        string apiAddress,
        long id,
        CloudMenuWriteModel menu,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudMenuModel>(
            HttpMethod.Put,
            BuildUri(apiAddress, $"api/menus/{id}"),
            menu,
            cancellationToken);

    public Task DeleteMenuAsync(
        string apiAddress,
        long id,
        long? expectedVersion = null,
        string? updatedDevice = null,
        CancellationToken cancellationToken = default)
    {
        // With expectedVersion 5 and device "Front Desk" this builds
        // "?expectedVersion=5&updatedDevice=Front%20Desk"; with neither set the query is empty.
        var queryParts = new List<string>();
        if (expectedVersion.HasValue)
        {
            queryParts.Add($"expectedVersion={expectedVersion.Value}");
        }

        if (!string.IsNullOrWhiteSpace(updatedDevice))
        {
            queryParts.Add($"updatedDevice={Uri.EscapeDataString(updatedDevice)}");
        }

        var query = queryParts.Count == 0 ? string.Empty : "?" + string.Join("&", queryParts);
        return SendWithoutResponseAsync(
            HttpMethod.Delete,
            BuildUri(apiAddress, $"api/menus/{id}{query}"),
            cancellationToken);
    }

    public Task<IReadOnlyList<CloudDishModel>> GetDishesAsync(
        string apiAddress,
        CancellationToken cancellationToken = default)
        => GetListAsync<CloudDishModel>(apiAddress, "api/dishes", cancellationToken);

    public Task<CloudDishModel> CreateDishAsync(
        string apiAddress,
        CloudDishWriteModel dish,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudDishModel>(HttpMethod.Post, BuildUri(apiAddress, "api/dishes"), dish, cancellationToken);

    public Task<IReadOnlyList<CloudBusinessSyncRecord>> GetBusinessSyncRecordsAsync(
        string apiAddress,
        CancellationToken cancellationToken = default)
        => GetListAsync<CloudBusinessSyncRecord>(apiAddress, "api/business-sync", cancellationToken);

    public Task<IReadOnlyList<CloudBusinessSyncRecord>> GetBusinessSyncRecordsAsync(
        string apiAddress,
        DateTimeOffset? updatedAfter,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // The cutoff is converted to UTC and written in round-trip "O" format, then escaped so its
        // colons and "+" survive in the query string.
        var query = $"skip={skip}&take={take}";
        if (updatedAfter is not null)
        {
            query += "&updatedAfter=" + Uri.EscapeDataString(
                updatedAfter.Value.ToUniversalTime().ToString("O"));
        }

        return GetListAsync<CloudBusinessSyncRecord>(apiAddress, $"api/business-sync?{query}", cancellationToken);
    }

    public Task<CloudBusinessSyncRecord> UpsertBusinessSyncRecordAsync(
        string apiAddress,
        CloudBusinessSyncWriteModel record,
        CancellationToken cancellationToken = default)
        => SendAsync<CloudBusinessSyncRecord>(
            HttpMethod.Put,
            BuildUri(apiAddress, "api/business-sync"),
            record,
            cancellationToken);

    /// <summary>
    /// The server must return a JSON array; a literal null body becomes a MenuCloudException in
    /// SendAsync.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetListAsync<T>(
        string apiAddress,
        string path,
        CancellationToken cancellationToken)
        => await SendAsync<List<T>>(HttpMethod.Get, BuildUri(apiAddress, path), null, cancellationToken);

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        Uri uri,
        object? body,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendWithTransportFallbackAsync(method, uri, body, cancellationToken);
            // Status is checked before reading the body, so error responses never reach the JSON
            // deserializer.
            await EnsureSuccessAsync(response, response.RequestMessage?.RequestUri ?? uri, cancellationToken);
            var result = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
            // A body of JSON null deserializes to null and is reported as a bad format.
            return result ?? throw new MenuCloudException("服务器返回的数据格式不正确。");
        }
        catch (MenuCloudException exception)
        {
            LogFailure(uri, exception);
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            LogFailure(uri, exception);
            throw new MenuCloudException("服务器连接超时，请检查网络或服务器状态。", exception);
        }
        catch (HttpRequestException exception)
        {
            LogFailure(uri, exception);
            throw new MenuCloudException("服务器连接失败，请检查网络或服务器状态。", exception);
        }
        catch (JsonException exception)
        {
            LogFailure(uri, exception);
            throw new MenuCloudException("服务器返回的数据无法读取，请检查服务器版本。", exception);
        }
    }

    /// <summary>
    /// Same error mapping as SendAsync, minus the JSON case because no body is read.
    /// </summary>
    private async Task SendWithoutResponseAsync(HttpMethod method, Uri uri, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendWithTransportFallbackAsync(method, uri, null, cancellationToken);
            await EnsureSuccessAsync(response, response.RequestMessage?.RequestUri ?? uri, cancellationToken);
        }
        catch (MenuCloudException exception)
        {
            LogFailure(uri, exception);
            throw;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            LogFailure(uri, exception);
            throw new MenuCloudException("服务器连接超时，请检查网络或服务器状态。", exception);
        }
        catch (HttpRequestException exception)
        {
            LogFailure(uri, exception);
            throw new MenuCloudException("服务器连接失败，请检查网络或服务器状态。", exception);
        }
    }

    /// <summary>
    /// Retries only once and only for transport failures when a fallback URI can be made; a second
    /// failure propagates to the caller's error mapping.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithTransportFallbackAsync(
        HttpMethod method,
        Uri uri,
        object? body,
        CancellationToken cancellationToken)
    {
        try
        {
            return await SendOnceAsync(method, uri, body, cancellationToken);
        }
        catch (Exception exception)
            when (IsTransportFailure(exception, cancellationToken) &&
                  ProductionServerTransportFallback.TryCreate(uri, out var fallbackUri))
        {
            _logger.Log(
                AppLogLevel.Warning,
                "MenuAssistant",
                "CloudTransportFallback",
                $"正式域名连接异常，改用服务器 IP 重试：{method} {fallbackUri.AbsolutePath}。");
            // A fresh request message is built for the retry, as HttpClient will not send the same
            // message twice.
            return await SendOnceAsync(method, fallbackUri, body, cancellationToken);
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(
        HttpMethod method,
        Uri uri,
        object? body,
        CancellationToken cancellationToken)
    {
        // The request is disposed after sending, but the response is returned undisposed; the
        // caller's using statement owns it.
        using var request = new HttpRequestMessage(method, uri);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        _logger.Log(AppLogLevel.Debug, "MenuAssistant", "CloudRequest", $"{method} {uri}");
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// HttpRequestException counts as a transport failure, and so does a cancellation whose token
    /// was not cancelled, which is how an HttpClient timeout appears.
    /// </summary>
    private static bool IsTransportFailure(Exception exception, CancellationToken cancellationToken)
        => exception is HttpRequestException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// Reads the error body and appends up to 300 characters of it after a status-specific prefix.
    /// A 409 throws the version conflict exception so sync code can treat it apart from other
    /// failures.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        Uri uri,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var detail = await response.Content.ReadAsStringAsync(cancellationToken);
        var prefix = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "服务器拒绝访问，请检查登录或授权配置。",
            HttpStatusCode.NotFound => "云端数据不存在或已被删除。",
            HttpStatusCode.Conflict => "云端菜单已被其他设备修改，已转入冲突处理。",
            _ => $"云端服务返回错误（HTTP {(int)response.StatusCode}）。"
        };

        var message = string.IsNullOrWhiteSpace(detail)
            ? prefix
            : $"{prefix} {TruncateMessage(detail)}";

        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new MenuCloudVersionConflictException(message);
        }

        throw new MenuCloudException(message);
    }

    private static Uri BuildUri(string apiAddress, string path)
    {
        if (!Uri.TryCreate(apiAddress?.Trim(), UriKind.Absolute, out var baseUri)
            || baseUri.Scheme is not ("http" or "https"))
        {
            throw new MenuCloudException("服务器地址无效，请填写完整的 HTTP 或 HTTPS 地址。");
        }

        var normalizedBase = new Uri(baseUri.ToString().TrimEnd('/') + "/");
        return new Uri(normalizedBase, path.TrimStart('/'));
    }

    /// <summary>
    /// Keeps server error text short; a 500-character body becomes its first 300 characters.
    /// </summary>
    internal static string TruncateMessage(string value)
        => value.Length <= 300 ? value : value[..300];

    /// <summary>
    /// Logs the address passed to the send method, not the fallback address, if one was tried.
    /// </summary>
    private void LogFailure(Uri uri, Exception exception)
    {
        _logger.Log(AppLogLevel.Error, "MenuAssistant", "CloudRequest", $"请求失败：{uri}", exception);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Missing fields stay empty, so TestConnectionAsync treats the server as not running and
    /// reports the version as "未知".
    /// </summary>
    private sealed class HealthResponse
    {
        public string Status { get; set; } = string.Empty;
        public string Database { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }
}

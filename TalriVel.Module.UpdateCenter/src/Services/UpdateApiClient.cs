/*
 * Asks an update server over HTTP whether a newer release exists and fetches details of a given
 * release, reading each answer as JSON. Each call first checks the server address and then builds
 * a query URL with escaped parameters. Any failure is logged as a warning and rethrown to the
 * caller. The client either creates its own HttpClient with a 15-second timeout, which Dispose
 * releases, or uses one passed in, which it leaves to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.UpdateCenter.Models;

namespace TalriVel.Module.UpdateCenter.Services;

public sealed class UpdateApiClient : IUpdateApiClient, IDisposable
{
    private readonly IAppLogger _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when this instance created the HttpClient, so Dispose never disposes a client that
    /// was passed in.
    /// </summary>
    private readonly bool _ownsClient;

    public UpdateApiClient(IAppLogger logger) : this(logger,
        new HttpClient { Timeout = TimeSpan.FromSeconds(15) }, true)
    {
    }

    public UpdateApiClient(IAppLogger logger, HttpClient httpClient) : this(logger, httpClient, false)
    {
    }

    private UpdateApiClient(IAppLogger logger, HttpClient httpClient, bool ownsClient)
    {
        _logger = logger;
        _httpClient = httpClient;
        _ownsClient = ownsClient;
    }

    public async Task<UpdateCheckResult> CheckAsync(string apiAddress, string softwareName, string currentVersion,
        CancellationToken cancellationToken = default)
    {
        var root = ValidateRoot(apiAddress);
        var endpoint = new Uri(root, $"api/update/check?softwareName={Uri.EscapeDataString(softwareName)}&currentVersion={Uri.EscapeDataString(currentVersion)}");
        try
        {
            using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
            response.EnsureSuccessStatusCode();
            // A JSON body of null becomes a JsonException, so callers get either a result or an
            // exception.
            return await response.Content.ReadFromJsonAsync<UpdateCheckResult>(cancellationToken)
                ?? throw new JsonException("更新服务器返回了空数据。");
        }
        catch (Exception exception)
        {
            _logger.Log(AppLogLevel.Warning, "UpdateCenter", "Check", "Update check failed.", exception);
            throw;
        }
    }

    public async Task<SoftwareVersionInfo> GetVersionAsync(string apiAddress, string softwareName,
        string version, CancellationToken cancellationToken = default)
    {
        var endpoint = new Uri(ValidateRoot(apiAddress), $"api/update/version?softwareName={Uri.EscapeDataString(softwareName)}&version={Uri.EscapeDataString(version)}");
        try
        {
            using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<SoftwareVersionInfo>(cancellationToken)
                ?? throw new JsonException("更新服务器返回了空数据。");
        }
        catch (Exception exception)
        {
            _logger.Log(AppLogLevel.Warning, "UpdateCenter", "Version", $"Unable to read release v{version}.", exception);
            throw;
        }
    }

    private static Uri ValidateRoot(string apiAddress)
    {
        if (!Uri.TryCreate(apiAddress.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var root) ||
            root.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException("服务器地址必须是有效的 HTTP 或 HTTPS 地址。");
        }
        return root;
    }

    public void Dispose()
    {
        if (_ownsClient) _httpClient.Dispose();
    }
}

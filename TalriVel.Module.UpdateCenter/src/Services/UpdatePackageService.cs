/*
 * Manages update packages in a staging folder. PrepareAsync streams a release into a .part file,
 * verifies it and renames it to the final .zip. The listing, summary and cleanup methods classify
 * whatever package files sit in Packages against the running version and the last successful
 * install. GetStorageSummaryAsync and CleanupAsync both rebuild that listing through
 * GetStagedPackagesAsync, so they share one rule: only Available packages are kept. The version is
 * written into each file name and parsed back out when listing.
 */
using System.Security.Cryptography;
using TalriVel.Core;
using TalriVel.Module.UpdateCenter.Models;

namespace TalriVel.Module.UpdateCenter.Services;

/// <summary>
/// Downloads a release into StagingDirectory/Packages, checks its size and SHA-256 against the
/// values the update server gave, and names the "before-v&lt;old&gt;.zip" backup that DorriVia writes
/// (and prunes) in StagingDirectory/Backups. Disposes the HttpClient only when it created it.
/// </summary>
public sealed class UpdatePackageService : IUpdatePackageService, IDisposable
{
    private const string PackagePrefix = "TalriVel-v";
    private const string PartialSuffix = ".part";
    private readonly IAppLogger _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the public one-argument constructor created the client; a client passed in
    /// stays the caller's to dispose.
    /// </summary>
    private readonly bool _ownsClient;

    public UpdatePackageService(IAppLogger logger) : this(logger, new HttpClient(), Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalriVel", "UpdateStaging"), true)
    {
    }

    public UpdatePackageService(IAppLogger logger, HttpClient httpClient, string stagingDirectory)
        : this(logger, httpClient, stagingDirectory, false)
    {
    }

    private UpdatePackageService(IAppLogger logger, HttpClient httpClient, string stagingDirectory, bool ownsClient)
    {
        _logger = logger;
        _httpClient = httpClient;
        _ownsClient = ownsClient;
        // Made absolute once, so the listed paths and the returned package and backup paths do not
        // shift with the current directory.
        StagingDirectory = Path.GetFullPath(stagingDirectory);
    }

    public string StagingDirectory { get; }
    private string PackagesDirectory => Path.Combine(StagingDirectory, "Packages");
    private string BackupsDirectory => Path.Combine(StagingDirectory, "Backups");

    public async Task<PreparedUpdate> PrepareAsync(UpdateCheckResult release, string currentVersion,
        IProgress<UpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // DorriVia checks the package against this value again, so without it nothing can be installed.
        if (release.Sha256 is not { Length: 64 } expectedHash)
            throw new InvalidDataException("更新服务器未提供有效的 SHA256 校验值。");
        Directory.CreateDirectory(PackagesDirectory);
        Directory.CreateDirectory(BackupsDirectory);
        // LatestVersion goes into the name unchanged. For example, 1.4.0 gives the prefix plus
        // "1.4.0.zip", and the download first lands at that name plus ".part".
        var packagePath = Path.Combine(PackagesDirectory, $"{PackagePrefix}{release.LatestVersion}.zip");
        var partialPath = packagePath + PartialSuffix;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk chunk by chunk instead of buffered in memory.
            using var response = await _httpClient.GetAsync(new Uri(release.DownloadUrl),
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Falls back to the server's FileSize when Content-Length is missing. When both are
            // missing, total is null and Percentage stays 0.
            var total = response.Content.Headers.ContentLength ?? release.FileSize;
            long received = 0;
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(partialPath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    progress?.Report(new UpdateDownloadProgress(UpdatePackageState.Downloading, received, total));
                }
            }

            // The output stream was closed when its using block ended, so the file can be reopened
            // for hashing. Progress was reported once per chunk read.
            progress?.Report(new UpdateDownloadProgress(UpdatePackageState.Verifying, received, total));
            // The size is checked only when the server gave one. The InvalidDataException thrown
            // here is shown by the view model as a verification failure.
            if (release.FileSize is { } expectedSize && received != expectedSize)
                throw new InvalidDataException($"更新包大小不符：应为 {expectedSize} 字节，实际 {received} 字节。");
            string actualHash;
            await using (var stream = File.OpenRead(partialPath))
                actualHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
            // Compared ignoring case, so an uppercase hash from the server still matches. The
            // lowercase actualHash is the value returned.
            if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包 SHA256 校验失败。");

            // Only a verified package gets its final name, so a listed .zip is always a checked one.
            File.Move(partialPath, packagePath, true);
            progress?.Report(new UpdateDownloadProgress(UpdatePackageState.VerificationSucceeded, received, total));
            _logger.Log(AppLogLevel.Information, "UpdateCenter", "Prepare",
                $"Package v{release.LatestVersion} downloaded and verified ({received} bytes).");
            // The backup name carries the version being replaced; for example, currentVersion
            // 1.3.2 gives Backups/before-v1.3.2.zip. Nothing is written there by this method.
            return new PreparedUpdate(release.LatestVersion, packagePath,
                Path.Combine(BackupsDirectory, $"before-v{currentVersion}.zip"), actualHash, received);
        }
        catch (Exception exception)
        {
            // A refused or interrupted download leaves nothing behind.
            if (File.Exists(partialPath)) File.Delete(partialPath);
            _logger.Log(AppLogLevel.Warning, "UpdateCenter", "Prepare",
                $"Unable to prepare package v{release.LatestVersion}.", exception);
            // Rethrown unchanged, so callers see size, hash and HTTP errors by their own exception
            // types.
            throw;
        }
    }

    public Task<IReadOnlyList<StagedUpdatePackage>> GetStagedPackagesAsync(string? currentVersion = null,
        string? latestSuccessfulVersion = null)
    {
        // Packages is created only by PrepareAsync, so a missing folder means nothing has been
        // downloaded.
        if (!Directory.Exists(PackagesDirectory))
            return Task.FromResult<IReadOnlyList<StagedUpdatePackage>>(Array.Empty<StagedUpdatePackage>());
        IReadOnlyList<StagedUpdatePackage> packages = new DirectoryInfo(PackagesDirectory)
            .EnumerateFiles($"{PackagePrefix}*", SearchOption.TopDirectoryOnly)
            .Where(file => file.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                           || file.Name.EndsWith(".zip" + PartialSuffix, StringComparison.OrdinalIgnoreCase))
            .Select(file =>
            {
                var isPartial = file.Name.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase);
                // Strips the prefix and the ".zip" or ".zip.part" ending, so the prefix plus
                // "1.4.0.zip.part" gives version 1.4.0.
                var version = file.Name[PackagePrefix.Length..^(isPartial ? ".zip.part".Length : ".zip".Length)];
                // Unfinished .part files are marked VerificationFailed without being classified,
                // which puts them among the cleanable packages. The newest file comes first.
                return new StagedUpdatePackage(file.FullName, file.Name, version, file.Length,
                    new DateTimeOffset(file.LastWriteTime),
                    isPartial ? UpdatePackageAvailability.VerificationFailed
                        : Classify(version, currentVersion, latestSuccessfulVersion));
            })
            .OrderByDescending(x => x.DownloadedAt)
            .ToList();
        // The listing is built synchronously and returned as a completed task.
        return Task.FromResult(packages);
    }

    public async Task<UpdateStorageSummary> GetStorageSummaryAsync(string? currentVersion = null,
        string? latestSuccessfulVersion = null)
    {
        var packages = await GetStagedPackagesAsync(currentVersion, latestSuccessfulVersion);
        // Cleanable means anything not Available, the same test CleanupAsync uses when deleting.
        var cleanable = packages.Where(x => x.Availability != UpdatePackageAvailability.Available).ToList();
        return new UpdateStorageSummary(packages.Count, packages.Sum(x => x.FileSize), cleanable.Count,
            cleanable.Sum(x => x.FileSize));
    }

    /// <summary>
    /// Deletes installed, outdated and unfinished packages; packages still waiting to be installed stay.
    /// </summary>
    public async Task<UpdateCleanupResult> CleanupAsync(string? currentVersion = null, string? latestSuccessfulVersion = null)
    {
        var deleted = 0;
        long freed = 0;
        foreach (var package in (await GetStagedPackagesAsync(currentVersion, latestSuccessfulVersion))
                 .Where(x => x.Availability != UpdatePackageAvailability.Available))
        {
            // A file that cannot be deleted is logged and skipped so the rest are still removed.
            // Only deleted files count towards the result.
            try
            {
                File.Delete(package.FilePath);
                deleted++;
                freed += package.FileSize;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.Log(AppLogLevel.Warning, "UpdateCenter", "Cleanup", $"Unable to delete {package.FilePath}.", exception);
            }
        }
        return new UpdateCleanupResult(deleted, freed);
    }

    public Task DeleteStagedPackageAsync(string filePath)
    {
        // Errors are not caught here; the view model reports them.
        File.Delete(filePath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The running or last installed version counts as installed, an older one as outdated; a version
    /// that cannot be compared stays available.
    /// </summary>
    private static UpdatePackageAvailability Classify(string version, string? currentVersion, string? latestSuccessfulVersion)
    {
        var parsed = ParseVersion(version);
        if (parsed is null) return UpdatePackageAvailability.Available;
        // Both sides are normalised, so v1.4 equals 1.4.0. A null or unparsable current or last
        // version simply never matches.
        if (parsed == ParseVersion(currentVersion) || parsed == ParseVersion(latestSuccessfulVersion))
            return UpdatePackageAvailability.Installed;
        // Only a version older than the running one is outdated. With 1.4.0 running, 1.3.9 is
        // Deprecated and 1.5.0 stays Available.
        return ParseVersion(currentVersion) is { } current && parsed < current
            ? UpdatePackageAvailability.Deprecated
            : UpdatePackageAvailability.Available;
    }

    private static Version? ParseVersion(string? value)
        => Version.TryParse(value?.Trim().TrimStart('v', 'V'), out var version)
            ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0))
            : null;

    public void Dispose()
    {
        if (_ownsClient) _httpClient.Dispose();
    }
}

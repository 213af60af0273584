// Stand-in update server (see Program.cs): routes and the release folder reader.
using System.Security.Cryptography;
using System.Text.Json;

namespace TalriVel.Stubs.UpdateServer;

public static class UpdateServerApp
{
    /// <summary>
    /// Builds the server; the caller starts it. Arguments: --urls (tests pass http://127.0.0.1:0) and
    /// --packages, the release folder (default ./packages).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var folder = new ReleaseFolder(Path.GetFullPath(builder.Configuration["packages"] ?? "packages"));
        var app = builder.Build();

        app.MapGet("api/update/check", (HttpRequest request, string? softwareName, string? currentVersion) =>
        {
            var latest = folder.Releases(softwareName).LastOrDefault();
            if (latest is null) return Results.NotFound(new { message = $"没有 {softwareName} 的发布版本。" });
            var current = ReleaseFolder.ParseVersion(currentVersion);
            return Results.Json(new
            {
                latestVersion = latest.Version,
                currentVersion,
                hasUpdate = current is null || ReleaseFolder.ParseVersion(latest.Version) > current,
                releaseNotes = latest.ReleaseNotes,
                releaseDate = latest.ReleaseDate,
                downloadUrl = DownloadUrl(request, latest),
                minimumVersion = latest.MinimumVersion,
                isMandatory = latest.IsMandatory,
                fileSize = latest.FileSize,
                sha256 = latest.Sha256
            });
        });

        app.MapGet("api/update/version", (HttpRequest request, string? softwareName, string? version) =>
        {
            var wanted = ReleaseFolder.ParseVersion(version);
            var release = folder.Releases(softwareName).FirstOrDefault(x => ReleaseFolder.ParseVersion(x.Version) == wanted);
            if (release is null) return Results.NotFound(new { message = $"没有版本 {version}。" });
            return Results.Json(new
            {
                id = release.Id,
                softwareName = release.SoftwareName,
                version = release.Version,
                releaseDate = release.ReleaseDate,
                releaseNotes = release.ReleaseNotes,
                downloadUrl = DownloadUrl(request, release),
                minimumVersion = release.MinimumVersion,
                isMandatory = release.IsMandatory,
                createdAt = release.CreatedAt,
                fileSize = release.FileSize,
                sha256 = release.Sha256
            });
        });

        // Only a zip named by a release is served, so no other file of the machine can be asked for.
        app.MapGet("api/update/download/{fileName}", (string fileName) =>
            folder.Releases(null, allSoftware: true).FirstOrDefault(x => x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)) is { } release
                ? Results.File(release.FilePath, "application/zip", release.FileName)
                : Results.NotFound());
        return app;
    }

    private static string DownloadUrl(HttpRequest request, Release release)
        => $"{request.Scheme}://{request.Host}/api/update/download/{Uri.EscapeDataString(release.FileName)}";
}

public sealed record Release(
    long Id, string SoftwareName, string Version, string FileName, string FilePath, long FileSize, string Sha256,
    string ReleaseNotes, DateTimeOffset ReleaseDate, string MinimumVersion, bool IsMandatory, DateTimeOffset CreatedAt);

/// <summary>One entry of releases.json; every field but file is optional.</summary>
public sealed record ReleaseEntry(
    string File, string? Version, string? SoftwareName, string? ReleaseNotes, DateTimeOffset? ReleaseDate,
    string? MinimumVersion, bool IsMandatory);

public sealed class ReleaseFolder(string path)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Releases of one product (default TalriVel), oldest version first.</summary>
    public IReadOnlyList<Release> Releases(string? softwareName, bool allSoftware = false)
    {
        if (!Directory.Exists(path)) return [];
        var manifest = Path.Combine(path, "releases.json");
        var entries = File.Exists(manifest)
            ? JsonSerializer.Deserialize<List<ReleaseEntry>>(File.ReadAllText(manifest), JsonOptions) ?? []
            : [];
        // A zip the manifest does not name is still a release, with its version taken from the file name.
        foreach (var zip in Directory.EnumerateFiles(path, "*.zip").Select(Path.GetFileName))
        {
            if (!entries.Any(x => x.File.Equals(zip, StringComparison.OrdinalIgnoreCase)))
                entries.Add(new ReleaseEntry(zip!, null, null, null, null, null, false));
        }

        return entries
            .Where(x => File.Exists(Path.Combine(path, x.File)))
            .Select(x => (Entry: x, Version: x.Version ?? VersionFromFileName(x.File)))
            .Where(x => ParseVersion(x.Version) is not null)
            .Where(x => allSoftware || (x.Entry.SoftwareName ?? "TalriVel").Equals(
                string.IsNullOrWhiteSpace(softwareName) ? "TalriVel" : softwareName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => ParseVersion(x.Version))
            .Select((x, index) => ToRelease(index + 1, x.Entry, x.Version))
            .ToList();
    }

    private Release ToRelease(long id, ReleaseEntry entry, string version)
    {
        var file = new FileInfo(Path.Combine(path, entry.File));
        string sha256;
        using (var stream = file.OpenRead()) sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        var written = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
        return new Release(id, entry.SoftwareName ?? "TalriVel", version, file.Name, file.FullName, file.Length, sha256,
            entry.ReleaseNotes ?? string.Empty, entry.ReleaseDate ?? written, entry.MinimumVersion ?? "0.0.0",
            entry.IsMandatory, written);
    }

    /// <summary>"TalriVel-1.5.0.zip" or "TalriVel-v1.5.0.zip" → "1.5.0".</summary>
    private static string VersionFromFileName(string fileName)
        => Path.GetFileNameWithoutExtension(fileName).Split('-', '_').Last().TrimStart('v', 'V');

    /// <summary>Three-part version ("1.4" equals "1.4.0"); null when the text is no version.</summary>
    public static Version? ParseVersion(string? value)
        => Version.TryParse(value?.Trim().TrimStart('v', 'V'), out var version)
            ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0))
            : null;
}

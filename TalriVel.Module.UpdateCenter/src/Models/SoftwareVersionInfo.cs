using System;

namespace TalriVel.Module.UpdateCenter.Models;

/// <summary>
/// 소프트웨어별 최신 버전 상세입니다.
/// </summary>
public sealed record SoftwareVersionInfo(
    long Id,
    string SoftwareName,
    string Version,
    DateTimeOffset ReleaseDate,
    string ReleaseNotes,
    string DownloadUrl,
    string MinimumVersion,
    bool IsMandatory,
    DateTimeOffset CreatedAt,
    long? FileSize,
    string? Sha256);

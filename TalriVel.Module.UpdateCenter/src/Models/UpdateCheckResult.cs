using System;

namespace TalriVel.Module.UpdateCenter.Models;

/// <summary>
/// 최신 버전 확인 결과를 화면용 모델로 고정합니다.
/// </summary>
public sealed record UpdateCheckResult(
    string LatestVersion,
    string CurrentVersion,
    bool HasUpdate,
    string ReleaseNotes,
    DateTimeOffset ReleaseDate,
    string DownloadUrl,
    string MinimumVersion,
    bool IsMandatory,
    long? FileSize,
    string? Sha256);

using System;

namespace DorriVia;

/// <summary>
/// 更新処理の結果定義。
/// DurationMilliseconds / Sha256 / UpdaterLog は既定値付き。
/// </summary>
public sealed record UpdateResult(
    string HistoryId,
    DateTimeOffset UpdatedAt,
    string OldVersion,
    string NewVersion,
    int UpdatedFileCount,
    string BackupPath,
    bool Success,
    string Result,
    string ErrorMessage,
    long DurationMilliseconds = 0,
    string Sha256 = "",
    string UpdaterLog = "");

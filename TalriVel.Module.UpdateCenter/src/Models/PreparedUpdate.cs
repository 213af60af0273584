namespace TalriVel.Module.UpdateCenter.Models;

/// <summary>
/// 무결성 검증과 백업이 끝나 재시작 단계로 넘어갈 준비가 끝난 업데이트입니다.
/// </summary>
public sealed record PreparedUpdate(
    string Version,
    string PackagePath,
    string BackupPath,
    string Sha256,
    long FileSize);

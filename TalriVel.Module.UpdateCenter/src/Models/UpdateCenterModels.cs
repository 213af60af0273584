/*
 * Holds the update-center settings, whose API address defaults to a local port, plus enums for a
 * package's lifecycle, its availability and the outcome of an update history entry.
 */
namespace TalriVel.Module.UpdateCenter.Models;

public sealed class UpdateCenterSettings
{
    public string ApiAddress { get; set; } = "http://localhost:8090";
}

public enum UpdatePackageState
{
    NotDownloaded,
    Downloading,
    Downloaded,
    Verifying,
    VerificationSucceeded,
    VerificationFailed,
    WaitingForInstall,
    Installed,
    Failed
}

public enum UpdatePackageAvailability
{
    Available,
    Installed,
    Deprecated,
    VerificationFailed
}

public enum UpdateHistoryStatus
{
    Success,
    Failed,
    RolledBack,
    UserCancelled,
    Pending
}

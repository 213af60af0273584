/*
 * Reports one sync run's outcome; the error text and the added and updated counts may be omitted.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record MenuSyncResult(
    bool IsSuccess,
    int UploadedCount,
    int DownloadedCount,
    int ConflictCount,
    string Message,
    string ErrorMessage = "",
    int AddedCount = 0,
    int UpdatedCount = 0);

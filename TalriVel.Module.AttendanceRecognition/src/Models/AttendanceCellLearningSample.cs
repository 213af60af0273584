/*
 * Immutable value record for one attendance cell image, its recognized status and its optional
 * correction data.
 */
namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>
/// Omitted trailing arguments leave FinalStatus and CorrectedAt null and the counts and ErrorScore
/// zero.
/// </summary>
public sealed record AttendanceCellLearningSample(
    Guid Id,
    DateTimeOffset CreatedAt,
    Guid TemplateId,
    string SourcePath,
    int SourceRow,
    int Day,
    string ImagePath,
    string AiStatus,
    string? FinalStatus = null,
    DateTimeOffset? CorrectedAt = null,
    int ConfirmationCount = 0,
    int CorrectionCount = 0,
    double ErrorScore = 0);

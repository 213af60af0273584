/*
 * Immutable per-template summary of recognition, confirmation, automatic and correction counts,
 * with baseline and current accuracy.
 */
namespace TalriVel.Module.AttendanceRecognition.Models;

public sealed record AttendanceLearningReport(
    Guid TemplateId,
    int RecognitionCount,
    int ConfirmedCount,
    int AutomaticCount,
    int CorrectionCount,
    double BaselineAccuracy,
    double CurrentAccuracy);

/*
 * Pairs a learning sample with a similarity score, with an optional suggested status and
 * confidence.
 */
namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>
/// When omitted, CandidateCount is one and Confidence is zero.
/// </summary>
public sealed record AttendanceLearningMatch(
    AttendanceCellLearningSample Sample,
    double Similarity,
    string? SuggestedStatus = null,
    double Confidence = 0,
    int CandidateCount = 1);

/*
 * Carries one recognized cell's status, confidence and OCR text.
 */
namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>Structured cell semantics.</summary>
public sealed record AttendanceCellInterpretation(string Status, double Confidence, string OcrText)
{
    /// <summary>
    /// A confidence of exactly 0.75 passes, while 0.74 needs review.
    /// </summary>
    public bool RequiresReview => Confidence < 0.75;
}

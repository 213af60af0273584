/*
 * Rule-based cell classifier that looks only at the byte count: empty input is Blank at confidence
 * 1, and any other input is Uncertain at 0.2.
 */
namespace TalriVel.Module.AttendanceRecognition.Services;

public sealed class RuleAttendanceCellClassifier : IAttendanceCellClassifier
{
    public Models.AttendanceCellPrediction Predict(byte[] cellImage) =>
        cellImage.Length == 0
            ? new(Models.AttendanceStatus.Blank, 1, "rules-v1", null)
            : new(Models.AttendanceStatus.Uncertain, 0.2, "rules-v1", null);
}

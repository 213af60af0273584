namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>Kết quả của model phân loại ô chấm công.</summary>
public sealed record AttendanceCellPrediction(
    AttendanceStatus Status,
    double Confidence,
    string ModelVersion,
    string? OcrText = null);

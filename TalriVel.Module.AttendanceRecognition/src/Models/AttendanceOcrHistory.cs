namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>Bản ghi lịch sử nhận diện.</summary>
public sealed record AttendanceOcrHistory(
    Guid Id,
    DateTimeOffset RecognizedAt,
    string SourceFileName,
    string TemplateName,
    string Status,
    string OutputPath,
    double StatusConfidence);

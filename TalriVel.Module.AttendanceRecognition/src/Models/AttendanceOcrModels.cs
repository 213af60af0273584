namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>Kết quả local OCR cho một ảnh/file chấm công.</summary>
public sealed record AttendanceOcrResult(
    string SourcePath,
    string? PreviewPath,
    DateTimeOffset RecognizedAt,
    IReadOnlyList<AttendanceOcrEmployeeResult> Employees,
    AttendanceOcrQuality Quality,
    bool UsedOcrModel);

/// <summary>Tóm tắt chất lượng nhận dạng.</summary>
public sealed record AttendanceOcrQuality(
    double NameConfidence,
    double DateConfidence,
    double StatusConfidence,
    int ReviewCellCount);

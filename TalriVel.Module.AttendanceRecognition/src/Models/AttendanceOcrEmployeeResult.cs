namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>Công ghi nhận được cho một nhân sự.</summary>
public sealed record AttendanceOcrEmployeeResult(
    int SourceRow,
    string Name,
    double NameConfidence,
    IReadOnlyList<AttendanceOcrCellResult> Cells);

using System.Collections.Generic;

namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>Trạng thái chấm công một ngày ở dạng ổn định cho schema/template.</summary>
public enum AttendanceStatus
{
    /// <summary>
    /// Blank is 0, the enum default, so an unset status reads as blank. Keep these numbers fixed,
    /// since schemas and templates depend on them.
    /// </summary>
    Blank = 0,
    Present = 1,
    Rest = 2,
    Uncertain = 3
}

/// <summary>Kết quả nhận diện một ô ngày.</summary>
public sealed record AttendanceRecord(
    int Day,
    AttendanceStatus Status,
    double Confidence,
    string? CellImagePath = null,
    string? OcrText = null);

/// <summary>Một hàng nhân viên trong vùng công thức.</summary>
public sealed record AttendanceEmployee(
    int RowIndex,
    string? Name,
    double NameConfidence,
    IReadOnlyList<AttendanceRecord> Records);

/// <summary>Kết quả công thức chấm công sau nhận diện.</summary>
public sealed record AttendanceSheet(
    string SourceImagePath,
    System.DateTimeOffset RecognizedAt,
    string TemplateId,
    IReadOnlyList<AttendanceEmployee> Employees,
    int DaysInMonth);

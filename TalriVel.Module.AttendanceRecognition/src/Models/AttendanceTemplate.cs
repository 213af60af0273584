/*
 * Sealed, immutable records that carry an attendance template, a preview of its worksheet,
 * per-cell inputs, and a generation request with its result; they compare by value.
 */
namespace TalriVel.Module.AttendanceRecognition.Models;

public sealed record AttendanceTemplate(
    Guid Id,
    string Name,
    string ExcelFilePath,
    string WorksheetName,
    string EmployeeNameRange,
    string DateRange,
    string AttendanceRange,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record AttendanceTemplatePreview(
    string WorksheetName,
    IReadOnlyList<string> Dates,
    IReadOnlyList<AttendancePreviewEmployee> Employees);

/// <summary>
/// Nothing in these types ties the length of Values to the preview's Dates list.
/// </summary>
public sealed record AttendancePreviewEmployee(
    int RowOffset,
    string Name,
    IReadOnlyList<string> Values);

public sealed record AttendanceInput(
    int RowOffset,
    int DayOffset,
    string EmployeeName,
    string Status);

/// <summary>
/// Year and Month are plain integers with no range check here, so any check must happen before they
/// are used.
/// </summary>
public sealed record AttendanceGenerationRequest(
    AttendanceTemplate Template,
    int Year,
    int Month,
    string OutputPath,
    IReadOnlyList<AttendanceInput> Inputs);

public sealed record AttendanceGenerationResult(
    string OutputPath,
    int WrittenCells,
    DateTimeOffset GeneratedAt);

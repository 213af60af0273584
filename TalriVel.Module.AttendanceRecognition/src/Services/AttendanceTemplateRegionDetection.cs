/*
 * Holds one worksheet's detected employee-name, date and attendance ranges, with their row and
 * column bounds.
 */
namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>
/// As a positional record, two instances are equal when all nine fields match.
/// </summary>
public sealed record AttendanceTemplateRegionDetection(
    string WorksheetName,
    string EmployeeNameRange,
    string DateRange,
    string AttendanceRange,
    int DateRow,
    int DateColumnStart,
    int DateColumnEnd,
    int EmployeeRowStart,
    int EmployeeRowEnd);

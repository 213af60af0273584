/*
 * Two immutable positional records with value equality: one holds a generation run's details, the
 * other holds integer counts for one name.
 */
namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>
/// Year and Month are plain ints, so nothing here checks their ranges.
/// </summary>
public sealed record AttendanceGenerationHistory(
    Guid Id,
    DateTimeOffset GeneratedAt,
    Guid TemplateId,
    string TemplateName,
    int Year,
    int Month,
    string OutputPath,
    string Status,
    int WrittenCells);

public sealed record AttendanceEmployeeStatistics(
    string Name,
    int Present,
    int Rest,
    int Leave,
    int Overtime,
    int Blank);

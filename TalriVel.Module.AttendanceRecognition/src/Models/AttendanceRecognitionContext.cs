/*
 * Immutable input naming a template together with its employee names and day numbers.
 */
namespace TalriVel.Module.AttendanceRecognition.Models;

public sealed record AttendanceRecognitionContext(
    Guid TemplateId,
    IReadOnlyList<string> EmployeeNames,
    IReadOnlyList<int> Days);

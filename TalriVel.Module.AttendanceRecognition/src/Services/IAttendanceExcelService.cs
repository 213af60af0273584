/*
 * Excel-side contract: preview an attendance template, or produce a generation result from a
 * request.
 */
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceExcelService
{
    AttendanceTemplatePreview Preview(AttendanceTemplate template);
    AttendanceGenerationResult Generate(AttendanceGenerationRequest request);
}

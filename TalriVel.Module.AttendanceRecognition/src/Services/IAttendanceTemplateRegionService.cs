/*
 * Contract that detects template regions in an Excel file, with an optional worksheet name.
 */
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceTemplateRegionService
{
    AttendanceTemplateRegionDetection Detect(string excelPath, string? worksheetName = null);
}

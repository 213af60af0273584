/*
 * Asynchronous store of OCR history records: add one, or read recent ones.
 */
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceOcrHistoryService
{
    Task<IReadOnlyList<AttendanceOcrHistory>> GetRecentAsync();
    Task AddAsync(AttendanceOcrHistory record);
}

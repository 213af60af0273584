/*
 * Asynchronous store of generation history records: add one, or read recent ones.
 */
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceHistoryService
{
    Task<IReadOnlyList<AttendanceGenerationHistory>> GetRecentAsync();
    Task AddAsync(AttendanceGenerationHistory record);
}

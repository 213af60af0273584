/*
 * Asynchronous template store: list all, save one and get the stored template back, delete by id.
 */
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceTemplateService
{
    Task<IReadOnlyList<AttendanceTemplate>> GetAllAsync();
    Task<AttendanceTemplate> SaveAsync(AttendanceTemplate template);
    Task DeleteAsync(Guid id);
}

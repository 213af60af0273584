/*
 * Contract that loads an attendance image document from a file path.
 */
namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceImageLoader
{
    AttendanceImageDocument Load(string path);
}

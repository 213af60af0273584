/*
 * Contract that finds an attendance table grid in a binary Mat.
 */
using OpenCvSharp;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceTableDetector
{
    AttendanceTableGrid Detect(Mat binary);
}

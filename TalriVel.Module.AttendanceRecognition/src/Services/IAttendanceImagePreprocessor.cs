/*
 * Contract that turns a source OpenCV Mat into a preprocessed attendance image.
 */
using OpenCvSharp;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceImagePreprocessor
{
    AttendancePreprocessedImage Process(Mat source);
}

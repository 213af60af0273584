/*
 * Asynchronous, cancellable text recognition on an OpenCV Mat that yields an OCR text prediction.
 */
using OpenCvSharp;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceTextRecognizer
{
    Task<OcrTextPrediction> RecognizeAsync(
        Mat image,
        CancellationToken cancellationToken = default);
}

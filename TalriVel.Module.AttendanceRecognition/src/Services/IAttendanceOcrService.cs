/*
 * Asynchronous OCR entry point that takes a file path, an optional recognition context and a
 * cancellation token.
 */
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceOcrService
{
    Task<AttendanceOcrResult> RecognizeAsync(
        string path,
        AttendanceRecognitionContext? context = null,
        CancellationToken cancellationToken = default);
}

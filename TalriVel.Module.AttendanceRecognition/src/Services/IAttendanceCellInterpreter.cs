/*
 * Contract that combines a binary cell Mat and an OCR text prediction into one interpretation.
 */
using OpenCvSharp;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceCellInterpreter
{
    AttendanceCellInterpretation Interpret(Mat binaryCell, OcrTextPrediction prediction);
}

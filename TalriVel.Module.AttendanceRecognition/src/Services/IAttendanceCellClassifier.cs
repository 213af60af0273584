/*
 * Contract that predicts an attendance cell's result from the cell image as bytes.
 */
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public interface IAttendanceCellClassifier
{
    AttendanceCellPrediction Predict(byte[] cellImage);
}

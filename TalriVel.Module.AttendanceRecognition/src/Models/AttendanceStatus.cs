/*
 * Four attendance values: Present, Rest, Blank and Uncertain.
 */
using OpenCvSharp;

namespace TalriVel.Module.AttendanceRecognition.Models;

public enum AttendanceStatus
{
    Present,
    Rest,
    Blank,
    Uncertain
}

namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>Tổng hợp hiển thị/ xuất cho một nhân viên.</summary>
public sealed record AttendanceSummary(int Present, int Rest, int Blank, int Uncertain)
{
    /// <summary>
    /// Blank and Uncertain are left out: 20 present, 8 rest, 2 blank gives 28.
    /// </summary>
    public int Total => Present + Rest;
}

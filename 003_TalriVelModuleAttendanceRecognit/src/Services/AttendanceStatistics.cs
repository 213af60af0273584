using System;
using System.Collections.Generic;
using System.Linq;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>
/// 员工出勤统计工具类。
/// 封装状态汇总逻辑。
/// </summary>
public static class AttendanceStatistics
{
    public static AttendanceSummary Calculate(IEnumerable<AttendanceRecord> records)
    {
        // Statuses that never occur are missing from the dictionary, so GetValueOrDefault returns
        // 0 for them.
        var counts = records
            .GroupBy(x => x.Status)
            .ToDictionary(x => x.Key, x => x.Count());

        // Only these four statuses are counted. An empty input gives all zeros.
        return new AttendanceSummary(
            PresentCount: counts.GetValueOrDefault(AttendanceStatus.Present),
            RestCount: counts.GetValueOrDefault(AttendanceStatus.Rest),
            BlankCount: counts.GetValueOrDefault(AttendanceStatus.Blank),
            UncertainCount: counts.GetValueOrDefault(AttendanceStatus.Uncertain));
    }
}

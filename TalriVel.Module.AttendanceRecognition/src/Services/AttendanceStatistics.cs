/*
 * Counts attendance records per status by grouping on Status, then builds a summary with one count
 * for each of the four statuses it reads.
 */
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
        var counts = records
            .GroupBy(x => x.Status)
            .ToDictionary(x => x.Key, x => x.Count());

        // GetValueOrDefault yields 0 for a status that never appears, so empty input gives a
        // summary of all zeros.
        return new AttendanceSummary(
            Present: counts.GetValueOrDefault(AttendanceStatus.Present),
            Rest: counts.GetValueOrDefault(AttendanceStatus.Rest),
            Blank: counts.GetValueOrDefault(AttendanceStatus.Blank),
            Uncertain: counts.GetValueOrDefault(AttendanceStatus.Uncertain));
    }
}

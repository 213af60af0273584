/*
 * Groups inputs by RowOffset and counts each employee's four status symbols. The missing-day count
 * is dayCount minus the employee's non-blank statuses, clamped at zero. Example: dayCount 31 with
 * 28 non-blank entries gives 3 missing days.
 */
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>
/// 按员工汇总 OCR 识别出来的符号，一符代表一天。
/// </summary>
public static class AttendanceStatisticsService
{
    /// <summary>
    /// 根据识别出的结果列表和员工列表，计算出每个员工的考勤统计（出勤、节假日、请假、加班、漏写的天数）。
    /// </summary>
    public static IReadOnlyList<AttendanceEmployeeStatistics> Calculate(IEnumerable<AttendanceInput> inputs, IEnumerable<AttendancePreviewEmployee> employees, int dayCount)
    {
        var byRow = inputs.GroupBy(input => input.RowOffset).ToDictionary(group => group.Key, group => group.ToList());
        // Employees with blank names are skipped, so any inputs on their rows are ignored.
        return employees.Where(employee => !string.IsNullOrWhiteSpace(employee.Name)).Select(employee =>
        {
            // An employee with no inputs gets zero for every status and dayCount missing days.
            var values = byRow.GetValueOrDefault(employee.RowOffset) ?? [];
            return new AttendanceEmployeeStatistics(
                employee.Name,
                values.Count(input => input.Status == "√"),
                values.Count(input => input.Status == "休"),
                values.Count(input => input.Status == "请假"),
                values.Count(input => input.Status == "加班"),
                Math.Max(0, dayCount - values.Count(input => !string.IsNullOrWhiteSpace(input.Status))));
        }).ToArray();
    }
}

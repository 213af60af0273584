/*
 * Reads an .xlsx attendance template and checks that the name column, the date row and the
 * attendance grid have matching shapes, then returns their displayed text for preview. Generate
 * runs the same check, copies the template to the output path and writes status symbols into the
 * grid of that copy. Input offsets are zero-based within the attendance range, while ClosedXML
 * range cells are one-based, hence the +1 conversions. If anything fails after the copy, the
 * partial output file is deleted.
 */
using ClosedXML.Excel;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>
/// 独立的 Open XML Excel 处理服务，实现：
/// - 预览模板结构（工作表、姓名区域、考勤日期、员工列表）
/// - 根据识别结果生成新的 Excel 文件
/// </summary>
public sealed class AttendanceExcelService : IAttendanceExcelService
{
    /// <summary>
    /// The only statuses Generate accepts; comparison is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> ValidStatuses = new()
    { "", "√", "休", "请假", "加班" };

    /// <summary>
    /// 读取指定的工作表中的姓名与考勤区域，生成用于 UI 预览的模板结构。
    /// </summary>
    public AttendanceTemplatePreview Preview(AttendanceTemplate template)
    {
        ValidateTemplateFile(template);
        using var workbook = new XLWorkbook(template.ExcelFilePath);
        var worksheet = GetWorksheet(workbook, template.WorksheetName);
        var names = GetRange(worksheet, template.EmployeeNameRange, "员工姓名区域");
        var dates = GetRange(worksheet, template.DateRange, "日期区域");
        var attendance = GetRange(worksheet, template.AttendanceRange, "考勤填写区域");
        // Shape example: B6:B50 gives 45 rows and D5:AH5 gives 31 columns, so the attendance range
        // must be 45 by 31, such as D6:AH50.
        if (names.ColumnCount() != 1) throw new InvalidDataException("员工姓名区域必须为单列，例如 B6:B50。");
        if (dates.RowCount() != 1) throw new InvalidDataException("日期区域必须为单行，例如 D5:AH5。");
        if (attendance.RowCount() != names.RowCount() || attendance.ColumnCount() != dates.ColumnCount())
            throw new InvalidDataException("姓名、日期与考勤区域的行列数量不匹配。");

        var days = dates.Cells().Select(GetDisplayValue).ToArray();
        // The zero-based row index becomes the employee's RowOffset, which is the same offset that
        // inputs and the statistics use.
        var employees = Enumerable.Range(0, names.RowCount()).Select(row =>
            new AttendancePreviewEmployee(row, GetDisplayValue(names.Cell(row + 1, 1)),
                Enumerable.Range(1, attendance.ColumnCount()).Select(column => GetDisplayValue(attendance.Cell(row + 1, column))).ToArray())).ToArray();
        return new AttendanceTemplatePreview(worksheet.Name, days, employees);
    }

    /// <summary>
    /// 将识别出的考勤符号写回 Excel 配置的区域，并另存为新文件。原始模板文件不会被覆盖。
    /// </summary>
    public AttendanceGenerationResult Generate(AttendanceGenerationRequest request)
    {
        // Called only for its checks, and its result is discarded; a bad template throws before
        // any output file is created.
        Preview(request.Template);
        // Both paths are normalized to full paths first, so a relative path that points at the
        // template is still rejected.
        if (string.Equals(Path.GetFullPath(request.OutputPath), Path.GetFullPath(request.Template.ExcelFilePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("输出文件不能覆盖原始模板。");
        // GetDirectoryName returns null for a root path, which is reported as an invalid output
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(request.OutputPath) ?? throw new InvalidOperationException("输出路径无效。"));
        // Overwrite is enabled, so an existing file at the output path is replaced.
        File.Copy(request.Template.ExcelFilePath, request.OutputPath, true);
        var written = 0;
        try
        {
            using var workbook = new XLWorkbook(request.OutputPath);
            var attendance = GetRange(GetWorksheet(workbook, request.Template.WorksheetName), request.Template.AttendanceRange, "考勤填写区域");
            foreach (var input in request.Inputs)
            {
                // Example with a 45 by 31 grid: RowOffset 44 and DayOffset 30 are the last valid
                // values and map to cell (45, 31).
                if (input.RowOffset < 0 || input.RowOffset >= attendance.RowCount() || input.DayOffset < 0 || input.DayOffset >= attendance.ColumnCount())
                    throw new InvalidDataException("考勤数据超出模板配置区域。");
                if (!ValidStatuses.Contains(input.Status))
                    throw new InvalidDataException("不支持的考勤状态：" + input.Status);
                // If two inputs target the same cell, the later one wins, but written still counts
                // both.
                attendance.Cell(input.RowOffset + 1, input.DayOffset + 1).Value = input.Status;
                written++;
            }
            // The file is saved only after every input has passed validation, so one bad input
            // leaves no output file.
            workbook.Save();
        }
        catch
        {
            // This also covers failures while opening the copied workbook; the exception is
            // rethrown unchanged.
            if (File.Exists(request.OutputPath)) File.Delete(request.OutputPath);
            throw;
        }
        // written equals the number of inputs, not the number of distinct cells.
        return new AttendanceGenerationResult(request.OutputPath, written, DateTimeOffset.Now);
    }

    /// <summary>
    /// 确保模板文件存在，且扩展名为 .xlsx。
    /// </summary>
    private static void ValidateTemplateFile(AttendanceTemplate template)
    {
        if (!File.Exists(template.ExcelFilePath)) throw new FileNotFoundException("Excel 模板文件不存在。", template.ExcelFilePath);
        if (!string.Equals(Path.GetExtension(template.ExcelFilePath), ".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("当前仅支持 .xlsx 模板。");
    }

    /// <summary>
    /// 根据名称查找工作表；若未指定名称，则使用第一个工作表。
    /// </summary>
    private static IXLWorksheet GetWorksheet(XLWorkbook workbook, string name)
    {
        // Worksheet indexes are one-based in ClosedXML, so this selects the first sheet.
        if (string.IsNullOrWhiteSpace(name)) return workbook.Worksheet(1);
        // Names are matched case-insensitively, and the first match is used.
        return workbook.Worksheets.FirstOrDefault(sheet => sheet.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("找不到工作表：" + name);
    }

    /// <summary>
    /// 解析工作表中的单元格区域地址。
    /// </summary>
    private static IXLRange GetRange(IXLWorksheet worksheet, string address, string label)
    {
        if (string.IsNullOrWhiteSpace(address)) throw new InvalidDataException("请配置" + label + "。");
        // A parse failure is rethrown with the field label, and the original exception is kept as
        // the inner exception.
        try { return worksheet.Range(address); }
        catch (Exception ex) { throw new InvalidDataException(label + "地址无效：" + address, ex); }
    }

    /// <summary>
    /// 从单元格中提取可能返回给 UI 的显示文本（去除首尾空格）。
    /// </summary>
    private static string GetDisplayValue(IXLCell cell) => cell.GetFormattedString().Trim();
}

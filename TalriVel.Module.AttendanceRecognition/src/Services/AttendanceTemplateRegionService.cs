/*
 * Finds the employee-name and day-column regions of an .xlsx attendance sheet from its layout
 * rather than from fixed addresses. Detect first checks the file and picks a worksheet. It then
 * finds the longest horizontal run of adjacent day-like header cells. Next it picks the name
 * column left of that run and the first and last non-blank rows under it. Each step feeds the
 * next: the name column needs the date row and start column, and the row search needs the name
 * column. The result holds A1-style addresses for the names, the header and the grid between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>
/// 从 Excel 出勤模板自动识别员工姓名和日期区域。
/// 识别依据是“日期表头 + 日期下方姓名列”的稳定结构，而不是固定单元格地址。
/// </summary>
public sealed class AttendanceTemplateRegionService : IAttendanceTemplateRegionService
{
    public AttendanceTemplateRegionDetection Detect(string excelPath, string? worksheetName = null)
    {
        if (!File.Exists(excelPath))
        {
            throw new FileNotFoundException("Excel 模板文件不存在。", excelPath);
        }

        if (!string.Equals(Path.GetExtension(excelPath), ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("自动识别区域目前仅支持 .xlsx 文件。");
        }

        using var workbook = new XLWorkbook(excelPath);
        // With no sheet name the first worksheet is taken; otherwise the name is matched ignoring
        // case, and an unknown name throws.
        var worksheet = string.IsNullOrWhiteSpace(worksheetName)
            ? workbook.Worksheet(1)
            : workbook.Worksheets.FirstOrDefault(sheet =>
                  sheet.Name.Equals(worksheetName, StringComparison.OrdinalIgnoreCase))
              ?? throw new InvalidDataException("找不到工作表：" + worksheetName);

        var used = worksheet.RangeUsed();
        if (used is null)
        {
            throw new InvalidDataException("工作表没有可识别的内容。");
        }

        // At least two adjacent date columns are required; a single day-like cell is not treated
        // as a header.
        var dateRun = FindDateRun(used);
        if (dateRun.Length < 2)
        {
            throw new InvalidDataException("未找到连续的日期表头，请确认日期行包含 1、2、3 等日期值。");
        }

        var dateRow = dateRun.Row;
        var dateStart = dateRun.StartColumn;
        var dateEnd = dateRun.EndColumn;
        var nameColumn = FindNameColumn(worksheet, used, dateRow, dateStart);
        // Names are searched only below the date row, down to the last used row of the sheet.
        var firstNameRow = FindFirstNameRow(worksheet, nameColumn, dateRow + 1, used.RangeAddress.LastAddress.RowNumber);
        var lastNameRow = FindLastNameRow(worksheet, nameColumn, firstNameRow, used.RangeAddress.LastAddress.RowNumber);

        // FindFirstNameRow returns -1 when the chosen column is blank below the date row.
        if (firstNameRow <= 0 || lastNameRow < firstNameRow)
        {
            throw new InvalidDataException("已找到日期表头，但未找到日期下方的员工姓名。");
        }

        // For example, names in B4:B20 with days in C3:AG3 give the grid C4:AG20: the date columns
        // crossed with the name rows.
        return new AttendanceTemplateRegionDetection(
            worksheet.Name,
            Address(nameColumn, firstNameRow, nameColumn, lastNameRow),
            Address(dateStart, dateRow, dateEnd, dateRow),
            Address(dateStart, firstNameRow, dateEnd, lastNameRow),
            dateRow,
            dateStart,
            dateEnd,
            firstNameRow,
            lastNameRow);
    }

    private static DateRun FindDateRun(IXLRange used)
    {
        // The default run has all fields zero, so its Length is 1. A lone date cell therefore
        // never replaces it.
        var best = default(DateRun);
        foreach (var row in used.Rows())
        {
            var dateColumns = row.Cells()
                .Where(IsDateHeader)
                .Select(cell => cell.Address.ColumnNumber)
                .OrderBy(column => column)
                .ToArray();
            foreach (var run in Runs(dateColumns))
            {
                var candidate = new DateRun(row.RangeAddress.FirstAddress.RowNumber, run[0], run[^1]);
                // A longer run wins. On equal length the higher row (smaller number) is kept, so
                // the topmost header is chosen.
                if (candidate.Length > best.Length || (candidate.Length == best.Length && candidate.Row < best.Row))
                {
                    best = candidate;
                }
            }
        }

        return best;
    }

    private static int FindNameColumn(IXLWorksheet worksheet, IXLRange used, int dateRow, int dateStart)
    {
        var firstColumn = used.RangeAddress.FirstAddress.ColumnNumber;
        // Candidates run from the used range's left edge to the column just before the dates. For
        // example, with a left edge of 1 and dates starting at 3, columns 1–2 are scanned. If the
        // dates start at the left edge, only that column is scanned.
        var maxColumn = Math.Max(firstColumn, dateStart - 1);
        var bestColumn = maxColumn;
        var bestScore = -1;

        for (var column = firstColumn; column <= maxColumn; column++)
        {
            var score = 0;
            for (var row = dateRow + 1; row <= used.RangeAddress.LastAddress.RowNumber; row++)
            {
                var text = worksheet.Cell(row, column).GetFormattedString().Trim();
                if (text.Length > 0 && !IsNumericOnly(text))
                {
                    score++;
                }
            }

            // The score counts non-blank cells below the date row that are not bare 1–2 digit
            // numbers. Ties go to the rightmost column, nearest the dates. Because bestScore
            // starts at -1, the first column always sets a value.
            if (score > bestScore || (score == bestScore && column > bestColumn))
            {
                bestColumn = column;
                bestScore = score;
            }
        }

        return bestColumn;
    }

    private static int FindFirstNameRow(IXLWorksheet worksheet, int column, int start, int end)
    {
        for (var row = start; row <= end; row++)
        {
            if (worksheet.Cell(row, column).GetFormattedString().Trim().Length > 0)
            {
                return row;
            }
        }

        return -1;
    }

    /// <summary>
    /// Every row is scanned and the last non-blank one is kept, so blank gaps between names stay
    /// inside the range.
    /// </summary>
    private static int FindLastNameRow(IXLWorksheet worksheet, int column, int start, int end)
    {
        var last = -1;
        for (var row = start; row <= end; row++)
        {
            if (worksheet.Cell(row, column).GetFormattedString().Trim().Length > 0)
            {
                last = row;
            }
        }

        return last;
    }

    private static bool IsDateHeader(IXLCell cell)
    {
        var text = cell.GetFormattedString().Trim();
        if (text.Length == 0) return false;

        // The number must not touch other digits: "12日" yields 12, while "123" has no match
        // because each candidate is next to another digit.
        var dayMatch = Regex.Match(text, @"(?<!\d)(?<day>3[01]|[12]\d|[1-9])(?!\d)",
            RegexOptions.CultureInvariant);
        if (!dayMatch.Success || !int.TryParse(dayMatch.Groups["day"].Value, out var day) || day < 1 || day > 31)
        {
            return false;
        }

        // A cell counts as a date header if it is only one or two digits, or if it contains 日,
        // '/', '-' or '.'.
        return IsNumericOnly(text) || text.Contains('日') || text.Contains('/') ||
               text.Contains('-') || text.Contains('.');
    }

    private static bool IsNumericOnly(string value) =>
        Regex.IsMatch(value, @"^\d{1,2}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits ascending column numbers into maximal consecutive runs, e.g. [3,4,5,8,9] gives
    /// [3,4,5] and [8,9].
    /// </summary>
    private static IEnumerable<IReadOnlyList<int>> Runs(IReadOnlyList<int> values)
    {
        if (values.Count == 0)
        {
            yield break;
        }

        var run = new List<int> { values[0] };
        for (var index = 1; index < values.Count; index++)
        {
            if (values[index] == values[index - 1] + 1)
            {
                run.Add(values[index]);
            }
            else
            {
                yield return run;
                // A new list is started so that the run already yielded is not changed afterward.
                run = [values[index]];
            }
        }

        yield return run;
    }

    private static string Address(int firstColumn, int firstRow, int lastColumn, int lastRow) =>
        $"{ColumnName(firstColumn)}{firstRow}:{ColumnName(lastColumn)}{lastRow}";

    /// <summary>
    /// Uses base 26 without a zero digit, decrementing before each step. For example, 28 becomes
    /// 27, giving 'B' and a carry of 1; that 1 becomes 0, giving 'A'. The result is "AB".
    /// </summary>
    private static string ColumnName(int column)
    {
        var name = "";
        while (column > 0)
        {
            column--;
            name = (char)('A' + column % 26) + name;
            column /= 26;
        }

        return name;
    }

    private readonly record struct DateRun(int Row, int StartColumn, int EndColumn)
    {
        /// <summary>
        /// Counts inclusive columns, so columns 3 to 33 give 31.
        /// </summary>
        public int Length => EndColumn >= StartColumn ? EndColumn - StartColumn + 1 : 0;
    }
}

/*
 * Writes a corrected menu header back into the Word or Excel file that a candidate was imported
 * from, driving the installed Office application through late-bound COM. Apply checks that the
 * file exists and picks a writer by extension. Both writers use text from BuildCorrectedHeader:
 * Word replaces the candidate's raw title within one page, and Excel overwrites a single cell.
 * Each writer opens a hidden application and saves only after its edit succeeds. It then closes
 * and releases its COM objects in a finally block.
 */
using System.Runtime.InteropServices;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed class MenuDocumentCorrectionService
{
    /// <summary>
    /// Throws FileNotFoundException for a blank or missing path and InvalidDataException for any
    /// extension other than the listed Word and Excel ones. Extensions are compared
    /// case-insensitively.
    /// </summary>
    public void Apply(MenuImportCandidate candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate.SourceFileName) || !File.Exists(candidate.SourceFileName))
        {
            throw new FileNotFoundException("找不到当前导入的源文件。", candidate.SourceFileName);
        }

        var extension = Path.GetExtension(candidate.SourceFileName);
        if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            ApplyWord(candidate);
            return;
        }

        if (extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase))
        {
            ApplyExcel(candidate);
            return;
        }

        throw new InvalidDataException("仅支持写回 Word 或 Excel 菜单文件。");
    }

    /// <summary>
    /// Adds one line per field that is present and skips blank text and null values, so an empty
    /// candidate yields an empty string. For example, a room of " A1 " with a per-person price of
    /// 88.50 on 3 March gives three lines: the trimmed room, 88.5 with the per-person suffix, and
    /// 3.3.
    /// </summary>
    public static string BuildCorrectedHeader(MenuImportCandidate candidate)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(candidate.Room))
        {
            lines.Add($"包厢：{candidate.Room.Trim()}");
        }

        if (candidate.MealPrice.HasValue)
        {
            // The 0.## format drops trailing zeros, so 100 prints as 100. The per-person suffix is
            // added only in PerPerson mode.
            lines.Add($"餐标：{candidate.MealPrice.Value:0.##}元{(candidate.PriceMode == PriceMode.PerPerson ? "/位" : string.Empty)}");
        }

        if (candidate.UseDate.HasValue)
        {
            lines.Add($"日期：{candidate.UseDate.Value:M.d}");
        }

        if (!string.IsNullOrWhiteSpace(candidate.MealPeriod))
        {
            lines.Add($"餐别：{candidate.MealPeriod.Trim()}");
        }

        if (candidate.GuestCount.HasValue)
        {
            lines.Add($"人数：{candidate.GuestCount.Value}位");
        }

        if (candidate.TableCount.HasValue)
        {
            lines.Add($"桌数：{candidate.TableCount.Value}桌");
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static void ApplyWord(MenuImportCandidate candidate)
    {
        var wordType = Type.GetTypeFromProgID("Word.Application")
            ?? throw new NotSupportedException("本机未安装可用的 Microsoft Word，无法直接写回 Word 文件。");
        dynamic? app = null;
        dynamic? document = null;

        try
        {
            app = Activator.CreateInstance(wordType)
                ?? throw new InvalidOperationException("无法启动 Microsoft Word。");
            app.Visible = false;
            app.DisplayAlerts = 0;
            document = app.Documents.Open(
                candidate.SourceFileName,
                false,
                false,
                false);
            // Repaginates first so page positions match the current layout. SourceRow is read as a
            // page number here and clamped to at least 1.
            document.Repaginate();
            var sourcePage = Math.Max(1, candidate.SourceRow);
            var pageRange = document.GoTo(1, 1, sourcePage);
            var startPosition = Convert.ToInt32(pageRange.Start);
            // Statistic 2 is the page count. Taking the max with sourcePage means a requested page
            // at or past the last one searches to the document end.
            var pageCount = Math.Max(sourcePage, Convert.ToInt32(document.ComputeStatistics(2)));
            var endPosition = sourcePage >= pageCount
                ? Convert.ToInt32(document.Content.End)
                : Convert.ToInt32(document.GoTo(1, 1, sourcePage + 1).Start);
            var searchRange = document.Range(startPosition, endPosition);
            var find = searchRange.Find;
            find.ClearFormatting();
            find.Replacement.ClearFormatting();
            // Searches only that page range, forward and without wrapping, with match options off,
            // and replaces just the first match.
            var replaced = find.Execute(
                candidate.RawTitle,
                false,
                false,
                false,
                false,
                false,
                true,
                0,
                false,
                BuildCorrectedHeader(candidate),
                1);
            // Without a match the document is never saved, and Close(false) discards it unchanged.
            if (!Convert.ToBoolean(replaced))
            {
                throw new InvalidDataException("没有在原 Word 页中找到待修正的表头文本，文件未保存。");
            }

            document.Save();
        }
        finally
        {
            if (document is not null)
            {
                // Close and Quit errors are swallowed so the COM references are still released.
                try { document.Close(false); } catch { }
                Marshal.FinalReleaseComObject(document);
            }

            if (app is not null)
            {
                try { app.Quit(); } catch { }
                Marshal.FinalReleaseComObject(app);
            }
        }
    }

    private static void ApplyExcel(MenuImportCandidate candidate)
    {
        var excelType = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new NotSupportedException("本机未安装可用的 Microsoft Excel，无法直接写回 Excel 文件。");
        dynamic? app = null;
        dynamic? workbook = null;

        try
        {
            app = Activator.CreateInstance(excelType)
                ?? throw new InvalidOperationException("无法启动 Microsoft Excel。");
            app.Visible = false;
            app.DisplayAlerts = false;
            // Opened read-write, so Save overwrites the source file.
            workbook = app.Workbooks.Open(candidate.SourceFileName, 0, false, 5);
            var worksheet = workbook.Worksheets.Item(candidate.SourceSheetName);
            // Clamps to Excel's 1-based indexes. The column adds 1, so a SourceColumn of 0 writes
            // to column A.
            var excelCell = worksheet.Cells.Item(
                Math.Max(1, candidate.SourceRow),
                Math.Max(1, candidate.SourceColumn + 1));
            // The header goes into one cell on one line, so line breaks become spaces.
            excelCell.Value2 = BuildCorrectedHeader(candidate).Replace(Environment.NewLine, " ");
            workbook.Save();
        }
        finally
        {
            if (workbook is not null)
            {
                try { workbook.Close(false); } catch { }
                Marshal.FinalReleaseComObject(workbook);
            }

            if (app is not null)
            {
                try { app.Quit(); } catch { }
                Marshal.FinalReleaseComObject(app);
            }
        }
    }
}

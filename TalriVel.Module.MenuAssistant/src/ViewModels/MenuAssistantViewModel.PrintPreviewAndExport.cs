/*
 * Drives the menu assistant's output and import flows: paging the print preview, printing,
 * exporting menus to Word or Excel, and importing menus from Excel or Word files. Every print and
 * export path first calls PrepareEditorForOutput, which rebuilds the editor's menu text from the
 * current dishes or meal plans. Printing clones the queue's default ticket with the chosen
 * orientation and paper, then sends each preview page as its own job. Imports fill either the
 * banquet candidate list (Word) or the sheet list (Excel), and source correction writes fixes back
 * to the file and imports it again.
 */
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;
using TalriVel.Core;

namespace TalriVel.Module.MenuAssistant.ViewModels;
public sealed partial class MenuAssistantViewModel : ObservableObject
{
    [RelayCommand]
    private void NextPrintPreviewPage()
    {
        // Only moves forward while a later page exists, so the index stays on the last page
        // instead of wrapping or going out of range.
        if (PrintPreviewPageIndex + 1 < PrintPreviewPages.Count)
            PrintPreviewPageIndex++;
    }

    [RelayCommand]
    private void StartPrint()
    {
        // Each check stops before any print server is opened, so nothing is sent when there are no
        // pages or no printer.
        if (PrintPreviewPages.Count == 0)
        {
            _notifications.Show("没有可打印的菜单", NotificationLevel.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedPrinterName))
        {
            _notifications.Show("请先选择打印机", NotificationLevel.Warning);
            return;
        }
        try
        {
            using var localServer = new System.Printing.LocalPrintServer();
            var queue = localServer.GetPrintQueue(SelectedPrinterName);
            var dialog = CreateConfiguredPrintDialog(queue);

            // Copies are made by repeating pages rather than through the ticket. With pages A,B
            // and 2 copies, the "分页打印" mode gives A,A,B,B; any other mode gives A,B,A,B.
            var pages = SelectedPrintOrderMode == "分页打印"
                ? PrintPreviewPages.SelectMany(page => Enumerable.Range(0, PrintCopies).Select(_ => page))
                : Enumerable.Range(0, PrintCopies).SelectMany(_ => PrintPreviewPages);
            foreach (var page in pages)
            {
                // Statistics pages get their own document builder. Both builders size content to
                // the dialog's printable area, which reflects the configured ticket.
                var document = IsStatisticsPage(page)
                    ? BuildStatisticsPrintDocument(page, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight)
                    : BuildPrintDocument(page.Content, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
                // Each page goes out as a separate print job named after the page title.
                dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, page.Title);
            }
            _notifications.Show("已发送到打印机：" + SelectedPrinterName, NotificationLevel.Success);
        }
        catch (Exception exception)
        {
            // A failure on any page stops the remaining pages. Pages already sent are not
            // recalled.
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "Print", exception.Message, exception);
            _notifications.Show("打印菜单失败", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private void OpenAdvancedPrintSettings()
    {
        try
        {
            using var localServer = new System.Printing.LocalPrintServer();
            // With no printer selected, this falls back to the server's default queue. The null
            // check below covers a machine without one.
            var queue = string.IsNullOrWhiteSpace(SelectedPrinterName)
                ? localServer.DefaultPrintQueue
                : localServer.GetPrintQueue(SelectedPrinterName);
            if (queue is null)
            {
                _notifications.Show("没有可用打印机", NotificationLevel.Warning);
                return;
            }
            var dialog = CreateConfiguredPrintDialog(queue);
            // Cancelling leaves the selected printer and orientation unchanged.
            if (dialog.ShowDialog() != true)
                return;
            // Keeps the previous printer name if the dialog reports no queue. Only printer and
            // orientation are copied back, so paper size stays as it was.
            SelectedPrinterName = dialog.PrintQueue?.Name ?? SelectedPrinterName;
            SelectedPrintOrientation = dialog.PrintTicket?.PageOrientation == System.Printing.PageOrientation.Landscape ? "横向" : "纵向";
            _notifications.Show("高级打印设置已应用；点击“开始打印”后输出", NotificationLevel.Success);
        }
        catch (Exception exception)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "AdvancedPrintSettings", exception.Message, exception);
            _notifications.Show("无法打开系统打印设置", NotificationLevel.Error);
        }
    }

    private System.Windows.Controls.PrintDialog CreateConfiguredPrintDialog(System.Printing.PrintQueue queue)
    {
        // Starts from a clone of the queue's defaults so the queue's own ticket is not modified.
        // Falls back to an empty ticket if the queue has none.
        var ticket = queue.DefaultPrintTicket?.Clone() ?? new System.Printing.PrintTicket();
        // Fixed at one copy because StartPrint already repeats pages PrintCopies times. A higher
        // count here would multiply the output.
        ticket.CopyCount = 1;
        ticket.PageOrientation = SelectedPrintOrientation == "横向"
            ? System.Printing.PageOrientation.Landscape
            : System.Printing.PageOrientation.Portrait;
        // Any paper size other than A5 or Letter, including null or an unknown label, becomes A4.
        ticket.PageMediaSize = new System.Printing.PageMediaSize(SelectedPrintPaperSize switch
        {
            "A5" => System.Printing.PageMediaSizeName.ISOA5,
            "Letter" => System.Printing.PageMediaSizeName.NorthAmericaLetter,
            _ => System.Printing.PageMediaSizeName.ISOA4
        });
        return new System.Windows.Controls.PrintDialog { PrintQueue = queue, PrintTicket = ticket };
    }

    [RelayCommand]
    private async Task PrintExportAsync()
    { PrepareEditorForOutput(); if (string.IsNullOrWhiteSpace(EffectiveMenuText(Editor))) { _notifications.Show("当前菜单没有内容，无法打印", NotificationLevel.Warning); return; } await PrintMenuAsync(Editor); }
    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        PrepareEditorForOutput();
        // Uses the ExportOptions set when the export view was opened. The third argument is false,
        // where library export passes its team-table flag. The export is recorded only after the
        // file is written, so a cancelled dialog or a write error records nothing.
        try { var model = MenuExportService.Build(Editor, ExportOptions); var dialog = new SaveFileDialog { Filter = "Excel 工作簿|*.xlsx", FileName = MenuExportService.SafeFileName(model.Title, "xlsx") }; if (dialog.ShowDialog() != true) return; MenuExportService.WriteExcel(model, dialog.FileName, false); await _service.RecordExportAsync(Editor.Id, "Excel", _menuSync.DeviceName); LastExportResult = "Excel 已导出：" + dialog.FileName; _notifications.Show(LastExportResult, NotificationLevel.Success); }
        catch (Exception exception) { _logger.Log(AppLogLevel.Error, "MenuAssistant", "ExportExcel", exception.Message, exception); _notifications.Show("Excel 导出失败，未保留不完整文件", NotificationLevel.Error); } }

    [RelayCommand]
    private void OpenExport()
    {
        PrepareEditorForOutput();
        if (string.IsNullOrWhiteSpace(EffectiveMenuText(Editor)))
        {
            _notifications.Show("当前菜单没有内容，无法输出", NotificationLevel.Warning);
            return;
        }
        // Resets export options on each open, seeding the title from the editor's menu name.
        ExportOptions = new MenuExportOptions { Title = Editor.Name };
        OpenPrintPreview(BuildPrintPages(Editor, false));
    }

    private void PrepareEditorForOutput()
    {
        // In multi-meal mode the editor's dish list is emptied, and its text comes from the meal
        // plans instead.
        if (IsMultiMealMode)
        {
            Editor.Dishes = new List<MenuDish>();
            // Each meal plan is cloned, then wrapped in a temporary MenuRecord that carries the
            // editor's shared notes, so the generated text includes them. The editor's own plans
            // are replaced by these rebuilt clones.
            Editor.MealPlans = MultiMealEditors.Select(CloneMealPlan).Select(plan =>
            {
                var menu = new MenuRecord
                {
                    RawMenuText = plan.RawMenuText,
                    HasEscortMeal = plan.EscortGuestCount > 0,
                    EscortLocation = plan.EscortLocation,
                    EscortGuestCount = plan.EscortGuestCount,
                    UnifiedNotes = Editor.UnifiedNotes,
                    Notes = Editor.Notes,
                    InternalNotes = Editor.InternalNotes
                };
                plan.RawMenuText = MenuTextPresentation.BuildMultiMeal(menu, null);
                return plan;
            }).ToList();
            // The editor's top-level text mirrors the first meal plan, or is empty when there are
            // no plans.
            Editor.RawMenuText = Editor.MealPlans.FirstOrDefault()?.RawMenuText ?? string.Empty;
            return;
        }
        Editor.Dishes = EditorDishes.Select(CloneDish).ToList();
        if (!IsMultiMealMode)
        {
            // Only dishes with a non-blank name are used, each with its editor numbering removed
            // and trimmed before the formal text is built.
            var names = EditorDishes.Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
                .Select(dish => MenuTextPresentation.RemoveEditorNumber(dish.DishName).Trim());
            // Clears the raw header before the full text is rebuilt from the dishes.
            Editor.RawHeader = string.Empty;
            Editor.RawMenuText = MenuTextPresentation.Build(Editor, MenuTextPresentation.BuildFormalText(Editor, names));
        }
    }


    [RelayCommand]
    private async Task ExportMenuAsync(MenuRecord? menu)
    { if (menu is null) return; PrepareSchedulingModeForIncoming(menu); Editor = CloneMenu(menu, menu.Id, menu.Name); Replace(EditorDishes, Editor.Dishes); LoadMultiMealEditors(); LoadEditorText(); SaveActiveSchedulingState(); await Task.CompletedTask; OpenExport(); }

    [RelayCommand]
    private void ExportCurrentLibraryMenu(MenuRecord? menu) => ExportLibraryMenus(menu is null ? [] : [menu]);

    [RelayCommand]
    private void ExportMealLibraryMenus(MenuRecord? menu)
    {
        // Selects library menus with the same date part and the same normalized meal period as the
        // given menu. Two menus with no date count as matching. A null menu gives an empty list,
        // which the exporter ignores.
        var menus = menu is null
            ? new List<MenuRecord>()
            : MenuLibraryRecords.Where(x => x.UseDate?.Date == menu.UseDate?.Date && NormalizeMealPeriod(x.MealPeriod) == NormalizeMealPeriod(menu.MealPeriod)).ToList();
        ExportLibraryMenus(menus);
    }

    [RelayCommand]
    private void ExportDayLibraryMenus(MenuRecord? menu)
    {
        // Same as the meal export, but matches on the date alone, so every meal period of that day
        // is included.
        var menus = menu is null
            ? new List<MenuRecord>()
            : MenuLibraryRecords.Where(x => x.UseDate?.Date == menu.UseDate?.Date).ToList();
        ExportLibraryMenus(menus);
    }

    private async void ExportLibraryMenus(IReadOnlyList<MenuRecord> menus, bool useTeamTableLayout = false)
    {
        // The suggested file name uses the first menu's name with a .doc extension. The user can
        // switch to .xlsx through the filter.
        if (menus.Count == 0) return;
        var dialog = new SaveFileDialog { Filter = "Word 文档|*.doc|Excel 工作簿|*.xlsx", FileName = MenuExportService.SafeFileName(menus[0].Name, "doc") }; if (dialog.ShowDialog() != true) return;
        try
        {
            var extension = Path.GetExtension(dialog.FileName);
            for (var index = 0; index < menus.Count; index++)
            {
                // A single menu is written to the chosen path. Several menus get numbered
                // siblings: choosing "Lunch.doc" for three menus writes Lunch-1.doc, Lunch-2.doc
                // and Lunch-3.doc in the same folder.
                var path = menus.Count == 1 ? dialog.FileName : Path.Combine(Path.GetDirectoryName(dialog.FileName)!, $"{Path.GetFileNameWithoutExtension(dialog.FileName)}-{index + 1}{extension}");
                var model = MenuExportService.Build(menus[index], new MenuExportOptions { Title = menus[index].Name });
                // The extension is compared case-insensitively. Anything other than .doc goes to
                // the Excel writer and is recorded as "Excel".
                if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase)) MenuExportService.WriteWord(model, path, useTeamTableLayout);
                else MenuExportService.WriteExcel(model, path, useTeamTableLayout);
                // Each export is recorded right after its file is written. An error part way
                // through leaves earlier files and records in place and skips the success message.
                await _service.RecordExportAsync(menus[index].Id, extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) ? "Word" : "Excel", _menuSync.DeviceName);
            }
            _notifications.Show($"已导出 {menus.Count} 份菜单", NotificationLevel.Success);
        }
        catch (Exception exception) { _logger.Log(AppLogLevel.Error, "MenuAssistant", "ExportLibrary", exception.Message, exception); _notifications.Show("菜单导出失败", NotificationLevel.Error); }
    }

    [RelayCommand]
    private async Task ImportExcelAsync()
    {
        var dialog = new OpenFileDialog { Filter = "菜单文件|*.xlsx;*.xlsm;*.docx|旧版文件|*.xls;*.doc", Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Old .doc files are rejected with a NotSupportedException. Its message is shown to
            // the user unchanged by the handler below.
            if (Path.GetExtension(dialog.FileName).Equals(".doc", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("暂不支持旧版 .doc 文件，请使用 Word 或 WPS 另存为 .docx 后再导入。");
            if (Path.GetExtension(dialog.FileName).Equals(".docx", StringComparison.OrdinalIgnoreCase))
            {
                // Word files go to a new import service, with each diagnostic step written to the
                // log.
                var wordCandidates = new WordMenuImportService().Read(dialog.FileName, step =>
                    _logger.Log(AppLogLevel.Information, "MenuAssistant", "WordImportDiagnostic", step, null));
                // Word candidates replace the banquet candidate list, and the method returns
                // before the Excel sheet path runs.
                Replace(BanquetCandidates, wordCandidates.Select(x => x.Menu));
                NotifyBanquetCandidateGroups();
                // The summary reports three counts: all recognized pages, pages whose status is
                // Valid, and pages already marked as selected.
                ImportSummary = $"Word 识别 {wordCandidates.Count} 页；有效 {wordCandidates.Count(x => x.Menu.Status == BanquetMenuStatus.Valid)}；准备导入 {wordCandidates.Count(x => x.Menu.IsSelected)} 份菜单";
                return;
            }
            Replace(ImportSheets, _excelImport.Read(dialog.FileName, step =>
                _logger.Log(AppLogLevel.Information, "MenuAssistant", "ExcelImportDiagnostic", step, null)));
            // An empty sheet list warns and stops, so the selection and preview below are never
            // reached without a sheet.
            if (!ImportSheets.Any()) { _notifications.Show("Excel 文件中没有可导入的有效工作表。", NotificationLevel.Warning); return; }
            // The first sheet is selected automatically and previewed straight away.
            SelectedImportSheet = ImportSheets[0];
            await PreviewImportAsync();
        }
        catch (Exception exception)
        {
            // Maps exceptions to user messages. FileNotFoundException comes before the IOException
            // arm, so a missing file gets its own message. The IOException arm matches only when
            // the message contains the English "used by another process" text; other IO errors
            // fall to the generic message.
            var message = exception switch
            {
                NotSupportedException => exception.Message,
                FileNotFoundException => "找不到所选文件。",
                UnauthorizedAccessException => "没有权限读取该文件。",
                IOException io when io.Message.Contains("used by another process", StringComparison.OrdinalIgnoreCase) => "文件正在被其他程序独占使用，请关闭后重试。",
                InvalidDataException => exception.Message,
                _ => "无法读取菜单文件，请查看导入诊断日志。"
            };
            // The log gets the full type, message, inner exception and stack trace, while the user
            // sees only the mapped message.
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "MenuImportRead", $"{message} | Exception={exception.GetType().FullName} | Message={exception.Message} | InnerException={exception.InnerException} | StackTrace={exception.StackTrace}", exception);
            _notifications.Show(message, NotificationLevel.Error);
        }
    }

    /// <summary>
    /// 在 Word 中打开源菜单并定位到候选所在页。
    /// </summary>
    [RelayCommand]
    private void OpenImportSourceLocation(MenuImportCandidate? candidate)
    {
        // Stops with a warning when there is no candidate, no source path, or the file no longer
        // exists.
        if (candidate is null
            || string.IsNullOrWhiteSpace(candidate.SourceFileName)
            || !File.Exists(candidate.SourceFileName))
        {
            _notifications.Show("找不到当前导入的源文件。", NotificationLevel.Warning);
            return;
        }
        try
        {
            var extension = Path.GetExtension(candidate.SourceFileName);
            if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // SourceRow is treated as a page number and clamped to at least 1, so a row of
                    // 0 opens page 1. The /g argument asks Word to open at that page.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "winword.exe",
                        Arguments = $"/g {Math.Max(1, candidate.SourceRow)} \"{candidate.SourceFileName}\"",
                        UseShellExecute = true
                    });
                    _notifications.Show($"已打开 Word 并定位到第 {Math.Max(1, candidate.SourceRow)} 页。", NotificationLevel.Information);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // If winword.exe cannot be started, the file opens through its default shell
                    // association, and the user is told which page to look at.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = candidate.SourceFileName,
                        UseShellExecute = true
                    });
                    _notifications.Show($"已打开源文件，请在文档中查看第 {Math.Max(1, candidate.SourceRow)} 页。", NotificationLevel.Information);
                }
                return;
            }
            // Non-Word sources open with their associated program. The user is pointed to
            // SourceLocation rather than a page.
            Process.Start(new ProcessStartInfo { FileName = candidate.SourceFileName, UseShellExecute = true });
            _notifications.Show("已打开 Excel 源文件；请查看 " + candidate.SourceLocation + "。", NotificationLevel.Information);
        }
        catch (Exception exception)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "OpenImportSource", exception.Message, exception);
            _notifications.Show("无法打开源文件，请确认已安装对应的 Office 程序。", NotificationLevel.Error);
        }
    }

    /// <summary>
    /// 把候选菜单的修正写回源文件并重新识别。
    /// </summary>
    [RelayCommand]
    private async Task CorrectImportSourceAsync(MenuImportCandidate? candidate)
    {
        if (candidate is null)
            return;
        try
        {
            // Runs in order: write the correction, mark the candidate, save format learning,
            // record history, then re-import. If any step throws, the later steps are skipped and
            // the exception message is shown to the user.
            _documentCorrection.Apply(candidate);
            candidate.WasCorrected = true;
            await SaveFormatLearningAsync(candidate);
            await SaveImportHistoryAsync(candidate.SourceFileName, candidate.MenuType.ToString(), 0, 1, true);
            _notifications.Show("已直接写回源文件，正在重新识别。", NotificationLevel.Success);
            await ReimportSourceAsync(candidate.SourceFileName);
        }
        catch (Exception exception)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "MenuImportCorrection", exception.Message, exception);
            _notifications.Show("源文件写回失败：" + exception.Message, NotificationLevel.Error);
        }
    }
}

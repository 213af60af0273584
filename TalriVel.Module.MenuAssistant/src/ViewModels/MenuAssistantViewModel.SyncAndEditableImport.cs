/*
 * Reads a user-chosen menu file into editable import candidates and retries a pending sync once no
 * sync is running. Word files are read straight into candidates. Excel files are first split into
 * sheets, the first sheet is selected, and banquet menus are recognized from it. Both paths then
 * apply format learning, replace the candidate list, refresh banquet groups, save import history
 * with success and warning counts, and set a summary.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    private sealed partial class DebounceState
    {
        /// <summary>
        /// Waits 750 ms, then checks up to 20 times at 500 ms intervals whether a sync is running,
        /// about 10.75 s at most; the first idle check dispatches the sync to the UI and returns,
        /// and if all 20 checks find a sync running nothing is dispatched.
        /// </summary>
        internal async Task SyncUntilCurrentAsync()
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(750), cancellation.Token);
                for (var attempt = 0; attempt < 20 && !cancellation.IsCancellationRequested; attempt++)
                {
                    if (!Owner.IsSyncInProgress)
                    {
                        // The Action is created once and cached, so later dispatches reuse the
                        // same delegate.
                        DispatchToUi(SyncCallback ??= new Action(RunSync));
                        return;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(500), cancellation.Token);
                }
            }
            catch (OperationCanceledException) { }
        }
    }

    private async Task BuildEditableImportCandidatesAsync(string path)
    {
        var sheet = SelectedImportSheet;
        // With no selected sheet nothing is recognized and no import history is saved.
        if (sheet is null)
        {
            return;
        }

        var parsed = BanquetMenuRecognitionService.Recognize(sheet, step => _logger.Log(AppLogLevel.Debug, "MenuAssistant", "BanquetRecognition", step));
        // Each recognized menu becomes a candidate whose raw text is its dish names, one per line.
        var candidates = parsed.Select(x => MenuImportCandidate.From(x, path, "Excel", string.Join(Environment.NewLine, x.Dishes.Select(d => d.DishName)))).ToList();
        ApplyKnownFormatLearning(candidates);
        Replace(ImportCandidates, candidates);
        NotifyBanquetCandidateGroups();
        var first = candidates.FirstOrDefault();
        // Candidates with blank Warnings count as successes and the rest as failures; for example
        // 5 candidates with 2 warned give 3 and 2. An empty list saves an empty menu type and zero
        // counts.
        await SaveImportHistoryAsync(path, first?.MenuType.ToString() ?? string.Empty, candidates.Count(x => string.IsNullOrWhiteSpace(x.Warnings)), candidates.Count(x => !string.IsNullOrWhiteSpace(x.Warnings)), false);
        ImportSummary = $"识别菜单 {candidates.Count} 份；成功 {candidates.Count(x => string.IsNullOrWhiteSpace(x.Warnings))}；异常 {candidates.Count(x => !string.IsNullOrWhiteSpace(x.Warnings))}。成本/单价列不会进入菜品。";
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ImportMenuAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "菜单文件|*.xlsx;*.xlsm;*.docx;*.xls;*.doc",
            Multiselect = false
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Earlier results are cleared before reading, so a failed read leaves the lists empty.
            ImportSheets.Clear();
            ImportPreviewRows.Clear();
            BanquetCandidates.Clear();
            ImportCandidates.Clear();

            var path = dialog.FileName;
            _activeImportSourcePath = path;
            var extension = System.IO.Path.GetExtension(path);
            // The extension check ignores case; .doc and .docx take the Word path, and every other
            // extension goes to the Excel reader.
            if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
            {
                var wordCandidates = new WordMenuImportService().Read(path, step => _logger.Log(AppLogLevel.Debug, "MenuAssistant", "WordImportDiagnostic", step));
                // Word candidates also keep the page number where each menu was found.
                var candidates = wordCandidates.Select(c => MenuImportCandidate.From(c.Menu, path, "Word", c.RawText, c.PageNumber)).ToList();
                ApplyKnownFormatLearning(candidates);
                Replace(ImportCandidates, candidates);
                NotifyBanquetCandidateGroups();
                var first = candidates.FirstOrDefault();
                await SaveImportHistoryAsync(path, first?.MenuType.ToString() ?? string.Empty, candidates.Count(x => string.IsNullOrWhiteSpace(x.Warnings)), candidates.Count(x => !string.IsNullOrWhiteSpace(x.Warnings)), false);
                ImportSummary = $"Word 识别 {candidates.Count} 页；成功 {candidates.Count(x => string.IsNullOrWhiteSpace(x.Warnings))}；异常 {candidates.Count(x => !string.IsNullOrWhiteSpace(x.Warnings))}。异常卡片可打开并定位源文件，修改后再重新识别。";
                return;
            }

            var sheets = _excelImport.Read(path, step => _logger.Log(AppLogLevel.Debug, "MenuAssistant", "ExcelImportDiagnostic", step));
            Replace(ImportSheets, sheets);
            if (!ImportSheets.Any())
            {
                _notifications.Show("Excel 文件中没有可导入的有效工作表。", NotificationLevel.Warning);
                return;
            }

            // The first sheet must be selected before the next call, because recognition reads
            // SelectedImportSheet.
            SelectedImportSheet = ImportSheets[0];
            await BuildEditableImportCandidatesAsync(path);
        }
        catch (Exception ex)
        {
            // Any read or recognition failure is logged and shown to the user, and the lists stay
            // as the failed step left them.
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "MenuImportRead", ex.Message, ex);
            _notifications.Show(ex.Message, NotificationLevel.Error);
        }
    }
}

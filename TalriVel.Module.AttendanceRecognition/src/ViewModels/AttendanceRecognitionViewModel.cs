using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Core.Models;
using TalriVel.Module.AttendanceRecognition.Models;
using TalriVel.Module.AttendanceRecognition.Services;

namespace TalriVel.Module.AttendanceRecognition.ViewModels;

/// <summary>
/// 考勤识别页面：模板管理、模板预览与手工录入、图片/PDF 识别与校对、学习样本、生成 Excel、历史与统计。
/// </summary>
public sealed partial class AttendanceRecognitionViewModel(
    IAttendanceTemplateService templates,
    IAttendanceTemplateRegionService regions,
    IAttendanceExcelService excel,
    IAttendanceHistoryService generationHistory,
    IAttendanceOcrHistoryService ocrHistory,
    IAttendanceCellLearningSampleService learningSamples,
    IAttendanceOcrService ocr,
    IAiModelService models,
    INotificationService notifications,
    IDialogService dialogs) : ObservableObject
{
    /// <summary>
    /// Built by PreviewTemplate from the current fields and dropped when the template changes.
    /// Template-mode recognition and the statistics both need it.
    /// </summary>
    private AttendanceTemplatePreview? preview;
    /// <summary>
    /// One day number per preview date column, in the order of preview.Dates. It maps a recognized
    /// cell's day back to its column.
    /// </summary>
    private IReadOnlyList<int> previewDays = [];
    /// <summary>
    /// Set only after a recognition completes, so a cancelled or failed run keeps the previous
    /// result and context for confirmation.
    /// </summary>
    private AttendanceOcrResult? lastResult;
    /// <summary>
    /// Null when the last recognition ran without a template. Confirmation then matches rows by
    /// name and uses Guid.Empty as the template id.
    /// </summary>
    private AttendanceRecognitionContext? lastContext;
    /// <summary>
    /// Non-null only while a recognition runs, so a cancel at any other time does nothing.
    /// </summary>
    private CancellationTokenSource? recognitionCancellation;

    [ObservableProperty] private AttendanceTemplate? selectedTemplate;
    [ObservableProperty] private string templateName = "";
    [ObservableProperty] private string excelFilePath = "";
    [ObservableProperty] private string worksheetName = "";
    [ObservableProperty] private string employeeNameRange = "";
    [ObservableProperty] private string dateRange = "";
    [ObservableProperty] private string attendanceRange = "";
    [ObservableProperty] private string sourcePath = "";
    [ObservableProperty] private bool useTemplate = true;
    [ObservableProperty] private string? previewPath;
    [ObservableProperty] private AttendanceOcrQuality? quality;
    [ObservableProperty] private bool usedOcrModel;
    [ObservableProperty] private AiModelStatus? modelStatus;
    [ObservableProperty] private AttendanceLearningReport? learningReport;
    [ObservableProperty] private AttendanceCellLearningSample? selectedSample;
    [ObservableProperty] private int year = DateTime.Today.Year;
    [ObservableProperty] private int month = DateTime.Today.Month;
    [ObservableProperty] private string outputPath = "";
    [ObservableProperty] private IReadOnlyList<AttendanceEmployeeStatistics> statistics = [];
    /// <summary>
    /// Drives both commands: Recognize is disabled and CancelRecognition enabled while busy.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RecognizeCommand), nameof(CancelRecognitionCommand))]
    private bool isBusy;

    public ObservableCollection<AttendanceTemplate> Templates { get; } = [];
    public ObservableCollection<string> Dates { get; } = [];
    public ObservableCollection<AttendanceEditorRow> EditorRows { get; } = [];
    public ObservableCollection<AttendanceOcrEditorRow> OcrRows { get; } = [];
    public ObservableCollection<AttendanceCellLearningSample> RecentSamples { get; } = [];
    public ObservableCollection<AttendanceGenerationHistory> GenerationHistory { get; } = [];
    public ObservableCollection<AttendanceOcrHistory> OcrHistory { get; } = [];

    partial void OnSelectedTemplateChanged(AttendanceTemplate? value)
    {
        TemplateName = value?.Name ?? "";
        ExcelFilePath = value?.ExcelFilePath ?? "";
        WorksheetName = value?.WorksheetName ?? "";
        EmployeeNameRange = value?.EmployeeNameRange ?? "";
        DateRange = value?.DateRange ?? "";
        AttendanceRange = value?.AttendanceRange ?? "";
        // The grid belongs to the previous template; Preview reloads it for this one.
        preview = null;
        Dates.Clear();
        EditorRows.Clear();
    }

    /// <summary>读取模板、历史、学习样本与 OCR 模型状态。</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        await RunAsync("加载考勤数据失败", async () =>
        {
            // The list is rebuilt from fresh objects, so the selection is restored by id. An id
            // that is no longer present selects nothing, which clears the fields.
            var selectedId = SelectedTemplate?.Id;
            Templates.Clear();
            foreach (var template in await templates.GetAllAsync()) Templates.Add(template);
            SelectedTemplate = Templates.FirstOrDefault(template => template.Id == selectedId);
            await RefreshHistoryAsync();
            await RefreshLearningAsync();
            ModelStatus = models.GetStatus(AiModelService.PpOcrV5Id);
        });
    }

    [RelayCommand]
    private void NewTemplate() => SelectedTemplate = null;

    [RelayCommand]
    private void BrowseTemplate()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "选择 Excel 考勤模板", Filter = "Excel 模板 (*.xlsx)|*.xlsx" };
        if (dialog.ShowDialog() == true) ExcelFilePath = dialog.FileName;
    }

    [RelayCommand]
    private void AutoDetectRanges()
    {
        try
        {
            // A blank worksheet name is passed as null. The detected sheet and ranges then replace
            // all four fields.
            var detection = regions.Detect(ExcelFilePath, string.IsNullOrWhiteSpace(WorksheetName) ? null : WorksheetName);
            WorksheetName = detection.WorksheetName;
            EmployeeNameRange = detection.EmployeeNameRange;
            DateRange = detection.DateRange;
            AttendanceRange = detection.AttendanceRange;
            notifications.Show($"已识别区域：姓名 {detection.EmployeeNameRange}，日期 {detection.DateRange}", NotificationLevel.Success);
        }
        catch (Exception exception)
        {
            dialogs.Error("自动识别区域失败", exception.Message);
        }
    }

    [RelayCommand]
    private async Task SaveTemplateAsync()
    {
        await RunAsync("保存模板失败", async () =>
        {
            var saved = await templates.SaveAsync(CurrentTemplate());
            // LoadAsync reports its own errors and restores the old selection, which is none for a
            // new template. The saved template is therefore reselected by the id the store
            // returned.
            await LoadAsync();
            SelectedTemplate = Templates.FirstOrDefault(template => template.Id == saved.Id);
            notifications.Show("考勤模板已保存", NotificationLevel.Success);
        });
    }

    [RelayCommand]
    private async Task DeleteTemplateAsync()
    {
        if (SelectedTemplate is null || !dialogs.Confirm("删除考勤模板", $"确定删除模板“{SelectedTemplate.Name}”？Excel 文件本身不会被删除。", true)) return;
        await RunAsync("删除模板失败", async () =>
        {
            // The id is read before the selection is cleared.
            await templates.DeleteAsync(SelectedTemplate.Id);
            SelectedTemplate = null;
            await LoadAsync();
        });
    }

    /// <summary>预览模板区域，并把模板中现有的考勤值载入手工录入表格。</summary>
    [RelayCommand]
    private void PreviewTemplate()
    {
        try
        {
            preview = excel.Preview(CurrentTemplate());
            // A header without a usable day falls back to its position: column index 2 labelled
            // "周三" gives day 3, while "8/5" gives 5.
            previewDays = preview.Dates.Select((date, index) => ParseDay(date) ?? index + 1).ToArray();
            Dates.Clear();
            foreach (var date in preview.Dates) Dates.Add(date);
            EditorRows.Clear();
            foreach (var employee in preview.Employees) EditorRows.Add(new AttendanceEditorRow(employee.RowOffset, employee.Name, preview.Dates, employee.Values));
            RefreshStatistics();
        }
        catch (Exception exception)
        {
            dialogs.Error("模板预览失败", exception.Message);
        }
    }

    [RelayCommand]
    private void BrowseSource()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "选择考勤图片或 PDF", Filter = "考勤图片或 PDF (*.jpg;*.jpeg;*.png;*.bmp;*.pdf)|*.jpg;*.jpeg;*.png;*.bmp;*.pdf" };
        if (dialog.ShowDialog() == true) SourcePath = dialog.FileName;
    }

    /// <summary>在后台线程识别考勤图片；按模板识别时使用预览得到的员工与日期。</summary>
    [RelayCommand(CanExecute = nameof(CanRecognize))]
    private async Task RecognizeAsync()
    {
        // Template mode needs the template grid, so it is built once here. If it still fails, the
        // preview has already shown the error and recognition stops.
        if (UseTemplate && preview is null) PreviewTemplate();
        if (UseTemplate && preview is null) return;
        // A null context means free recognition. Without a selected template the id is Guid.Empty.
        var context = UseTemplate ? new AttendanceRecognitionContext(SelectedTemplate?.Id ?? Guid.Empty, preview!.Employees.Select(employee => employee.Name).ToArray(), previewDays) : null;
        recognitionCancellation = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            // The path and token are read here so the background run does not touch view-model
            // state.
            var path = SourcePath;
            var token = recognitionCancellation.Token;
            // Passing the token to Task.Run also cancels before the work starts. Both paths
            // surface as OperationCanceledException.
            var result = await Task.Run(() => ocr.RecognizeAsync(path, context, token), token);
            lastResult = result;
            lastContext = context;
            PreviewPath = result.PreviewPath;
            Quality = result.Quality;
            UsedOcrModel = result.UsedOcrModel;
            OcrRows.Clear();
            foreach (var employee in result.Employees) OcrRows.Add(new AttendanceOcrEditorRow(employee));
            notifications.Show($"识别完成：{result.Employees.Count} 人，{result.Quality.ReviewCellCount} 处需要人工确认", NotificationLevel.Success);
        }
        catch (OperationCanceledException)
        {
            notifications.Show("已取消识别", NotificationLevel.Warning);
        }
        catch (Exception exception)
        {
            dialogs.Error("考勤识别失败", exception.Message);
        }
        finally
        {
            IsBusy = false;
            // Cleared so that a cancel after the run does not reach a disposed source.
            recognitionCancellation.Dispose();
            recognitionCancellation = null;
            ModelStatus = models.GetStatus(AiModelService.PpOcrV5Id);
        }
        // Runs after success, failure or cancel alike, once the busy state has ended.
        await RunAsync("读取学习样本失败", RefreshLearningAsync);
    }

    private bool CanRecognize() => !IsBusy;

    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void CancelRecognition() => recognitionCancellation?.Cancel();

    /// <summary>
    /// 确认校对结果：每个单元格的最终状态回写学习样本，结果填入手工录入表格，并记录识别历史。
    /// </summary>
    [RelayCommand]
    private async Task ConfirmRecognitionAsync()
    {
        if (lastResult is null) return;
        await RunAsync("确认识别结果失败", async () =>
        {
            var templateId = lastContext?.TemplateId ?? Guid.Empty;
            foreach (var row in OcrRows)
            {
                // Template mode reports the template's row offset; free mode matches rows by name.
                var editorRow = EditorRows.FirstOrDefault(item => lastContext is not null ? item.RowOffset == row.SourceRow : item.Name == row.Name);
                foreach (var cell in row.Cells)
                {
                    // Every cell is recorded, changed or not, with both the AI status and the
                    // confirmed status.
                    await learningSamples.ApplyCorrectionAsync(templateId, lastResult.SourcePath, row.SourceRow, cell.Day, cell.AiStatus, cell.Status);
                    // IndexOf gives -1 for a day that is not among the preview columns, so that
                    // cell goes only to learning. With headers 26..31 followed by 1, day 1 maps to
                    // offset 6.
                    var dayOffset = previewDays.ToList().IndexOf(cell.Day);
                    if (editorRow is not null && dayOffset >= 0 && dayOffset < editorRow.Days.Count) editorRow.Days[dayOffset].Status = cell.Status;
                }
            }
            // Records the output path as currently entered, which may be empty.
            await ocrHistory.AddAsync(new AttendanceOcrHistory(Guid.NewGuid(), lastResult.RecognizedAt, Path.GetFileName(lastResult.SourcePath),
                lastContext is null ? "自由识别" : SelectedTemplate?.Name ?? "", "已确认", OutputPath, lastResult.Quality.StatusConfidence));
            RefreshStatistics();
            await RefreshHistoryAsync();
            await RefreshLearningAsync();
            notifications.Show("校对结果已确认并用于本地学习", NotificationLevel.Success);
        });
    }

    [RelayCommand]
    private async Task RefreshLearningAsync()
    {
        LearningReport = await learningSamples.GetReportAsync(SelectedTemplate?.Id ?? Guid.Empty);
        RecentSamples.Clear();
        foreach (var sample in await learningSamples.GetRecentAsync()) RecentSamples.Add(sample);
    }

    [RelayCommand]
    private async Task DeleteSampleAsync()
    {
        if (SelectedSample is null) return;
        await RunAsync("删除学习样本失败", async () =>
        {
            await learningSamples.DeleteAsync(SelectedSample);
            await RefreshLearningAsync();
        });
    }

    [RelayCommand]
    private async Task CleanupLowQualityAsync()
    {
        if (!dialogs.Confirm("清理学习样本", "将删除未确认以及经常被纠正的学习样本。是否继续？", true)) return;
        await RunAsync("清理学习样本失败", async () =>
        {
            await learningSamples.DeleteLowQualityAsync(SelectedTemplate?.Id);
            await RefreshLearningAsync();
        });
    }

    [RelayCommand]
    private void BrowseOutput()
    {
        // The month is padded to two digits: template "A" in March gives "A-" plus the year plus
        // "03.xlsx".
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "保存考勤结果", Filter = "Excel 文件 (*.xlsx)|*.xlsx", FileName = $"{TemplateName}-{Year}{Month:00}.xlsx" };
        if (dialog.ShowDialog() == true) OutputPath = dialog.FileName;
    }

    /// <summary>把手工录入表格中的考勤写入模板副本，并记录生成历史。</summary>
    [RelayCommand]
    private async Task GenerateAsync()
    {
        await RunAsync("生成考勤 Excel 失败", async () =>
        {
            var template = CurrentTemplate();
            // Writes synchronously on the calling thread, with one input per editor cell.
            var result = excel.Generate(new AttendanceGenerationRequest(template, Year, Month, OutputPath, BuildInputs()));
            await generationHistory.AddAsync(new AttendanceGenerationHistory(Guid.NewGuid(), result.GeneratedAt, template.Id, template.Name, Year, Month, result.OutputPath, "成功", result.WrittenCells));
            RefreshStatistics();
            await RefreshHistoryAsync();
            notifications.Show($"已生成考勤文件，写入 {result.WrittenCells} 个单元格", NotificationLevel.Success);
        });
    }

    [RelayCommand]
    private void RefreshStatistics() =>
        Statistics = preview is null ? [] : AttendanceStatisticsService.Calculate(BuildInputs(), preview.Employees, Dates.Count);

    private async Task RefreshHistoryAsync()
    {
        GenerationHistory.Clear();
        foreach (var item in await generationHistory.GetRecentAsync()) GenerationHistory.Add(item);
        OcrHistory.Clear();
        foreach (var item in await ocrHistory.GetRecentAsync()) OcrHistory.Add(item);
    }

    /// <summary>
    /// A new template gets Guid.Empty and the current time for both timestamps. All text fields are
    /// trimmed.
    /// </summary>
    private AttendanceTemplate CurrentTemplate() => new(
        SelectedTemplate?.Id ?? Guid.Empty, TemplateName.Trim(), ExcelFilePath.Trim(), WorksheetName.Trim(),
        EmployeeNameRange.Trim(), DateRange.Trim(), AttendanceRange.Trim(),
        SelectedTemplate?.CreatedAt ?? DateTimeOffset.Now, SelectedTemplate?.UpdatedAt ?? DateTimeOffset.Now);

    private IReadOnlyList<AttendanceInput> BuildInputs() =>
        EditorRows.SelectMany(row => row.Days.Select(day => new AttendanceInput(row.RowOffset, day.DayOffset, row.Name, day.Status))).ToArray();

    /// <summary>日期表头取最后一组 1–31 的数字，例如“8/5”为 5，“12日”为 12。</summary>
    private static int? ParseDay(string label)
    {
        // The last number wins. A value outside 1–31, or one too long to fit an int, yields null;
        // "12月40" gives null.
        var matches = Regex.Matches(label, @"\d+");
        return matches.Count > 0 && int.TryParse(matches[^1].Value, out var day) && day is >= 1 and <= 31 ? day : null;
    }

    /// <summary>
    /// Shows only the exception message under the given title. Nothing is rethrown, so the caller
    /// continues after a failure.
    /// </summary>
    private async Task RunAsync(string title, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            dialogs.Error(title, exception.Message);
        }
    }
}

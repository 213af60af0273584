/*
 * Runs attendance-sheet OCR: it loads the image, preprocesses it into color and binary versions,
 * detects the table grid, and reads employee rows and day cells. Without a template context, it
 * takes as header the row among the first eight with the most parsed day numbers and reads the
 * rows below it. With a context, it maps template employees and days onto fixed grid positions.
 * Each cell is tried against learned samples first, then the pixel rules, and it is sent to the
 * text recognizer only when the result is a blank flagged for review. Cell results roll up into
 * employee entries and a quality summary.
 */
using System.Linq;
using OpenCvSharp;
using TalriVel.Core.Models;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public sealed class AttendanceOcrService : IAttendanceOcrService
{
    private readonly IAiModelService _models;
    private readonly IAttendanceImageLoader _loader;
    private readonly IAttendanceImagePreprocessor _preprocessor;
    private readonly IAttendanceTableDetector _tableDetector;
    private readonly IAttendanceTextRecognizer _textRecognizer;
    private readonly IAttendanceCellInterpreter _cellInterpreter;
    /// <summary>
    /// Optional: when null, learned lookups return null and no samples are saved.
    /// </summary>
    private readonly IAttendanceCellLearningSampleService? _learningSamples;
    /// <summary>
    /// In the untemplated path, name confidences below this value count toward the quality
    /// summary's review total.
    /// </summary>
    public const double ReviewThreshold = 0.75;

    public AttendanceOcrService(
        IAiModelService models,
        IAttendanceImageLoader loader,
        IAttendanceImagePreprocessor preprocessor,
        IAttendanceTableDetector tableDetector,
        IAttendanceTextRecognizer textRecognizer,
        IAttendanceCellInterpreter cellInterpreter,
        IAttendanceCellLearningSampleService? learningSamples = null)
    {
        _models = models;
        _loader = loader;
        _preprocessor = preprocessor;
        _tableDetector = tableDetector;
        _textRecognizer = textRecognizer;
        _cellInterpreter = cellInterpreter;
        _learningSamples = learningSamples;
    }

    public async Task<AttendanceOcrResult> RecognizeAsync(
        string path,
        AttendanceRecognitionContext? context = null,
        CancellationToken cancellationToken = default)
    {
        using var document = _loader.Load(path);
        using var processed = _preprocessor.Process(document.Image);
        var grid = _tableDetector.Detect(processed.Binary);
        // The model status is read once. When the model is not installed, no recognizer calls are
        // made: header detection is skipped, names stay empty and cells are judged from pixels
        // alone.
        var modelAvailable = _models.GetStatus("ocr.pp-ocrv5").IsInstalled;
        if (context is not null)
            return await RecognizeTemplateAsync(path, document, processed, grid, modelAvailable, context, cancellationToken);

        var headerRow = 0;
        var dayColumns = new List<(int Column, int Day, double Confidence)>();
        if (modelAvailable)
        {
            var best = new List<(int Column, int Day, double Confidence)>();
            // Column 0 is skipped as the name column. A row replaces the best only with strictly
            // more days, so ties keep the earlier row. If no row parses any day, headerRow stays
            // 0.
            for (var row = 0; row < Math.Min(grid.RowCount, 8); row++)
            {
                var candidate = new List<(int Column, int Day, double Confidence)>();
                for (var column = 1; column < grid.ColumnCount; column++)
                {
                    using var cell = new Mat(processed.Color, grid.GetCell(row, column));
                    var prediction = await _textRecognizer.RecognizeAsync(cell, cancellationToken);
                    if (TryParseDay(prediction.Text, out var day))
                        candidate.Add((column, day, prediction.Confidence));
                }

                if (candidate.Count > best.Count)
                {
                    best = candidate;
                    headerRow = row;
                }
            }
            dayColumns.AddRange(best.OrderBy(item => item.Column).Select(item => (item.Column, item.Day, item.Confidence)));
        }
        // Fallback mapping: column n is taken as day n for at most 31 columns. A 20-column grid
        // gives days 1–19, each at 0.45 confidence.
        if (dayColumns.Count == 0)
            dayColumns.AddRange(Enumerable.Range(1, Math.Min(31, grid.ColumnCount - 1)).Select(column => (column, column, 0.45)));

        var employees = new List<AttendanceOcrEmployeeResult>();
        // Employees start below the header row, which is row 1 when the header search found
        // nothing.
        for (var row = headerRow + 1; row < grid.RowCount; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var namePrediction = OcrTextPrediction.Empty;
            if (modelAvailable)
            {
                using var nameCell = new Mat(processed.Color, grid.GetCell(row, 0));
                namePrediction = await _textRecognizer.RecognizeAsync(nameCell, cancellationToken);
            }
            var cells = new List<AttendanceOcrCellResult>();
            foreach (var dayColumn in dayColumns)
            {
                using var cell = new Mat(processed.Binary, grid.GetCell(row, dayColumn.Column));
                // Guid.Empty makes the lookup return null, so learned samples never apply in this
                // path. Samples are still saved under Guid.Empty.
                var learned = await FindLearnedInterpretationAsync(Guid.Empty, cell, cancellationToken);
                // The interpreter first runs without OCR text, so only ink and shape rules can set
                // a status.
                var interpretation = learned ?? _cellInterpreter.Interpret(cell, OcrTextPrediction.Empty);
                // Only blank results flagged for review get the costlier OCR pass on the color
                // cell. That second interpretation replaces the first.
                if (modelAvailable && interpretation.Status.Length == 0 && interpretation.RequiresReview)
                {
                    using var colorCell = new Mat(processed.Color, grid.GetCell(row, dayColumn.Column));
                    var prediction = await _textRecognizer.RecognizeAsync(colorCell, cancellationToken);
                    interpretation = _cellInterpreter.Interpret(cell, prediction);
                }
                if (_learningSamples is not null)
                    await SaveLearningSampleAsync(Guid.Empty, path, row, dayColumn.Day, cell, interpretation.Status, cancellationToken);
                cells.Add(new(dayColumn.Day, interpretation.Status, interpretation.Confidence, interpretation.OcrText, interpretation.RequiresReview));
            }
            // A row is kept when it has a recognized name or any non-blank cell. Unnamed rows
            // whose cells are all blank are dropped.
            if (!string.IsNullOrWhiteSpace(namePrediction.Text) || !cells.All(cell => cell.Status.Length == 0))
            {
                // Placeholder names are numbered among kept employees. With two employees already
                // kept, the next unnamed one gets suffix 3.
                var name = string.IsNullOrWhiteSpace(namePrediction.Text) ? $"待确认人员{employees.Count + 1}" : namePrediction.Text.Trim();
                employees.Add(new(row, name, namePrediction.Confidence, cells));
            }
        }

        var all = employees.SelectMany(employee => employee.Cells).ToArray();
        // The summary holds three averages (name, header-day and cell confidence) and a review
        // count. That count adds low-confidence names to cells flagged for review.
        var quality = new AttendanceOcrQuality(
            AverageOrZero(employees.Select(employee => employee.NameConfidence)),
            AverageOrZero(dayColumns.Select(item => item.Confidence)),
            AverageOrZero(all.Select(cell => cell.Confidence)),
            employees.Count(employee => employee.NameConfidence < ReviewThreshold)
                + all.Count(cell => cell.RequiresReview));
        return new AttendanceOcrResult(path, document.PreviewPath, DateTimeOffset.Now, employees, quality, modelAvailable);
    }

    private async Task<AttendanceOcrResult> RecognizeTemplateAsync(
        string path,
        AttendanceImageDocument document,
        AttendancePreprocessedImage processed,
        AttendanceTableGrid grid,
        bool modelAvailable,
        AttendanceRecognitionContext context,
        CancellationToken cancellationToken)
    {
        if (context.EmployeeNames.Count == 0 || context.Days.Count == 0)
            throw new InvalidDataException("模板没有可识别的员工或日期配置。");
        // A grid with at least one more row than employees treats row 0 as a header and ignores
        // extra rows. Ten employees on an 11-row grid gives an offset of 1. Columns follow the
        // same rule.
        var rowOffset = grid.RowCount >= context.EmployeeNames.Count + 1 ? 1 : 0;
        var columnOffset = grid.ColumnCount >= context.Days.Count + 1 ? 1 : 0;
        // With an offset of 0, this check passes only when the grid size equals the template count
        // exactly. A 9-row grid for ten employees throws.
        if (grid.RowCount < context.EmployeeNames.Count + rowOffset || grid.ColumnCount < context.Days.Count + columnOffset)
            throw new InvalidDataException("照片中的考勤区域与所选模板大小不匹配。");
        var employees = new List<AttendanceOcrEmployeeResult>();
        for (var employeeIndex = 0; employeeIndex < context.EmployeeNames.Count; employeeIndex++)
        {
            var cells = new List<AttendanceOcrCellResult>();
            for (var dayIndex = 0; dayIndex < context.Days.Count; dayIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var row = employeeIndex + rowOffset;
                var column = dayIndex + columnOffset;
                using var binaryCell = new Mat(processed.Binary, grid.GetCell(row, column));
                // Unlike the untemplated path, this lookup uses the real template id, so a learned
                // match can skip the pixel rules.
                var learned = await FindLearnedInterpretationAsync(context.TemplateId, binaryCell, cancellationToken);
                var interpretation = learned ?? _cellInterpreter.Interpret(binaryCell, OcrTextPrediction.Empty);
                if (modelAvailable && interpretation.Status.Length == 0 && interpretation.RequiresReview)
                {
                    using var colorCell = new Mat(processed.Color, grid.GetCell(row, column));
                    var prediction = await _textRecognizer.RecognizeAsync(colorCell, cancellationToken);
                    interpretation = _cellInterpreter.Interpret(binaryCell, prediction);
                }
                if (_learningSamples is not null)
                    await SaveLearningSampleAsync(
                        context.TemplateId,
                        path,
                        employeeIndex,
                        context.Days[dayIndex],
                        binaryCell,
                        interpretation.Status,
                        cancellationToken);
                cells.Add(new(context.Days[dayIndex], interpretation.Status, interpretation.Confidence, interpretation.OcrText, interpretation.RequiresReview));
            }
            // Names come from the template, so name confidence is fixed at 1. The summary also
            // sets the name and header averages to 1.
            employees.Add(new(employeeIndex, context.EmployeeNames[employeeIndex], 1, cells));
        }

        var all = employees.SelectMany(employee => employee.Cells).ToArray();
        var quality = new AttendanceOcrQuality(
            1,
            1,
            AverageOrZero(all.Select(cell => cell.Confidence)),
            all.Count(cell => cell.RequiresReview));
        return new AttendanceOcrResult(path, document.PreviewPath, DateTimeOffset.Now, employees, quality, modelAvailable);
    }

    private async Task SaveLearningSampleAsync(
        Guid templateId,
        string path,
        int row,
        int day,
        Mat cell,
        string status,
        CancellationToken cancellationToken)
    {
        // Save failures are swallowed so OCR continues. If cancellation was requested, the
        // exception propagates instead.
        try
        {
            await _learningSamples!.SaveAsync(templateId, path, row, day, cell, status, cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A failed learning cache must not interrupt OCR.
        }
    }

    /// <summary>
    /// Returns null when no sample store exists, the template id is empty, nothing matches, or the
    /// lookup fails without cancellation. OcrText records the similarity as a whole percent and the
    /// number of candidate samples.
    /// </summary>
    private async Task<AttendanceCellInterpretation?> FindLearnedInterpretationAsync(
        Guid templateId,
        Mat cell,
        CancellationToken cancellationToken)
    {
        if (_learningSamples is null || templateId == Guid.Empty)
            return null;
        try
        {
            var match = await _learningSamples.FindMatchAsync(templateId, cell, cancellationToken);
            return match is null ? null :
                new(match.SuggestedStatus, match.Confidence,
                    $"local-learning:{match.Similarity:P0}; samples:{match.CandidateCount}");
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private static bool TryParseDay(string text, out int day)
    {
        // All digits are joined before parsing: "1日" gives 1 and "3 1" gives 31. "12/3" becomes
        // 123 and is rejected as out of range.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out day) && day is >= 1 and <= 31;
    }

    private static double AverageOrZero(IEnumerable<double> values)
    {
        var array = values.ToArray();
        // The empty check is needed because Average throws on an empty sequence. Empty collections
        // report 0.
        return array.Length == 0 ? 0 : array.Average();
    }
}

/*
 * Checks the attendance module end to end through the services it registers itself, using a fresh
 * temp root for each test. MakeTemplate writes a small workbook and DrawSheet draws a ruled PNG,
 * and both use the same three names. The tests take a template from range detection through
 * saving, previewing and deleting it, then through recognition, confirmation and generation.
 * Recognition runs on the rules alone unless the PP-OCRv5 test has copied model files into its
 * root first. Every test that drives the view model ends by checking that no error dialog was
 * recorded.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using OpenCvSharp;
using TalriVel.Module.AttendanceRecognition.Models;
using TalriVel.Module.AttendanceRecognition.Module;
using TalriVel.Module.AttendanceRecognition.Services;
using TalriVel.Module.AttendanceRecognition.ViewModels;

namespace TalriVel.Tests.Attendance;

/// <summary>The module's services as it registers them, over a temp data root; OpenCV needs linux-x64 + libgtk-3-0.</summary>
public sealed class AttendanceRecognitionTests : IDisposable
{
    /// <summary>
    /// The same three names go into the template rows and into the recognition context, so results
    /// can be compared against this array.
    /// </summary>
    private static readonly string[] Names = ["ANNA", "BOB", "CARL"];
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and its own
    /// service provider.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "attendance-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider provider;
    private readonly RecordingDialogs dialogs;

    public AttendanceRecognitionTests()
    {
        Directory.CreateDirectory(root);
        var services = new ServiceCollection().AddTestShell(root);
        // The module registers on top of the test shell, so the view models resolve with the
        // shell's recording dialogs.
        new AttendanceRecognitionModule().RegisterServices(services);
        provider = services.BuildServiceProvider();
        dialogs = provider.GetRequiredService<RecordingDialogs>();
    }

    public void Dispose()
    {
        // The provider is disposed before the folder is removed, so the disposable services it
        // created are released first.
        provider.Dispose();
        TestShell.Delete(root);
    }

    [Fact]
    public async Task TemplateRangesAreDetectedSavedPreviewedAndDeleted()
    {
        var vm = provider.GetRequiredService<AttendanceRecognitionViewModel>();
        // With 31 days, day 1 goes to column 3 (C) and day 31 to column 33 (AG), and names fill B4
        // to B6, which gives the expected ranges.
        vm.ExcelFilePath = MakeTemplate(31);
        vm.AutoDetectRangesCommand.Execute(null);
        Assert.Equal(("考勤", "B4:B6", "C3:AG3", "C4:AG6"), (vm.WorksheetName, vm.EmployeeNameRange, vm.DateRange, vm.AttendanceRange));

        vm.TemplateName = "八月";
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        // Preview needs the saved template, so it must come after the save.
        vm.PreviewTemplateCommand.Execute(null);
        Assert.Equal("八月", Assert.Single(vm.Templates).Name);
        Assert.Equal(31, vm.Dates.Count);
        Assert.Equal(Names, vm.EditorRows.Select(row => row.Name));

        await vm.DeleteTemplateCommand.ExecuteAsync(null);
        Assert.Empty(vm.Templates);
        // Deleting must clear both the view model's list and the stored templates.
        Assert.Empty(await provider.GetRequiredService<IAttendanceTemplateService>().GetAllAsync());
        Assert.Empty(dialogs.Errors);
    }

    [Fact]
    public async Task DrawnGridIsRecognisedInTemplateModeWithRulesOnly()
    {
        // There is a header row, three name rows, the name column and five day columns. The ticks
        // go to the first employee on day 1 and the third employee on day 3.
        var image = DrawSheet(4, 6, (mat, cell) => { Tick(mat, cell(1, 1)); Tick(mat, cell(3, 3)); });
        var context = new AttendanceRecognitionContext(Guid.NewGuid(), Names, [1, 2, 3, 4, 5]);

        var result = await provider.GetRequiredService<IAttendanceOcrService>().RecognizeAsync(image, context);

        Assert.False(result.UsedOcrModel);
        Assert.Equal(Names, result.Employees.Select(employee => employee.Name));
        // Source rows count from the first name row, so the header row is not numbered.
        Assert.Equal([0, 1, 2], result.Employees.Select(employee => employee.SourceRow));
        Assert.Equal(["√", "", "", "", ""], result.Employees[0].Cells.Select(cell => cell.Status));
        Assert.Equal(["", "", "√", "", ""], result.Employees[2].Cells.Select(cell => cell.Status));
        // The context asks for seven days, but the grid has only five day columns, so recognition
        // must refuse it.
        await Assert.ThrowsAsync<InvalidDataException>(() => provider.GetRequiredService<IAttendanceOcrService>()
            .RecognizeAsync(image, context with { Days = [1, 2, 3, 4, 5, 6, 7] }));
    }

    [Fact]
    public async Task ConfirmedCorrectionReachesItsSampleAndTheNextRunMatchesIt()
    {
        var vm = await PreviewedViewModelAsync(5);
        vm.SourcePath = DrawSheet(4, 6, (mat, cell) =>
        {
            Tick(mat, cell(1, 1));
            // This fills a block 8 px in from each side of the 70 by 60 cell (70-8-54 = 8 and
            // 60-8-44 = 8). It is a solid mark, not a tick.
            Cv2.Rectangle(mat, cell(2, 2) with { X = cell(2, 2).X + 8, Y = cell(2, 2).Y + 8, Width = 54, Height = 44 }, Scalar.Black, -1);
        });
        await vm.RecognizeCommand.ExecuteAsync(null);
        // Row 1, cell 1 is the second employee on day 2, the cell that holds the block.
        var marked = vm.OcrRows[1].Cells[1];
        Assert.NotEqual("请假", marked.Status);

        marked.Status = "请假";
        await vm.ConfirmRecognitionCommand.ExecuteAsync(null);
        // The count of 15 is 3 employees by 5 days, and all of them are confirmed. Only the block
        // cell was changed.
        Assert.Equal(15, vm.LearningReport!.ConfirmedCount);
        Assert.Equal(1, vm.LearningReport.CorrectionCount);
        Assert.Equal("请假", vm.EditorRows[1].Days[1].Status);
        Assert.Single(vm.OcrHistory);

        // Running again on the same image has to match the learned sample, and the text marks it
        // as coming from local learning.
        await vm.RecognizeCommand.ExecuteAsync(null);
        Assert.Equal("请假", vm.OcrRows[1].Cells[1].Status);
        Assert.StartsWith("local-learning", vm.OcrRows[1].Cells[1].OcrText);
        Assert.Empty(dialogs.Errors);
    }

    [Fact]
    public async Task GenerateWritesEditedStatusesRecordsHistoryAndCountsPerEmployee()
    {
        var vm = await PreviewedViewModelAsync(31);
        // Day index 0 lands in C4. Index 2 for the second employee lands in column 5 (E), row 5.
        // Index 30 for the third lands in AG6.
        vm.EditorRows[0].Days[0].Status = "√";
        vm.EditorRows[1].Days[2].Status = "休";
        vm.EditorRows[2].Days[30].Status = "加班";
        vm.OutputPath = Path.Combine(root, "out", "result.xlsx");

        await vm.GenerateCommand.ExecuteAsync(null);

        Assert.Empty(dialogs.Errors);
        using (var workbook = new XLWorkbook(vm.OutputPath))
        {
            var sheet = workbook.Worksheet("考勤");
            Assert.Equal(("√", "休", "加班", "ANNA"), (sheet.Cell("C4").GetString(), sheet.Cell("E5").GetString(), sheet.Cell("AG6").GetString(), sheet.Cell("B4").GetString()));
        }
        // The output is a copy, and the template's first attendance cell stays empty.
        using (var template = new XLWorkbook(vm.ExcelFilePath)) Assert.True(template.Worksheet("考勤").Cell("C4").IsEmpty());
        // 3 employees by 31 days gives 93 cells, blank ones included.
        Assert.Equal(93, Assert.Single(vm.GenerationHistory).WrittenCells);
        // Each employee has one edited status in a different count slot, and 30 in the last slot,
        // which is the 31 - 1 other days.
        Assert.Equal(
            [new("ANNA", 1, 0, 0, 0, 30), new("BOB", 0, 1, 0, 0, 30), new AttendanceEmployeeStatistics("CARL", 0, 0, 0, 1, 30)],
            vm.Statistics);
    }

    [Fact]
    public async Task GenerateRefusesTheTemplateAsOutputAndMismatchedRanges()
    {
        var excel = provider.GetRequiredService<IAttendanceExcelService>();
        var path = MakeTemplate(5);
        var template = new AttendanceTemplate(Guid.NewGuid(), "t", path, "", "B4:B6", "C3:G3", "C4:G6", default, default);
        var inputs = new[] { new AttendanceInput(0, 0, "ANNA", "√") };

        // Writing the output over the template file is refused.
        Assert.Throws<InvalidOperationException>(() => excel.Generate(new(template, 2026, 8, path, inputs)));
        // Four attendance columns (C to F) against five date columns (C to G) are rejected.
        Assert.Throws<InvalidDataException>(() => excel.Preview(template with { AttendanceRange = "C4:F6" }));
        var output = Path.Combine(root, "bad.xlsx");
        // Row index 3 is out of range for three employees. The failure must leave no output file
        // behind.
        Assert.Throws<InvalidDataException>(() => excel.Generate(new(template, 2026, 8, output, [new(3, 0, "", "√")])));
        Assert.False(File.Exists(output));
        await Task.CompletedTask;
    }

    [Fact]
    public async Task PpOcrV5ModelsReadPrintedNamesWithHighConfidence()
    {
        // RapidOcrNet's PP-OCRv5 det/cls and Latin rec models, under the four names the model registry expects.
        var models = Path.Combine(root, "models", "OCR", "PP-OCRv5");
        Directory.CreateDirectory(models);
        // The models are taken from the test's build output folder.
        var shipped = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        foreach (var (from, to) in new[] { ("ch_PP-OCRv5_mobile_det.onnx", "det.onnx"), ("latin_PP-OCRv5_rec_mobile_infer.onnx", "rec.onnx"),
                     ("ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx", "cls.onnx"), ("ppocrv5_latin_dict.txt", "ppocr_keys_v1.txt") })
            File.Copy(Path.Combine(shipped, from), Path.Combine(models, to));
        // There are two name rows and three day columns. The header row carries printed day
        // numbers, since no context is given and dates must be read from the image.
        var image = DrawSheet(3, 4, (mat, cell) =>
        {
            for (var day = 1; day <= 3; day++) Text(mat, cell(0, day), day.ToString());
            Text(mat, cell(1, 0), "ANNA");
            Text(mat, cell(2, 0), "MILLER");
            Tick(mat, cell(1, 2));
        });

        var result = await provider.GetRequiredService<IAttendanceOcrService>().RecognizeAsync(image);

        Assert.True(result.UsedOcrModel);
        Assert.Equal(["ANNA", "MILLER"], result.Employees.Select(employee => employee.Name));
        Assert.All(result.Employees, employee => Assert.True(employee.NameConfidence > 0.9, $"{employee.Name}: {employee.NameConfidence}"));
        Assert.Equal([1, 2, 3], result.Employees[0].Cells.Select(cell => cell.Day));
        Assert.True(result.Quality.DateConfidence > 0.9);
        // Cell 1 is day 2, where the tick was drawn for the first employee.
        Assert.Equal("√", result.Employees[0].Cells[1].Status);

        // Short cells are stretched unevenly when their sides are rounded up to multiples of 32, and the detector's text map
        // is shrunk inside the glyphs: a right-aligned name and a name that starts at the cell edge are still read whole.
        var recognizer = provider.GetRequiredService<IAttendanceTextRecognizer>();
        // Rounded up to 32, ANNA's 170 by 30 cell becomes 192 by 32 (x1.13 and x1.07), and WANG's
        // 106 by 36 becomes 128 by 64 (x1.21 and x1.78).
        foreach (var (name, width, height, right) in new[] { ("ANNA", 170, 30, true), ("WANG", 106, 36, false) })
        {
            // The font scale follows the height: 30 gives 0.75 and 36 gives 0.9.
            var font = height / 40.0;
            var size = Cv2.GetTextSize(name, HersheyFonts.HersheySimplex, font, 2, out _);
            using var cell = new Mat(height, width, MatType.CV_8UC3, Scalar.White);
            // The text is right-aligned with a 5 px margin or starts 5 px from the left edge. The
            // baseline is placed so the text is centred vertically.
            Cv2.PutText(cell, name, new Point(right ? width - size.Width - 5 : 5, (height + size.Height) / 2), HersheyFonts.HersheySimplex, font, Scalar.Black, 2);
            Assert.Equal(name, (await recognizer.RecognizeAsync(cell)).Text);
        }
    }

    /// <summary>
    /// Runs the whole user path, from detecting ranges to saving and previewing, and returns a view
    /// model with editor rows ready.
    /// </summary>
    private async Task<AttendanceRecognitionViewModel> PreviewedViewModelAsync(int days)
    {
        var vm = provider.GetRequiredService<AttendanceRecognitionViewModel>();
        vm.ExcelFilePath = MakeTemplate(days);
        vm.AutoDetectRangesCommand.Execute(null);
        vm.TemplateName = "模板";
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        vm.PreviewTemplateCommand.Execute(null);
        return vm;
    }

    /// <summary>
    /// Row 3 holds the headers, with day numbers as numeric values from column C. Rows 4 to 6 hold
    /// the index and the name.
    /// </summary>
    private string MakeTemplate(int days)
    {
        var path = Path.Combine(root, $"template-{days}.xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("考勤");
        sheet.Cell(1, 1).Value = "2026年8月考勤表";
        sheet.Cell(3, 1).Value = "序号";
        sheet.Cell(3, 2).Value = "姓名";
        for (var day = 1; day <= days; day++) sheet.Cell(3, 2 + day).Value = day;
        for (var row = 0; row < Names.Length; row++)
        {
            sheet.Cell(4 + row, 1).Value = row + 1;
            sheet.Cell(4 + row, 2).Value = Names[row];
        }
        workbook.SaveAs(path);
        return path;
    }

    /// <summary>
    /// A ruled table (180 px name column, 70 px day columns, 60 px rows) on a 1500 px white page: the table detector's
    /// line kernel is 1/50 of the page side, so the page must be large enough for printed glyphs not to count as lines.
    /// </summary>
    private string DrawSheet(int rows, int columns, Action<Mat, Func<int, int, Rect>> draw)
    {
        // Column 0 starts at 40. Column c starts at 220 + (c-1)*70, so X(1) is 220 and X(6) is
        // 570.
        int X(int column) => 40 + (column == 0 ? 0 : 180 + (column - 1) * 70);
        int Y(int row) => 40 + row * 60;
        using var mat = new Mat(1500, 1500, MatType.CV_8UC3, Scalar.White);
        // Draws rows + 1 horizontal and columns + 1 vertical lines, 2 px thick, so each cell is
        // closed on all four sides.
        for (var row = 0; row <= rows; row++) Cv2.Line(mat, new Point(X(0), Y(row)), new Point(X(columns), Y(row)), Scalar.Black, 2);
        for (var column = 0; column <= columns; column++) Cv2.Line(mat, new Point(X(column), Y(0)), new Point(X(column), Y(rows)), Scalar.Black, 2);
        // Cell width comes from the next column's left edge, so the name column is 180 px wide and
        // day columns are 70 px.
        draw(mat, (row, column) => new Rect(X(column), Y(row), X(column + 1) - X(column), 60));
        var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".png");
        Cv2.ImWrite(path, mat);
        return path;
    }

    private static void Tick(Mat mat, Rect cell)
    {
        // Two 3 px strokes make a check mark, from (15,30) down to (28,45) and up to (55,12),
        // inside a 70 by 60 cell.
        Cv2.Line(mat, new Point(cell.X + 15, cell.Y + 30), new Point(cell.X + 28, cell.Y + 45), Scalar.Black, 3);
        Cv2.Line(mat, new Point(cell.X + 28, cell.Y + 45), new Point(cell.X + 55, cell.Y + 12), Scalar.Black, 3);
    }

    /// <summary>
    /// The text starts 12 px in, with its baseline 42 px below the cell's top.
    /// </summary>
    private static void Text(Mat mat, Rect cell, string text) =>
        Cv2.PutText(mat, text, new Point(cell.X + 12, cell.Y + 42), HersheyFonts.HersheySimplex, 1.0, Scalar.Black, 2);
}

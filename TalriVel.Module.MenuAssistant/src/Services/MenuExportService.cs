/*
 * Builds an export model from a menu, then renders it as an Excel sheet or a Word document. Build
 * flattens the menu into a title, a body text and numbered dish rows, joining per-meal texts with
 * ColumnSeparator. WriteExcel and WriteWord split the body on that separator again, so each meal
 * becomes a column (team table) or a block of centered lines. Both writers produce their file
 * through WriteThroughTemporaryFile, which replaces the target only after the write succeeds. The
 * options stored on the model drive grouping, visible columns, orientation and margins in both
 * formats.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>
/// 菜单导出：把菜单整理为导出模型，并写成 Excel 工作簿（ClosedXML）或 Word 文档（Open XML SDK）。
/// 多餐菜单的正文按餐次分栏，栏与栏之间以 U+001E 分隔。
/// </summary>
public static class MenuExportService
{
    /// <summary>
    /// Build joins meal texts with this character and both writers split on it, so all three must
    /// use the same character. A body without it splits into a single column.
    /// </summary>
    private const char ColumnSeparator = '\u001E';
    /// <summary>
    /// Applied as the sheet's default font and as the Ascii, HighAnsi and EastAsia fonts of every
    /// Word run.
    /// </summary>
    private const string FontName = "Microsoft YaHei";

    public static MenuExportModel Build(MenuRecord menu, MenuExportOptions options)
    {
        // A blank or whitespace title option falls back to the menu name. A given title is
        // trimmed.
        var title = string.IsNullOrWhiteSpace(options.Title) ? menu.Name : options.Title.Trim();
        // Ordering by MealIndex fixes the left-to-right column order of both exports, whatever
        // order MealPlans is stored in.
        var plans = menu.MealPlans.OrderBy(plan => plan.MealIndex).ToList();
        // With plans, each plan becomes one column. Without plans, a library meal card uses the
        // multi-meal display text and any other menu uses the plain display text, giving one
        // column. Editor numbers are removed and each column is trimmed.
        var body = plans.Count > 0
            ? string.Join(ColumnSeparator, plans.Select(plan =>
                MenuTextPresentation.RemoveEditorNumbers(MenuTextPresentation.BuildMultiMealDisplayText(menu, plan)).Trim()))
            : MenuTextPresentation.RemoveEditorNumbers(menu.IsMultiMealLibraryCard
                ? MenuTextPresentation.BuildMultiMealDisplayText(menu)
                : MenuTextPresentation.BuildDisplayText(menu)).Trim();

        // Saved dishes are used when the menu has them; multi-meal menus and library meal cards keep
        // their dishes only in the meal text, which is then read line by line.
        IEnumerable<MenuDish> dishes = menu.Dishes.Where(dish => !string.IsNullOrWhiteSpace(dish.DishName)).OrderBy(dish => dish.SortOrder).ToList();
        // Reached only when no saved dish has a non-blank name.
        if (!dishes.Any())
        {
            // Plan texts, or a library card's own raw text, are parsed line by line with
            // MenuDishTextInput and concatenated in meal order. Any other menu's RawMenuText goes
            // through MenuTextParser instead.
            dishes = plans.Count > 0 || menu.IsMultiMealLibraryCard
                ? (plans.Count > 0 ? plans.Select(plan => plan.RawMenuText) : [menu.RawMenuText]).SelectMany(text => MenuDishTextInput.Parse(text))
                : MenuTextParser.Parse(menu.RawMenuText).Dishes;
        }
        if (options.GroupByCategory)
        {
            // OrderBy is stable, so within one category dishes keep their SortOrder or parse
            // order. Categories sort by ordinal string comparison, not by any category list.
            dishes = dishes.OrderBy(dish => dish.Category, StringComparer.Ordinal);
        }

        // Numbers are 1-based positions after the grouping sort, so grouped exports are
        // renumbered. For example, 3 dishes sorted as 冷菜, 热菜, 热菜 get 1, 2, 3. Price is passed as
        // null, so a 价格 column shows blank cells.
        var rows = dishes
            .Select((dish, index) => new MenuExportRow(
                index + 1,
                MenuTextPresentation.RemoveEditorNumber(dish.DishName).Trim(),
                dish.Category,
                null,
                dish.Quantity,
                dish.Notes))
            .ToList();
        // ExportedAt is local time at build, and both writers print it only when ShowDate is set.
        return new MenuExportModel(title, DateTime.Now, rows, options, body);
    }

    /// <summary>
    /// Characters from Path.GetInvalidFileNameChars become '_', a name that is empty after trimming
    /// becomes 菜单, and leading dots are stripped from the extension. For example, (null, ".xlsx")
    /// gives "菜单.xlsx".
    /// </summary>
    public static string SafeFileName(string? name, string extension)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string((name ?? string.Empty).Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        return $"{(cleaned.Length == 0 ? "菜单" : cleaned)}.{extension.TrimStart('.')}";
    }

    /// <summary>
    /// Writes the dish table, or with <paramref name="teamTable"/> one column per meal.
    /// </summary>
    public static void WriteExcel(MenuExportModel model, string path, bool teamTable)
    {
        // Everything inside writes to temporaryPath, and the real path is only the move target.
        WriteThroughTemporaryFile(path, temporaryPath =>
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("菜单");
            var options = model.Options;
            sheet.Style.Font.FontName = FontName;
            sheet.Cell(1, 1).Value = model.Title;
            sheet.Cell(1, 1).Style.Font.Bold = true;
            sheet.Cell(1, 1).Style.Font.FontSize = 16;
            // The title takes row 1 and the optional export time takes row 2.
            var row = 2;
            if (options.ShowDate)
            {
                sheet.Cell(row++, 1).Value = $"导出时间：{model.ExportedAt:yyyy-MM-dd HH:mm}";
            }
            // Skips one blank row before the table.
            row++;

            if (teamTable)
            {
                // Column n of the sheet holds meal n, with its lines going down from the same
                // start row.
                var columns = model.MenuBody.Split(ColumnSeparator);
                for (var column = 0; column < columns.Length; column++)
                {
                    // Removing \r first makes CRLF and LF text split into the same lines.
                    var lines = columns[column].Replace("\r", string.Empty).Split('\n');
                    for (var line = 0; line < lines.Length; line++)
                    {
                        sheet.Cell(row + line, column + 1).Value = lines[line];
                    }
                    sheet.Column(column + 1).Width = 36;
                }
                // The range ends at the longest column. Columns of 5 and 8 lines starting at row 4
                // give lastRow = 4 + 8 − 1 = 11. Split always returns at least one line, so the
                // count is never 0.
                var lastRow = row + Math.Max(0, columns.Max(column => column.Replace("\r", string.Empty).Split('\n').Length) - 1);
                // Shorter columns get bordered empty cells down to lastRow.
                var range = sheet.Range(row, 1, lastRow, columns.Length);
                range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            }
            else
            {
                // Each header is paired with its cell getter, so header and data cells stay
                // aligned by list index. 菜名 is always present and the others depend on the
                // options.
                var headers = new List<(string Header, Func<MenuExportRow, XLCellValue> Value)>();
                if (options.ShowNumber) headers.Add(("序号", item => item.Number));
                headers.Add(("菜名", item => item.Name));
                if (options.ShowCategory) headers.Add(("类别", item => item.Category));
                // A null price or quantity becomes an empty cell rather than 0.
                if (options.ShowPrice) headers.Add(("价格", item => item.Price is { } price ? (XLCellValue)price : Blank.Value));
                if (options.ShowQuantity) headers.Add(("数量", item => item.Quantity is { } quantity ? (XLCellValue)quantity : Blank.Value));
                if (options.ShowNotes) headers.Add(("备注", item => item.Notes));
                var headerRow = row;
                for (var column = 0; column < headers.Count; column++)
                {
                    sheet.Cell(row, column + 1).Value = headers[column].Header;
                }
                sheet.Row(row).Style.Font.Bold = true;
                row++;
                // A heading row is written each time the category changes from the previous row.
                // Equal categories only form one block because Build sorted by category under the
                // same GroupByCategory option. A first row with a null category gets no heading,
                // since two nulls compare equal.
                string? category = null;
                foreach (var item in model.Rows)
                {
                    if (options.GroupByCategory && !string.Equals(category, item.Category, StringComparison.Ordinal))
                    {
                        category = item.Category;
                        // The heading sits in column 1 inside the bordered range.
                        sheet.Cell(row, 1).Value = category;
                        sheet.Cell(row, 1).Style.Font.Bold = true;
                        row++;
                    }
                    for (var column = 0; column < headers.Count; column++)
                    {
                        sheet.Cell(row, column + 1).Value = headers[column].Value(item);
                    }
                    row++;
                }
                // With no rows the range is just the header row, and Math.Max keeps it from ending
                // above headerRow.
                var table = sheet.Range(headerRow, 1, Math.Max(headerRow, row - 1), headers.Count);
                table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                table.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                sheet.Columns(1, headers.Count).AdjustToContents();
            }

            sheet.PageSetup.PageOrientation = options.Orientation == MenuPageOrientation.Landscape
                ? XLPageOrientation.Landscape
                : XLPageOrientation.Portrait;
            sheet.PageSetup.PaperSize = XLPaperSize.A4Paper;
            // ClosedXML margins are in inches: 0.25 for Narrow, 1.0 for Wide and 0.75 otherwise.
            var margin = options.Margin switch { MenuMarginSize.Narrow => 0.25, MenuMarginSize.Wide => 1.0, _ => 0.75 };
            sheet.PageSetup.Margins.Left = margin;
            sheet.PageSetup.Margins.Right = margin;
            sheet.PageSetup.Margins.Top = margin;
            sheet.PageSetup.Margins.Bottom = margin;
            workbook.SaveAs(temporaryPath);
        });
    }

    /// <summary>
    /// Writes the formal menu text, or with <paramref name="teamTable"/> a table with one column per
    /// meal.
    /// </summary>
    public static void WriteWord(MenuExportModel model, string path, bool teamTable)
    {
        WriteThroughTemporaryFile(path, temporaryPath =>
        {
            // The package is created at the temporary path and disposed when the lambda ends,
            // after Save.
            using var document = WordprocessingDocument.Create(temporaryPath, WordprocessingDocumentType.Document);
            var mainPart = document.AddMainDocumentPart();
            var body = new Body();
            mainPart.Document = new Document(body);
            // Word sizes are half-points, so 32 is a 16 pt bold title and 20 below is 10 pt.
            body.Append(WordParagraph(model.Title, true, 32));
            if (model.Options.ShowDate)
            {
                body.Append(WordParagraph($"导出时间：{model.ExportedAt:yyyy-MM-dd HH:mm}", false, 20));
            }

            // The split happens in both layouts: the table uses one cell per part and the plain
            // layout stacks the parts.
            var columns = model.MenuBody.Split(ColumnSeparator);
            if (teamTable)
            {
                // Pct width 5000 is 100% in fiftieths of a percent. Border Size 4 is in eighths of
                // a point, so 0.5 pt.
                var table = new Table(new TableProperties(
                    new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                    new TableBorders(
                        new TopBorder { Val = BorderValues.Single, Size = 4 },
                        new LeftBorder { Val = BorderValues.Single, Size = 4 },
                        new BottomBorder { Val = BorderValues.Single, Size = 4 },
                        new RightBorder { Val = BorderValues.Single, Size = 4 },
                        new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                        new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
                var tableRow = new TableRow();
                foreach (var column in columns)
                {
                    // Cells share the width by integer division, so 3 columns get 1666 each.
                    var cell = new TableCell(new TableCellProperties(new TableCellWidth { Width = (5000 / columns.Length).ToString(), Type = TableWidthUnitValues.Pct }));
                    // Each line becomes a centered 11 pt paragraph, and a blank line becomes an
                    // empty paragraph.
                    cell.Append(column.Replace("\r", string.Empty).Split('\n').Select(line => WordParagraph(line, false, 22)));
                    tableRow.Append(cell);
                }
                // The whole table is one row.
                table.Append(tableRow);
                body.Append(table);
            }
            else
            {
                for (var index = 0; index < columns.Length; index++)
                {
                    // One empty paragraph separates consecutive meal blocks, and none comes before
                    // the first.
                    if (index > 0) body.Append(WordParagraph(string.Empty, false, 24));
                    body.Append(columns[index].Replace("\r", string.Empty).Split('\n').Select(line => WordParagraph(line, false, 24)));
                }
            }

            var landscape = model.Options.Orientation == MenuPageOrientation.Landscape;
            // Word margins are in twentieths of a point: 720, 1440 and 2160 are 0.5, 1 and 1.5
            // inches, so they differ from the Excel values.
            var margin = model.Options.Margin switch { MenuMarginSize.Narrow => 720, MenuMarginSize.Wide => 2160, _ => 1440 };
            // 11906 × 16838 twentieths of a point is A4 portrait, and landscape swaps the two and
            // sets Orient. The section properties are appended after all content so they end up as
            // the body's last child.
            body.Append(new SectionProperties(
                new PageSize { Width = landscape ? 16838U : 11906U, Height = landscape ? 11906U : 16838U, Orient = landscape ? PageOrientationValues.Landscape : PageOrientationValues.Portrait },
                new PageMargin { Top = margin, Bottom = margin, Left = (uint)margin, Right = (uint)margin, Header = 708U, Footer = 708U, Gutter = 0U }));
            mainPart.Document.Save();
        });
    }

    /// <summary>
    /// halfPoints is Word's half-point size unit. Preserve keeps leading and trailing spaces of the
    /// line instead of letting Word collapse them.
    /// </summary>
    private static Paragraph WordParagraph(string text, bool bold, int halfPoints)
    {
        var runProperties = new RunProperties(new RunFonts { Ascii = FontName, HighAnsi = FontName, EastAsia = FontName });
        if (bold) runProperties.Append(new Bold());
        runProperties.Append(new FontSize { Val = halfPoints.ToString() });
        return new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
            new Run(runProperties, new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
    }

    /// <summary>
    /// The file is built beside the target and moved into place only when complete, so a failed
    /// export leaves no partial file.
    /// </summary>
    private static void WriteThroughTemporaryFile(string path, Action<string> write)
    {
        // The temporary file sits in the target's own directory, with a dot-prefixed random name
        // and the target's extension, so the move stays within one directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var temporaryPath = Path.Combine(directory, $".{Guid.NewGuid():N}{Path.GetExtension(path)}");
        try
        {
            write(temporaryPath);
            // Passing true overwrites an existing file at path.
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After a failure it is
            // deleted here and the exception still propagates.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}

/*
 * Tests the menu assistant's import and text paths. They cover a pasted-text parser, the formal,
 * editor and display text builders, and the Excel preview and banquet recogniser reading a
 * workbook written with ClosedXML. They also cover the Word reader reading a document built with
 * the Open XML SDK, and the duplicate, comparison and selection-statistics services. Files are
 * written to uniquely named temp paths and deleted in finally blocks. The numbering test changes
 * EditorDishNumberingPolicy's exclusion list and resets it afterwards, which is why the class
 * belongs to a collection that runs alone.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Tests.MenuAssistant;

/// <summary>
/// EditorDishNumberingPolicy is process-wide, so these tests run while no other test does.
/// </summary>
[CollectionDefinition(nameof(DataTextImportTests), DisableParallelization = true)]
public class DataTextImportCollection;

/// <summary>
/// The collection name must match the CollectionDefinition string exactly; otherwise xUnit puts
/// this class in a separate collection and it could run alongside other tests.
/// </summary>
[Collection(nameof(DataTextImportTests))]
public class DataTextImportTests
{
    /// <summary>
    /// Eight names: the Excel test places indices 0–2 and 3–5 under two headers. The Word test puts
    /// all eight on page one, so with the two continuation dishes that menu has 10.
    /// </summary>
    private static readonly string[] BanquetDishes = ["清蒸鲈鱼", "红烧肉", "白灼虾", "蒜蓉西兰花", "宫保鸡丁", "糖醋排骨", "干锅花菜", "老鸭汤"];

    /// <summary>
    /// Every menu built here has GuestCount 10 and SortOrder counting from 0 in argument order; the
    /// statistics test's expected "10位" sources come from that fixed count.
    /// </summary>
    private static MenuRecord Menu(string number, DateTime? date, string period, params string[] dishes) => new()
    {
        MenuNumber = number, UseDate = date, MealPeriod = period, GuestCount = 10,
        Dishes = dishes.Select((dish, index) => new MenuDish { DishName = dish, SortOrder = index }).ToList(),
    };

    [Fact]
    public void PastedMenuTextIsSplitIntoHeaderAndDishes()
    {
        // The reference date supplies the missing year, so "3月5日" becomes 2026-03-05.
        var parsed = MenuTextParser.Parse("888厅\n3月5日 晚餐\n10位 100元/位\n2桌\n清蒸鲈鱼\n红烧肉", new DateTime(2026, 1, 1));

        Assert.Equal("888", parsed.MenuNumber);
        Assert.Equal(new DateTime(2026, 3, 5), parsed.UseDate);
        // Amount is guests times the per-person price, 10 × 100 = 1000; the table count of 2 is
        // not multiplied in.
        Assert.Equal((10, 2, 100m, 1000m, true), (parsed.GuestCount!.Value, parsed.TableCount!.Value, parsed.PerPersonAmount!.Value, parsed.Amount!.Value, parsed.IsPerPersonAmount));
        // The stored period is compared after normalising, so the assertion holds whatever raw
        // form the parser keeps.
        Assert.Equal("晚餐", MenuMealPeriod.Normalize(parsed.MealPeriod));
        Assert.Equal(new[] { "清蒸鲈鱼", "红烧肉" }, parsed.Dishes.Select(x => x.DishName));

        // A large guest count is not the room, and a price before the date is not the date.
        var priced = MenuTextParser.Parse("120位\n888厅 12.50元 3月6日晚餐\n清蒸鲈鱼", new DateTime(2026, 1, 1));
        // The room comes from "888厅" even though "120位" comes first, and the date comes from
        // "3月6日" even though "12.50" precedes it on the line.
        Assert.Equal(("888", new DateTime(2026, 3, 6)), (priced.MenuNumber, priced.UseDate));
    }

    [Fact]
    public void FormalEditorAndDisplayTextsAreBuiltWithNumberingExclusions()
    {
        // PricePerPerson 88.5 shows as "89元/位" below, so the midpoint is not rounded to even
        // (which would give 88).
        var menu = new MenuRecord { UseDate = new DateTime(2026, 3, 5), MealPeriod = "晚餐", MenuNumber = "888", GuestCount = 10, PriceMode = PriceMode.PerPerson, PricePerPerson = 88.5m };
        string[] dishes = ["精美六味碟", "清蒸鲈鱼", "米饭", "红烧肉"];
        // The formal text is built before any exclusion is set, and it carries no numbering at
        // all.
        var formal = MenuTextPresentation.BuildFormalText(menu, dishes);
        try
        {
            // Only the second argument is filled here, which leaves "米饭" as the single excluded
            // name during this block.
            EditorDishNumberingPolicy.SetExcludedDishNames(string.Empty, "米饭");
            // Replace("\r") in the check below strips Environment.NewLine's carriage return, so
            // the assertion passes on Windows and elsewhere alike.
            var editor = MenuTextPresentation.BuildEditorText(menu, dishes);
            // The formal layout is a date-and-period line, a room line, a guests-and-price line
            // with two-space separators, then one dish per line.
            Assert.Equal(string.Join(Environment.NewLine, "3月5日  晚餐", "888", "10位  89元/位", "精美六味碟", "清蒸鲈鱼", "米饭", "红烧肉"), formal);
            // The cold dish before the first hot dish and the excluded staple stay unnumbered.
            Assert.EndsWith("精美六味碟\n1. 清蒸鲈鱼\n米饭\n2. 红烧肉", editor.Replace("\r", string.Empty));
        }
        finally
        {
            // This runs in finally so a failed assertion cannot leave "米饭" excluded for later
            // tests that share the process-wide policy.
            EditorDishNumberingPolicy.SetExcludedDishNames(string.Empty, string.Empty);
        }
        menu.RawMenuText = formal;
        menu.Notes = "少辣";
        // Build is fed the formal text plus Notes; the display text built from it keeps the date
        // line first and appends the note as its last line.
        menu.RawMenuText = MenuTextPresentation.Build(menu);
        var display = MenuTextPresentation.BuildDisplayText(menu);
        Assert.StartsWith("3月5日  晚餐", display);
        Assert.EndsWith("备注：少辣", display);
        // A menu with only a dish list keeps its first dish.
        var listOnly = Menu("888", new DateTime(2026, 3, 5), "晚餐", "清蒸鲈鱼", "红烧肉");
        // listOnly has no raw text, only Dishes, and the display still ends with both dishes, so
        // its first dish is not taken as a header.
        Assert.EndsWith("清蒸鲈鱼\n红烧肉", MenuTextPresentation.BuildDisplayText(listOnly).Replace("\r", string.Empty));
        // A price per seat on the first line stays the price per guest.
        var perSeat = new MenuRecord { RawMenuText = "888 10位 100元/位\n清蒸鲈鱼\n红烧肉" };
        // The single header line "888 10位 100元/位" is re-laid out with the same two-space separator
        // as the formal text.
        Assert.Contains("10位  100元/位", MenuTextPresentation.BuildDisplayText(perSeat));
    }

    [Fact]
    public void ExcelSheetsArePreviewedAndBanquetMenusRecognised()
    {
        // A GUID file name keeps concurrent runs from colliding; the finally block removes the
        // file.
        var file = Path.Combine(Path.GetTempPath(), $"menu-import-{Guid.NewGuid():N}.xlsx");
        try
        {
            using (var workbook = new XLWorkbook())
            {
                var list = workbook.AddWorksheet("菜品");
                // Six data rows give five preview statuses: the first 清蒸鲈鱼 is importable, 红烧肉 with
                // "两份" is an error, and the second 清蒸鲈鱼 is a duplicate. 白灼虾 is a duplicate because
                // it is in the existing-name list, the 合计 row is dropped, and 老鸭汤 keeps quantity
                // 1200.
                string[][] rows = [["菜名", "分类", "数量", "备注"], ["清蒸鲈鱼", "热菜", "2", "少盐"], ["红烧肉", "热菜", "两份", ""], ["清蒸鲈鱼", "热菜", "1", ""], ["白灼虾", "热菜", "", ""], ["合计", "", "", ""], ["老鸭汤", "汤", "1200", ""]];
                for (var r = 0; r < rows.Length; r++)
                    for (var c = 0; c < rows[r].Length; c++) list.Cell(r + 1, c + 1).Value = rows[r][c];
                var banquet = workbook.AddWorksheet("宴会");
                // Two header cells sit in row 1, columns A and C. Rows 2–4 put dishes 0–2 under A
                // and dishes 3–5 under C, giving each block three dishes.
                banquet.Cell(1, 1).Value = "888厅 10位 3月5日晚餐 1000元";
                banquet.Cell(1, 3).Value = "666包厢 8位 3月6日中午";
                for (var i = 0; i < 3; i++) { banquet.Cell(i + 2, 1).Value = BanquetDishes[i]; banquet.Cell(i + 2, 3).Value = BanquetDishes[i + 3]; }
                // A serving time under the dishes is not a dish.
                banquet.Cell(5, 1).Value = "11:30";
                // Saving inside the using block means the file is complete before Read opens it.
                workbook.SaveAs(file);
            }

            var service = new ExcelMenuImportService();
            var sheets = service.Read(file);
            // "白灼虾" is passed as an already known dish, which is what turns its row into a
            // duplicate.
            var preview = service.Preview(sheets.Single(x => x.Name == "菜品"), ["白灼虾"]);
            // The empty last argument means the Excel candidates carry no raw text.
            var candidates = BanquetMenuRecognitionService.Recognize(sheets.Single(x => x.Name == "宴会"))
                .Select(x => MenuImportCandidate.From(x, file, "Excel", string.Empty)).ToList();

            Assert.Equal(new[] { ImportRowStatus.Importable, ImportRowStatus.Error, ImportRowStatus.Duplicate, ImportRowStatus.Duplicate, ImportRowStatus.Importable }, preview.Rows.Select(x => x.Status));
            Assert.Equal(1200m, preview.Rows[^1].Dish.Quantity);
            Assert.Equal((2m, "少盐"), (preview.Rows[0].Dish.Quantity, preview.Rows[0].Dish.Notes));
            Assert.Equal(new[] { "888", "666" }, candidates.Select(x => x.Room));
            var first = candidates[0];
            // "1000元" without "/位" gives PriceMode.Total. Only month and day are checked because
            // the header carries no year.
            Assert.Equal((10, "晚餐", 3, 5, 1000m, PriceMode.Total), (first.GuestCount!.Value, first.MealPeriod, first.UseDate!.Value.Month, first.UseDate.Value.Day, first.MealPrice!.Value, first.PriceMode));
            // The source location is the sheet name plus the header cell address. DishCount is 3
            // because the "11:30" in A5 is not counted.
            Assert.Equal(("宴会 A1", 3, true), (first.SourceLocation, first.DishCount, first.IsSelected));
            // The second header's "中午" is normalised to "中餐".
            Assert.Equal("中餐", candidates[1].MealPeriod);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void WordPagesBecomeOneMenuEachWithContinuationPagesMerged()
    {
        var file = Path.Combine(Path.GetTempPath(), $"menu-import-{Guid.NewGuid():N}.docx");
        try
        {
            // Page two has no header, so its two dishes join page one's menu: 8 + 2 = 10. Page
            // three starts a new menu with two dishes.
            string[][] pages = [["888厅 10位 3月5日晚餐", .. BanquetDishes], ["米饭", "水果拼盘"], ["666包厢 8位 3月6日中午", "红烧肉", "白灼虾"]];
            using (var document = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document))
            {
                var body = new Body();
                for (var p = 0; p < pages.Length; p++)
                {
                    // Every page but the first is preceded by its own paragraph holding a page
                    // break.
                    if (p > 0) body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                    foreach (var line in pages[p]) body.Append(new Paragraph(new Run(new Text(line))));
                }
                // The document is written to disk when the using block disposes it.
                document.AddMainDocumentPart().Document = new Document(body);
            }

            var candidates = new WordMenuImportService().Read(file)
                .Select(x => MenuImportCandidate.From(x.Menu, file, "Word", x.RawText, x.PageNumber)).ToList();

            // Three pages give two candidates because the continuation page is merged.
            Assert.Equal(2, candidates.Count);
            Assert.Equal(("888", 10, "第1页"), (candidates[0].Room, candidates[0].DishCount, candidates[0].SourceLocation));
            // The second menu reports "第3页" because page two was consumed by the first menu.
            Assert.Equal(("666", 8, 2, "第3页"), (candidates[1].Room, candidates[1].GuestCount!.Value, candidates[1].DishCount, candidates[1].SourceLocation));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void DuplicatesNeedTheSameDateMealPeriodAndRoom()
    {
        var day = new DateTime(2026, 3, 5);
        var a = Menu("888", day, "晚餐", "鱼");
        // The padded room " 888 " and the short period "晚" still match a; the differing dish shows
        // that grouping ignores dishes.
        var b = Menu(" 888 ", day, "晚", "肉");
        var otherPeriod = Menu("888", day, "中餐", "鱼");
        var otherRoom = Menu("666", day, "晚餐", "鱼");
        var otherDay = Menu("888", day.AddDays(1), "晚餐", "鱼");

        // Only a and b form a group; a different period, room or day each keeps a menu out.
        var group = Assert.Single(MenuDuplicateDetectionService.Evaluate([a, b, otherPeriod, otherRoom, otherDay]));

        // Both sides are ordered, so the check does not depend on the order of menus inside the
        // group.
        Assert.Equal(new[] { a.Id, b.Id }.Order(), group.Menus.Select(x => x.Id).Order());
        // Evaluate marks the records it is given, so flags can be read straight from the menu
        // objects.
        Assert.True(a.IsPossibleDuplicate && !otherPeriod.IsPossibleDuplicate);
        // Passing the group's signature as the second argument suppresses that group and clears
        // the flag set on a by the previous call.
        Assert.Empty(MenuDuplicateDetectionService.Evaluate([a, b], [group.Signature]));
        Assert.False(a.IsPossibleDuplicate);
    }

    [Fact]
    public void ComparisonReportsAddedRemovedAndModifiedDishes()
    {
        var left = Menu("888", null, "晚餐", "清蒸鲈鱼", "红烧肉", "白灼虾");
        // The full-width leading space and the trailing space are trimmed, so 清蒸鲈鱼 still counts as
        // unchanged.
        var right = Menu("888", null, "晚餐", "　清蒸鲈鱼 ", "红烧肉", "老鸭汤");
        // Only the quantity changes on 红烧肉, which is enough to report it as Modified.
        right.Dishes[1].Quantity = 2;

        // ToDictionary would throw on a repeated name; each name appears once across the two
        // menus.
        var states = MenuComparisonService.Compare(left, right).ToDictionary(x => x.DishName, x => x.State);

        Assert.Equal(MenuDifferenceState.Unchanged, states["清蒸鲈鱼"]);
        Assert.Equal(MenuDifferenceState.Modified, states["红烧肉"]);
        Assert.Equal(MenuDifferenceState.Removed, states["白灼虾"]);
        Assert.Equal(MenuDifferenceState.Added, states["老鸭汤"]);
    }

    [Fact]
    public void SelectionStatisticsSumQuantitiesPerTable()
    {
        var a = Menu("888", null, "晚餐", "清蒸鲈鱼", "红烧肉");
        a.TableCount = 3;
        var b = Menu("", null, "晚餐", "红烧肉");
        b.Location = "大厅";

        var result = MenuSelectionStatisticsService.Build([a, b]);

        Assert.Equal(2, result.MenuCount);
        var pork = result.Rows.Single(x => x.Name == "红烧肉");
        // 4 comes from a's three tables plus b's single table for 红烧肉.
        Assert.Equal(4m, pork.Quantity);
        // b has an empty number, so its Location stands in as the source. Having no table count,
        // it gets no "*N桌" suffix.
        Assert.Equal(new[] { "888/10位*3桌", "大厅/10位" }, pork.Sources);
    }
}

/*
 * Drives the menu assistant screen's jobs through the services its view model calls. Exports are
 * read back with the import services, and a team export puts each meal in its own column. A
 * corrected Word header is saved as a format-learning entry in a module setting and applied to the
 * next import, and recycle-bin items are restored. Each test instance creates its own temp
 * directory in the constructor and Dispose deletes it recursively. Store-backed tests use a
 * MenuStoreFixture disposed by using.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Tests.MenuAssistant;

/// <summary>
/// Jobs of the menu assistant screen, driven through what its view model calls (the view model
/// itself needs WPF's dispatcher): export, the editable Word import with format learning, and the
/// recycle bin's restore.
/// </summary>
public class ScreenJobTests : IDisposable
{
    private static readonly string[] Dishes = ["清蒸鲈鱼", "红烧肉", "白灼虾"];
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh directory and the
    /// file count in the export test starts from zero.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "menu-screen-" + Guid.NewGuid().ToString("N"));

    public ScreenJobTests() => Directory.CreateDirectory(_directory);

    public void Dispose() => Directory.Delete(_directory, true);

    private static MenuRecord Menu(string name, params string[] dishes)
    {
        // Dish SortOrder starts at 1 and Quantity equals SortOrder, so three dishes carry
        // quantities 1, 2 and 3.
        var menu = new MenuRecord
        {
            Name = name, UseDate = new DateTime(2026, 3, 5), MealPeriod = "晚餐", MenuNumber = "8808", GuestCount = 10,
            PriceMode = PriceMode.Total, TotalPrice = 880m,
            Dishes = dishes.Select((dish, index) => new MenuDish { DishName = dish, SortOrder = index + 1, Quantity = index + 1 }).ToList(),
        };
        // As the editor stores it before saving or exporting (PrepareEditorForOutput).
        menu.RawMenuText = MenuTextPresentation.Build(menu, MenuTextPresentation.BuildFormalText(menu, dishes));
        return menu;
    }

    [Fact]
    public void ExportedWorkbookAndDocumentReadBackWithTheDishes()
    {
        var model = MenuExportService.Build(Menu("午宴", Dishes), new MenuExportOptions { Title = "午宴" });
        // SafeFileName turns the title into a file name with the given extension; both exports go
        // to the same directory.
        var workbook = Path.Combine(_directory, MenuExportService.SafeFileName(model.Title, "xlsx"));
        var document = Path.Combine(_directory, MenuExportService.SafeFileName(model.Title, "docx"));

        // The flag is false here and true in the team export test.
        MenuExportService.WriteExcel(model, workbook, false);
        MenuExportService.WriteWord(model, document, false);

        var excel = new ExcelMenuImportService();
        // The exported workbook has exactly one sheet, previewed with no known dish names, so no
        // row is marked duplicate by name.
        var rows = excel.Preview(Assert.Single(excel.Read(workbook)), []).Rows;
        Assert.Equal(Dishes, rows.Select(row => row.Name));
        // The quantities 1, 2 and 3 set by the Menu helper survive the Excel round trip.
        Assert.Equal([1m, 2m, 3m], rows.Select(row => row.Dish.Quantity));
        var page = Assert.Single(new WordMenuImportService().Read(document));
        Assert.Equal(Dishes, page.Menu.Dishes.Select(dish => dish.DishName));
        // Only the two finished files are left: the temporary build file was moved into place.
        Assert.Equal(2, Directory.GetFiles(_directory).Length);
    }

    [Fact]
    public void TeamExportPutsEachMealInItsOwnColumn()
    {
        // The team menu has no dishes of its own; its export rows come only from the meal plans'
        // raw text, one dish per line.
        var team = Menu("旅行团");
        team.MealCount = 2;
        team.MealPlans =
        [
            new MenuMealPlan { MealIndex = 1, MealPeriod = "中餐", RawMenuText = "清蒸鲈鱼\n红烧肉" },
            new MenuMealPlan { MealIndex = 2, MealPeriod = "晚餐", RawMenuText = "白灼虾\n老鸭汤" },
        ];
        var model = MenuExportService.Build(team, new MenuExportOptions { Title = team.Name });
        var workbook = Path.Combine(_directory, "team.xlsx");

        MenuExportService.WriteExcel(model, workbook, true);

        // The model lists the meals' dishes in MealIndex order: lunch first, then dinner.
        Assert.Equal(["清蒸鲈鱼", "红烧肉", "白灼虾", "老鸭汤"], model.Rows.Select(row => row.Name));
        var cells = Assert.Single(new ExcelMenuImportService().Read(workbook)).Rows;
        // ElementAtOrDefault keeps rows shorter than the column from throwing.
        var first = cells.Select(row => row.ElementAtOrDefault(0) ?? string.Empty).ToList();
        var second = cells.Select(row => row.ElementAtOrDefault(1) ?? string.Empty).ToList();
        // Each dish appears only in its own meal's column, checked both ways for one dish of each
        // meal.
        Assert.Contains("红烧肉", first);
        Assert.DoesNotContain("红烧肉", second);
        Assert.Contains("老鸭汤", second);
        Assert.DoesNotContain("老鸭汤", first);
    }

    [Fact]
    public async Task CorrectedWordHeaderIsLearnedAndFillsTheNextImport()
    {
        var file = Path.Combine(_directory, "banquet.docx");
        using (var word = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document))
        {
            var body = new Body();
            // The header "888厅 10位" has no date or period, and per the assertion below the room is
            // not recognised either.
            foreach (var line in (string[])["888厅 10位", .. Dishes]) body.Append(new Paragraph(new Run(new Text(line))));
            word.AddMainDocumentPart().Document = new Document(body);
        }
        // The local function re-reads the file each time, so the second import starts from scratch
        // rather than from the edited first candidate.
        IReadOnlyList<MenuImportCandidate> Import() => new WordMenuImportService().Read(file)
            .Select(page => MenuImportCandidate.From(page.Menu, file, "Word", page.RawText, page.PageNumber)).ToList();

        // First import: the header is in a format the recogniser misses, so the page is abnormal
        // and the user fills the header fields by hand.
        var candidate = Assert.Single(Import());
        Assert.Contains("未识别包厢", candidate.Warnings);
        candidate.Room = "888";
        candidate.GuestCount = 10;
        // The year comes from today because the header gives none.
        candidate.UseDate = new DateTime(DateTime.Today.Year, 3, 5);
        candidate.MealPeriod = "晚餐";
        // What the screen saves after a correction (SaveFormatLearningAsync), kept in the module setting.
        var entry = new MenuFormatLearningEntry(candidate.RawTitle, MenuDocumentCorrectionService.BuildCorrectedHeader(candidate),
            candidate.SourceKind, candidate.MenuType.ToString(), DateTime.Now, 1);
        using var fixture = new MenuStoreFixture();
        // The key must match the one read back below; entries are stored as a JSON array.
        await fixture.Store.SetModuleSettingAsync("MenuFormatLearningV1", JsonSerializer.Serialize(new[] { entry }));

        // Next import: the saved entry matches the page header exactly and fills what is missing,
        // so the page is normal.
        var learned = JsonSerializer.Deserialize<List<MenuFormatLearningEntry>>((await fixture.Store.GetModuleSettingAsync("MenuFormatLearningV1"))!)!;
        var next = Assert.Single(Import());
        // The entry is chosen by its trimmed raw text equal to the page's trimmed raw title;
        // Single throws if the header no longer matches.
        next.ApplyLearning(learned.Single(x => x.RawText.Trim() == next.RawTitle.Trim()), overrideCurrent: false);

        Assert.Equal((new DateTime(DateTime.Today.Year, 3, 5), "晚餐", "888", 10), (next.UseDate, next.MealPeriod, next.Room, next.GuestCount));
        // Once the learned fields are filled, no warning remains.
        Assert.Equal(string.Empty, next.Warnings);
    }

    [Fact]
    public async Task RestoringRecycleBinItemsBringsTheMenuAndTheDraftBack()
    {
        using var fixture = new MenuStoreFixture();
        var menu = Menu("晚宴", Dishes);
        var draft = Menu("草稿", "米饭");
        await fixture.Store.SaveMenuAsync(menu);
        await fixture.Store.SaveDraftAsync(draft);
        // Both the saved menu and the draft go to the bin, so the listing below holds two items.
        await fixture.Store.MoveMenuToRecycleBinAsync(menu.Id);
        await fixture.Store.MoveDraftToRecycleBinAsync(draft.Id);

        // The bin listing is fully awaited before the loop, so restoring items does not change the
        // sequence being iterated.
        foreach (var item in await fixture.Store.GetRecycleBinItemsAsync())
            await fixture.Store.RestoreRecycleBinItemAsync(item.Id);

        var restored = Assert.Single(await fixture.Store.GetMenusAsync(false));
        Assert.Equal(("晚宴", "8808", "晚餐"), (restored.Name, restored.MenuNumber, restored.MealPeriod));
        // Dishes are ordered by SortOrder because the store's return order is not relied on.
        Assert.Equal(Dishes, restored.Dishes.OrderBy(dish => dish.SortOrder).Select(dish => dish.DishName));
        Assert.Equal("草稿", Assert.Single(await fixture.Store.GetDraftsAsync()).Menu.Name);
        // Restoring removes each item from the bin.
        Assert.Empty(await fixture.Store.GetRecycleBinItemsAsync());
    }
}

/*
 * Tests the budget menu module through its view model and service. Each test gets a fresh service
 * provider rooted in its own temp folder, built from AddTestShell plus the module's
 * RegisterServices. Each test drives BudgetMenuViewModel commands after LoadCommand has run, then
 * reads the stored result back through IBudgetMenuService or straight from the files. Dispose has
 * to release the provider and SQLite's pooled connections before the folder is deleted. The cases
 * cover saving and deleting plans, days, meals and templates; template shortcuts; workspace paging
 * and printing; header parsing; team defaults; meal count limits; undated preplans; backups; and
 * the schema migration from user_version 10.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.BudgetMenu.Models;
using TalriVel.Module.BudgetMenu.Module;
using TalriVel.Module.BudgetMenu.Services;
using TalriVel.Module.BudgetMenu.ViewModels;

namespace TalriVel.Tests.BudgetMenu;

public sealed class BudgetMenuTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives every test its own data and backup folders, because xUnit
    /// creates a new class instance for each test.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "budget-tests-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _provider;

    public BudgetMenuTests()
    {
        var services = new ServiceCollection().AddTestShell(_root);
        new BudgetMenuModule().RegisterServices(services);
        _provider = services.BuildServiceProvider();
    }

    /// <summary>
    /// The order matters: a pooled SQLite connection can keep the database file open, which would
    /// make the folder delete fail.
    /// </summary>
    public void Dispose()
    {
        _provider.Dispose();
        SqliteConnection.ClearAllPools();
        TestShell.Delete(_root);
    }

    /// <summary>
    /// These are resolved from the same provider the view models use, so assertions read what the
    /// module actually stored.
    /// </summary>
    private IBudgetMenuService Service => _provider.GetRequiredService<IBudgetMenuService>();
    private IModulePathService Paths => _provider.GetRequiredService<IModulePathService>();

    /// <summary>
    /// Each call returns a view model with LoadCommand already run, so its team, template and
    /// shortcut lists come from storage; a second call is how tests check that saved data reopens.
    /// </summary>
    private async Task<BudgetMenuViewModel> NewViewModelAsync()
    {
        var viewModel = _provider.GetRequiredService<BudgetMenuViewModel>();
        await viewModel.LoadCommand.ExecuteAsync(null);
        return viewModel;
    }

    /// <summary>
    /// SetMealCount runs first so that MealEditors has at least menus.Length entries; menus[i] then
    /// goes into editor i, e.g. three texts fill editors 0 to 2.
    /// </summary>
    private static void Write(BudgetMenuViewModel viewModel, params string[] menus)
    {
        viewModel.SetMealCount(menus.Length);
        for (var index = 0; index < menus.Length; index++) viewModel.MealEditors[index].MenuText = menus[index];
    }

    [Fact]
    public async Task SavePlan_TwoDays_StoresMealsWithFooterAndReopensBodies()
    {
        var viewModel = await NewViewModelAsync();
        // The spaces are there to check that the saved team name is trimmed to "华东团".
        viewModel.CurrentTeam.Name = " 华东团 ";
        viewModel.CurrentTeam.UnifiedNotes = "少油";
        Write(viewModel, "红烧肉", "清蒸鱼", "宫保鸡丁", "番茄蛋汤");
        viewModel.MealEditors[1].Notes = "不要辣";
        viewModel.MealEditors[2].EscortLocation = "司机餐厅";
        viewModel.MealEditors[2].EscortGuestCount = 2;

        await viewModel.SavePlanCommand.ExecuteAsync(null);

        var team = Assert.Single(await Service.GetTeamsAsync());
        Assert.Equal("华东团", team.Name);
        Assert.Equal(2, team.Days.Count);
        var meals = team.Days.SelectMany(day => day.Meals).OrderBy(meal => meal.Sequence).ToList();
        // Four meals become two days of 中餐 then 晚餐, which shows the default is two meals per day.
        Assert.Equal(new[] { "中餐", "晚餐", "中餐", "晚餐" }, meals.Select(meal => meal.MealPeriod));
        // The stored text is the body, two blank lines, and then footer lines: the team's unified
        // notes first, and the meal's own notes last.
        Assert.StartsWith("清蒸鱼\n\n\n备注：少油", meals[1].MenuText);
        Assert.EndsWith("备注：不要辣", meals[1].MenuText);
        Assert.Contains("司陪：司机餐厅--2人带☆的菜", meals[2].MenuText);
        Assert.Equal("已排 4/4 餐", team.MealProgress);

        var reopened = await NewViewModelAsync();
        // On reopening, the editors must show only the bodies, without the footer lines; notes
        // come back in their own field, and an editor that was never hand-edited has no manual
        // overrides.
        reopened.OpenTeamCommand.Execute(reopened.Teams.Single());
        Assert.Equal(new[] { "红烧肉", "清蒸鱼", "宫保鸡丁", "番茄蛋汤" }, reopened.MealEditors.Select(editor => editor.MenuText));
        Assert.Equal("不要辣", reopened.MealEditors[1].Notes);
        Assert.False(reopened.MealEditors[0].HasManualOverrides);
    }

    [Fact]
    public async Task SaveDay_StoresOnlyThatDay()
    {
        var viewModel = await NewViewModelAsync();
        Write(viewModel, "红烧肉", "清蒸鱼", "宫保鸡丁");
        // With two meals per day, the third editor is the first meal of day two, so only that day
        // is saved.
        viewModel.SelectedMealEditor = viewModel.MealEditors[2];

        await viewModel.SaveDayCommand.ExecuteAsync(null);

        var day = Assert.Single(Assert.Single(await Service.GetTeamsAsync()).Days);
        // The expected date is tomorrow because day one is expected on today's date.
        Assert.Equal(DateTime.Today.AddDays(1), day.UseDate);
        Assert.Equal("宫保鸡丁", Assert.Single(day.Meals).MenuText);
    }

    [Fact]
    public async Task DeleteMeal_RemovesOnlyThatMeal()
    {
        var viewModel = await NewViewModelAsync();
        Write(viewModel, "红烧肉", "清蒸鱼", "宫保鸡丁");
        await viewModel.SavePlanCommand.ExecuteAsync(null);
        // The editor is captured before the delete so its Id can be checked afterwards.
        var deleted = viewModel.MealEditors[1];

        await viewModel.DeleteMealCommand.ExecuteAsync(deleted);

        var meals = (await Service.GetTeamsAsync()).Single().Days.SelectMany(day => day.Meals).ToList();
        Assert.Equal(2, meals.Count);
        Assert.DoesNotContain(meals, meal => meal.Id == deleted.Id);
        // The remaining editors are expected to be renumbered 1 and 2, with no gap left where meal
        // 2 was.
        Assert.Equal(new[] { 1, 2 }, viewModel.MealEditors.Select(editor => editor.Sequence));
    }

    [Fact]
    public async Task DeleteDayAndTeam_RemoveStoredRows()
    {
        var viewModel = await NewViewModelAsync();
        Write(viewModel, "红烧肉", "清蒸鱼", "宫保鸡丁");
        await viewModel.SavePlanCommand.ExecuteAsync(null);
        viewModel.SelectedMealEditor = viewModel.MealEditors[0];

        // Editor 0 is selected, so day one (meals 1 and 2) is deleted and only the third meal,
        // 宫保鸡丁, remains.
        await viewModel.DeleteDayCommand.ExecuteAsync(null);

        Assert.Equal("宫保鸡丁", Assert.Single(viewModel.MealEditors).MenuText);
        Assert.Single(Assert.Single(await Service.GetTeamsAsync()).Days);

        await viewModel.DeleteTeamCommand.ExecuteAsync(viewModel.Teams.Single());
        Assert.Empty(await Service.GetTeamsAsync());
        // After the team is deleted, page index 1 is expected; the workspace test below maps index
        // 1 to "Library".
        Assert.Equal(1, viewModel.SelectedPageIndex);
    }

    [Fact]
    public async Task PlanTemplate_OfTwoMeals_HoldsSeparatorAndImportsInClickOrder()
    {
        var viewModel = await NewViewModelAsync();
        viewModel.CurrentTeam.Name = "模板团";
        Write(viewModel, "红烧肉", "清蒸鱼");
        viewModel.MealEditors[1].GuestCount = 12;
        viewModel.MealEditors[1].MealStandard = 40;

        await viewModel.SavePlanAsTemplateCommand.ExecuteAsync(null);

        var template = Assert.Single(await Service.GetTemplatesAsync());
        // The template text joins the meals with MealSeparator. The second meal keeps its "12位
        // 40元/位" header line and the first has none, since its guest count and standard were not
        // set.
        Assert.Equal("红烧肉" + BudgetMenuTemplate.MealSeparator + "12位  40元/位\n清蒸鱼", template.MenuText);
        Assert.Equal(2, viewModel.TemplateChoices.Count);

        viewModel.NewTeamCommand.Execute(null);
        viewModel.SelectedTemplate = viewModel.Templates.Single();
        // Choice 1 is clicked before choice 0, and the import is expected to follow click order,
        // so 清蒸鱼 and its header values land in editor 0.
        viewModel.ToggleTemplateChoiceCommand.Execute(viewModel.TemplateChoices[1]);
        viewModel.ToggleTemplateChoiceCommand.Execute(viewModel.TemplateChoices[0]);
        viewModel.ImportTemplateChoicesCommand.Execute(null);

        Assert.Equal("清蒸鱼", viewModel.MealEditors[0].MenuText);
        Assert.Equal(12, viewModel.MealEditors[0].GuestCount);
        Assert.Equal(40m, viewModel.MealEditors[0].MealStandard);
        Assert.Equal("红烧肉", viewModel.MealEditors[1].MenuText);
        // The import is expected to switch back to the planning page, index 0.
        Assert.Equal(0, viewModel.SelectedPageIndex);
    }

    [Fact]
    public async Task TemplateEditor_SavesWindowsLineEndingsWithSeparatorAndDeletes()
    {
        var viewModel = await NewViewModelAsync();
        viewModel.TemplateName = "双餐";
        // The text uses Windows CRLF line endings; the stored text is expected to have plain LF,
        // so splitting on the separator with surrounding newlines yields one entry per meal.
        viewModel.TemplateText = "A\r\n---WN-MENU-MEAL---\r\nB\r\nC";

        await viewModel.SaveTemplateCommand.ExecuteAsync(null);

        var template = Assert.Single(await Service.GetTemplatesAsync());
        Assert.Equal("A\n---WN-MENU-MEAL---\nB\nC", template.MenuText);
        Assert.Equal(new[] { "A", "B\nC" }, template.MenuText.Split("\n---WN-MENU-MEAL---\n"));

        await viewModel.DeleteTemplateCommand.ExecuteAsync(viewModel.Templates.Single());
        Assert.Empty(await Service.GetTemplatesAsync());
    }

    [Fact]
    public async Task TemplateShortcuts_PersistInOrderAndRemove()
    {
        foreach (var name in new[] { "一", "二" })
            await Service.SaveTemplateAsync(new BudgetMenuTemplate { DisplayName = name, MenuText = name });
        var viewModel = await NewViewModelAsync();
        // Shortcuts are added in the order template 1, then template 0, and the reload must keep
        // that order rather than the template list order.
        await viewModel.AddTemplateShortcutCommand.ExecuteAsync(viewModel.Templates[1]);
        await viewModel.AddTemplateShortcutCommand.ExecuteAsync(viewModel.Templates[0]);

        var reloaded = await NewViewModelAsync();
        Assert.Equal(new[] { "二", "一" }, reloaded.TemplateShortcuts.Select(template => template.DisplayName));
        reloaded.OpenTemplateShortcutCommand.Execute(reloaded.TemplateShortcuts[0]);
        Assert.Equal("二", reloaded.SelectedTemplate?.DisplayName);

        await reloaded.RemoveTemplateShortcutCommand.ExecuteAsync(reloaded.TemplateShortcuts[0]);
        // After the removal, only the id of "一" is expected to remain in the stored shortcut list.
        Assert.Equal(new[] { reloaded.Templates.Single(template => template.DisplayName == "一").Id }, await Service.GetTemplateShortcutIdsAsync());
    }

    [Fact]
    public async Task Workspace_IsRegisteredForMenuAssistant_ActivatesPagesAndPrintsOnePagePerMeal()
    {
        var workspace = Assert.Single(_provider.GetServices<IEmbeddedWorkspace>());
        // Exactly one IEmbeddedWorkspace must be registered, with Id "BudgetMenu" and host module
        // "MenuAssistant".
        Assert.Equal(("BudgetMenu", "MenuAssistant"), (workspace.Id, workspace.HostModuleId));

        var viewModel = await NewViewModelAsync();
        var hosted = new BudgetMenuWorkspace(viewModel);
        // Activate maps page names to SelectedPageIndex: "Library" is expected to give 1 and
        // "Templates" 2.
        hosted.Activate("Library");
        Assert.Equal(1, viewModel.SelectedPageIndex);
        hosted.Activate("Templates");
        Assert.Equal(2, viewModel.SelectedPageIndex);

        viewModel.CurrentTeam.Name = "打印团";
        viewModel.CurrentTeam.ShowMealStandardOnOutput = true;
        // The third meal is left empty so that printing is expected to skip it, which gives 2
        // pages for 3 editors.
        Write(viewModel, "红烧肉\n清蒸鱼", "宫保鸡丁", "");
        viewModel.MealEditors[0].EscortDishLines = "清蒸鱼";
        viewModel.MealEditors[0].GuestCount = 10;
        viewModel.MealEditors[0].MealStandard = 30;
        WorkspacePrintRequestedEventArgs? printed = null;
        hosted.PrintRequested += (_, e) => printed = e;

        viewModel.PrintCommand.Execute(null);

        var pages = printed!.Pages.ToList();
        Assert.Equal(2, pages.Count);
        // The page title is the team name, today's date in "M月d日" form and the meal number;
        // SourceId ties each page back to its editor.
        Assert.Equal("打印团 " + DateTime.Today.ToString("M月d日") + " 第1餐", pages[0].Title);
        Assert.Equal(viewModel.MealEditors[0].Id.ToString(), pages[0].SourceId);
        Assert.Contains("10位  30元/位", pages[0].Content);
        // A dish listed in EscortDishLines is expected to be marked with ☆ in the printed content.
        Assert.Contains("清蒸鱼☆", pages[0].Content);
    }

    [Fact]
    public async Task SelectedMealContent_AppliesEditedHeaderAndShowsNumberedDishes()
    {
        var viewModel = await NewViewModelAsync();
        viewModel.SelectedMealEditor = viewModel.MealEditors[0];

        // The header lines are expected to parse into fields. "5月4日" becomes May 4 of the current
        // year, "大厅" the dining location, "12位  400元" plus "2桌" give 12 guests, 2 tables and 400
        // per table, and the numbered lines "1. " and "2、" become bare dish names.
        viewModel.SelectedMealContent = "5月4日  晚餐\n大厅\n12位  400元\n2桌\n\n1. 红烧肉\n2、清蒸鱼";

        var editor = viewModel.MealEditors[0];
        Assert.Equal((new DateTime(DateTime.Today.Year, 5, 4), "晚餐", "大厅"), (editor.UseDate, editor.MealPeriod, editor.DiningLocation));
        Assert.Equal((12, 2, 400m, BudgetMealStandardUnit.PerTable), (editor.GuestCount, editor.TableCount, editor.MealStandard, editor.MealStandardUnit));
        Assert.Equal("红烧肉" + Environment.NewLine + "清蒸鱼", editor.MenuText);
        Assert.True(editor.HasManualOverrides);
        // The content is re-rendered with uniform "N. " numbering, so "2、清蒸鱼" comes back as "2.
        // 清蒸鱼".
        Assert.EndsWith("1. 红烧肉" + Environment.NewLine + "2. 清蒸鱼", viewModel.SelectedMealContent);
    }

    [Fact]
    public async Task ApplyTeamDefaults_KeepsManualChangesUnlessScopeIsAll()
    {
        var viewModel = await NewViewModelAsync();
        viewModel.SetMealCount(2);
        viewModel.MealEditors[0].GuestCount = 30;
        viewModel.CurrentTeam.DefaultGuestCount = 10;
        viewModel.CurrentTeam.DiningLocation = "二楼";

        // With the default scope, editor 0 keeps its hand-set 30 and editor 1 takes the team
        // default of 10. The location "二楼" reaches both, since neither editor set its own.
        viewModel.ApplyTeamDefaultsCommand.Execute(null);
        Assert.Equal((30, 10), (viewModel.MealEditors[0].GuestCount, viewModel.MealEditors[1].GuestCount));
        Assert.Equal("二楼", viewModel.MealEditors[0].DiningLocation);

        // With scope All, the manual value is overwritten too and the manual-override flag is
        // cleared.
        viewModel.SelectedUpdateScope = viewModel.UpdateScopeOptions.Single(option => option.Value == BudgetUpdateScope.All);
        viewModel.ApplyTeamDefaultsCommand.Execute(null);
        Assert.Equal(10, viewModel.MealEditors[0].GuestCount);
        Assert.False(viewModel.MealEditors[0].HasManualOverrides);
    }

    [Fact]
    public async Task SetMealCount_ClampsAndNeverDropsWrittenMeals()
    {
        var viewModel = await NewViewModelAsync();
        Write(viewModel, "", "", "红烧肉");

        // A count of 0 is expected to clamp the planned count to 1, but the editors stay at 3
        // because meal 3 has text.
        viewModel.SetMealCount(0);

        Assert.Equal(1, viewModel.PlannedMealCount);
        Assert.Equal(3, viewModel.MealEditors.Count);
        // int.MaxValue is expected to clamp to 60 editors.
        viewModel.SetMealCount(int.MaxValue);
        Assert.Equal(60, viewModel.MealEditors.Count);
    }

    [Fact]
    public async Task UndatedPreplan_HidesDatesAndIsSaved()
    {
        var viewModel = await NewViewModelAsync();
        Write(viewModel, "红烧肉");
        viewModel.SelectedMealEditor = viewModel.MealEditors[0];

        viewModel.ToggleUndatedPreplanCommand.Execute(null);

        // Without dates, the title is just the meal number, and the content is expected to start
        // with the meal period instead of a date.
        Assert.Equal("第1餐", viewModel.MealEditors[0].DisplayTitle);
        Assert.StartsWith("中餐", viewModel.SelectedMealContent);
        await viewModel.SavePlanCommand.ExecuteAsync(null);
        Assert.True((await Service.GetTeamsAsync()).Single().IsUndatedPreplan);
    }

    [Fact]
    public async Task Backup_CopiesDatabaseIntoBackupDirectory()
    {
        var viewModel = await NewViewModelAsync();

        await viewModel.BackupCommand.ExecuteAsync(null);

        var backup = Assert.Single(Directory.GetFiles(Paths.GetBackupDirectory("BudgetMenu")));
        Assert.StartsWith("budget-menu-manual-", Path.GetFileName(backup));
        // The notification must name the backup's full path.
        Assert.Contains(_provider.GetRequiredService<INotificationService>().History, notice => notice.Message.Contains(backup));
    }

    [Fact]
    public async Task Initialize_MigratesOlderDatabase_MovesTeamEscortIntoMealsWithBackup()
    {
        var viewModel = await NewViewModelAsync();
        Write(viewModel, "红烧肉");
        await viewModel.SavePlanCommand.ExecuteAsync(null);
        var database = Path.Combine(Paths.GetDataDirectory("BudgetMenu"), "budget-menu.db");
        // Pooling is turned off so that the file is fully released when this connection is
        // disposed, before the service opens it again.
        await using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // This puts escort data back on the team row and lowers user_version to 10, so the
            // file looks like an older schema again.
            command.CommandText = "UPDATE BudgetTeams SET EscortLocation='后厨', EscortGuestCount=3; PRAGMA user_version=10;";
            await command.ExecuteNonQueryAsync();
        }

        // The service is built directly over the same paths rather than taken from the provider,
        // so this first read is expected to migrate the altered file.
        var meal = (await new BudgetMenuService(Paths).GetTeamsAsync()).Single().Days.Single().Meals.Single();

        Assert.Equal(("后厨", 3), (meal.EscortLocation, meal.EscortGuestCount));
        // The migration is expected to move the team's escort data into each meal and append the
        // escort line to MenuText after two blank lines, and to leave one backup named for version
        // 11.
        Assert.Equal("红烧肉\n\n\n司陪：后厨--3人带☆的菜", meal.MenuText);
        Assert.Single(Directory.GetFiles(Paths.GetBackupDirectory("BudgetMenu"), "budget-menu-migration-v11-*.db"));
    }
}

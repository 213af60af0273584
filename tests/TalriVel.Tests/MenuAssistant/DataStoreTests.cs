/*
 * Tests the menu assistant's storage through IMenuAssistantService, resolved from the same
 * registrations the module makes. MenuStoreFixture builds that provider over a fresh temp data
 * root and deletes the root on dispose. Each test creates its own fixture with using, so every
 * test starts from an empty store apart from whatever rules the store seeds itself. The Menu
 * helper builds a total-priced menu whose dishes are numbered from 1. Tests save through the
 * store, then read back through its queries, search, recycle bin, backup and the rule engine.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Module;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Tests.MenuAssistant;

/// <summary>
/// A temporary data root and the menu services as MenuAssistantModule.RegisterServices registers
/// them (local mode: MenuDataSourceService in front of MenuAssistantService).
/// </summary>
internal sealed class MenuStoreFixture : IDisposable
{
    /// <summary>
    /// The GUID suffix keeps parallel fixtures from sharing a data folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "menu-data-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _provider;
    public IMenuAssistantService Store { get; }
    /// <summary>
    /// IModulePathService is resolved on each access, so tests build backup and data paths from the
    /// same service the store uses.
    /// </summary>
    public IModulePathService Paths => _provider.GetRequiredService<IModulePathService>();

    public MenuStoreFixture()
    {
        var services = new ServiceCollection().AddTestShell(_root);
        new MenuAssistantModule().RegisterServices(services);
        _provider = services.BuildServiceProvider();
        Store = _provider.GetRequiredService<IMenuAssistantService>();
    }

    public void Dispose()
    {
        _provider.Dispose();
        // The provider is disposed before the temp root is deleted.
        TestShell.Delete(_root);
    }
}

/// <summary>
/// No shared fixture is used; each test builds and disposes its own store.
/// </summary>
public class DataStoreTests
{
    /// <summary>
    /// SortOrder follows argument order from 1, so Menu("x", d, 2, null, "a", "b") gives a as 1 and
    /// b as 2.
    /// </summary>
    private static MenuRecord Menu(string name, DateTime? date, int guests, decimal? total, params string[] dishes) => new()
    {
        Name = name, UseDate = date, GuestCount = guests, PriceMode = PriceMode.Total, TotalPrice = total,
        Dishes = dishes.Select((dish, index) => new MenuDish { DishName = dish, SortOrder = index + 1 }).ToList(),
    };

    [Fact]
    public async Task SavedMenuWithDishesAndMealPlansReadsBackUnchanged()
    {
        using var fixture = new MenuStoreFixture();
        var day = DateTime.Today.AddDays(3);
        var menu = new MenuRecord
        {
            Name = "王府团队", MenuType = MenuType.Team, CustomerName = "张三", CustomerId = Guid.NewGuid(), Location = "888厅",
            MenuNumber = "888", GuestCount = 10, TableCount = 2, PriceMode = PriceMode.PerPerson, PricePerPerson = 88.5m,
            TotalPrice = 885m, ActualMealStandard = 80m, MealCount = 2, UseDate = day, UseTime = "11:30", MealPeriod = "中餐",
            TeamName = "A团", BookingPerson = "李四", Notes = "少辣", InternalNotes = "内部", UnifiedNotes = "统一",
            HasEscortMeal = true, EscortLocation = "大厅", EscortGuestCount = 2, ShowMealStandardOnOutput = false,
            CustomerPreference = "不吃香菜", RawMenuText = "清蒸鲈鱼\n红烧肉",
            Dishes = [new() { DishName = "清蒸鲈鱼", Category = "热菜", Quantity = 1.5m, Unit = "条", Notes = "少盐", Annotation = "☆", SortOrder = 1 },
                      new() { DishName = "红烧肉", Category = "热菜", SortOrder = 2 }],
            MealPlans = [new() { MealIndex = 1, MealPeriod = "中餐", RawMenuText = "清蒸鲈鱼", UseDate = day, GuestCount = 10, TotalPrice = 885m, EscortLocation = "大厅", EscortGuestCount = 2 },
                         new() { MealIndex = 2, MealPeriod = "晚餐", RawMenuText = "红烧肉", UseDate = day, GuestCount = 8 }],
        };

        await fixture.Store.SaveMenuAsync(menu);
        // Passing false returns non-template menus, as the favourites test shows by getting the
        // template back with true.
        var loaded = Assert.Single(await fixture.Store.GetMenusAsync(false));

        // Both objects are serialized after the save, so every property must round-trip, including
        // values the store sets on menu while saving.
        Assert.Equal(JsonSerializer.Serialize(menu), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public async Task DashboardAndRemindersCountTodayAndTomorrow()
    {
        using var fixture = new MenuStoreFixture();
        var today = DateTime.Today;
        await fixture.Store.SaveMenuAsync(Menu("今天", today, 10, 1000m, "鱼"));
        await fixture.Store.SaveMenuAsync(Menu("明天", today.AddDays(1), 6, 600m, "肉"));
        await fixture.Store.SaveMenuAsync(Menu("下周", today.AddDays(9), 6, 600m, "肉"));

        var summary = await fixture.Store.GetDashboardAsync(today);
        var reminders = await fixture.Store.GetRemindersAsync(today, 1);

        // The expected values come from the saved menus. Today's menu alone gives 1 menu, 10
        // guests and 1000. Today and tomorrow give 2 reminders and 2 menus this week, and the menu
        // 9 days out counts toward neither.
        Assert.Equal((1, 10, 1000m, 2, 2), (summary.TodayMenuCount, summary.TodayGuestCount, summary.TodayAmount, summary.ReminderCount, summary.WeekMenuCount));
        // A window of 1 day yields reminders 0 and 1 days ahead.
        Assert.Equal(new[] { 0, 1 }, reminders.Select(x => x.DaysAhead).OrderBy(x => x));

        // A meal without its own total is reminded at the menu's price per guest as it stands.
        var team = Menu("团队", null, 10, null, "鱼");
        team.MealCount = 2;
        team.PricePerPerson = 100m;
        // This meal plan has no TotalPrice and no menu total exists, so the reminder must fall
        // back to PricePerPerson.
        team.MealPlans = [new() { MealIndex = 1, MealPeriod = "中餐", UseDate = today, GuestCount = 10 }];
        await fixture.Store.SaveMenuAsync(team);
        Assert.Equal(100m, (await fixture.Store.GetRemindersAsync(today, 1)).Single(x => x.MenuId == team.Id).PricePerPerson);
    }

    [Fact]
    public async Task SearchFiltersByKeywordDishLocationTypeGuestsPriceAndDateScope()
    {
        using var fixture = new MenuStoreFixture();
        var a = Menu("王府宴", DateTime.Today, 10, 1000m, "清蒸鲈鱼");
        a.MenuType = MenuType.Team; a.Location = "888厅"; a.PricePerPerson = 100m;
        var b = Menu("李家宴", DateTime.Today.AddYears(-2), 6, 660m, "红烧肉");
        b.Location = "大厅";
        await fixture.Store.SaveMenuAsync(a);
        await fixture.Store.SaveMenuAsync(b);

        // The names of matching menus are sorted and joined, so a result compares as one string
        // and order does not matter.
        async Task<string> Find(MenuType? type = null, string keyword = "", int? guests = null, decimal? total = null, decimal? perPerson = null, string dish = "", string location = "", MenuDateScope scope = MenuDateScope.All)
            => string.Join(",", (await fixture.Store.SearchAsync(new MenuSearchQuery(type, keyword, guests, total, perPerson, null, null, dish, location, scope))).Select(x => x.Name).Order());

        Assert.Equal("王府宴", await Find(keyword: "王府"));
        Assert.Equal("王府宴", await Find(dish: "鲈鱼"));
        Assert.Equal("李家宴", await Find(location: "大厅"));
        Assert.Equal("王府宴", await Find(type: MenuType.Team));
        Assert.Equal("李家宴", await Find(guests: 6));
        // A total of 1000.5 still finds the 1000 menu, so total matching is not exact equality.
        Assert.Equal("王府宴", await Find(total: 1000.5m));
        Assert.Equal("王府宴", await Find(perPerson: 100m));
        // The recent-year scope drops the menu dated two years back.
        Assert.Equal("王府宴", await Find(scope: MenuDateScope.RecentYear));
        // With no filters, both menus come back, ordered by name.
        Assert.Equal("李家宴,王府宴", await Find());
    }

    [Fact]
    public async Task FavouritesAndTemplatesAreKeptApart()
    {
        using var fixture = new MenuStoreFixture();
        var template = Menu("模板", null, 10, null, "鱼");
        template.IsTemplate = true;
        var formal = Menu("正式", DateTime.Today, 10, null, "鱼");
        await fixture.Store.SaveMenuAsync(template);
        await fixture.Store.SaveMenuAsync(formal);

        await fixture.Store.SetFavoriteAsync(formal.Id, true);
        await fixture.Store.SetFavoriteAsync(template.Id, true);
        // Clearing the template's favourite flag afterwards shows the two lists are filtered
        // separately.
        await fixture.Store.SetFavoriteAsync(template.Id, false);

        Assert.Equal("模板", Assert.Single(await fixture.Store.GetMenusAsync(true)).Name);
        Assert.Equal("正式", Assert.Single(await fixture.Store.GetFavoriteMenusAsync()).Name);
    }

    [Fact]
    public async Task TeamGetsDatedMealsAndCopiesWithDishes()
    {
        using var fixture = new MenuStoreFixture();
        var start = DateTime.Today;
        var team = new TeamMenuGroup { TeamName = "旅行团", GuestCount = 20, TotalMealCount = 3, StartDate = start };
        // The first save creates three meals dated on consecutive days from StartDate, and the
        // second save keeps them while adding the dish.
        await fixture.Store.SaveTeamAsync(team);
        team.Meals[0].Dishes.Add(new MenuDish { DishName = "红烧肉", SortOrder = 1 });
        await fixture.Store.SaveTeamAsync(team);
        // Meal 2 takes meal 1's dishes; the asserts show the meal index is 1-based, since Meals[1]
        // gets the copy.
        await fixture.Store.CopyPreviousMealDishesAsync(team.Id, 2);

        // The copy's meals start at the new date and carry the dishes along.
        var copy = await fixture.Store.CopyTeamAsync(team.Id, start.AddDays(7));
        var teams = await fixture.Store.GetTeamsAsync();
        var saved = teams.Single(x => x.Id == team.Id);

        Assert.Equal(new[] { start, start.AddDays(1), start.AddDays(2) }, saved.Meals.Select(x => x.UseDate!.Value));
        Assert.Equal("红烧肉", Assert.Single(saved.Meals[1].Dishes).DishName);
        var copied = teams.Single(x => x.Id == copy!.Id);
        Assert.Equal(start.AddDays(7), copied.Meals[0].UseDate);
        Assert.Equal("红烧肉", Assert.Single(copied.Meals[0].Dishes).DishName);
    }

    [Fact]
    public async Task DishCatalogueAndCustomersAreStoredAndMerged()
    {
        using var fixture = new MenuStoreFixture();
        await fixture.Store.SaveMenuAsync(Menu("宴", DateTime.Today, 10, null, "清蒸鲈鱼"));
        await fixture.Store.SaveDishAsync(new DishCatalogItem { Name = "红烧牛肉", Category = "热菜" });
        await fixture.Store.SaveCustomerAsync(new CustomerPreference { Name = "张三", Preference = "少辣" });
        // With mergeExisting, the new preference is appended to the same customer after
        // Environment.NewLine instead of creating a second record.
        await fixture.Store.SaveCustomerAsync(new CustomerPreference { Name = "张三", Preference = "不吃香菜" }, mergeExisting: true);

        var catalog = await fixture.Store.GetDishCatalogAsync();
        // The catalogue holds both the explicitly saved dish and the dish taken from the saved
        // menu.
        Assert.Equal(new[] { "清蒸鲈鱼", "红烧牛肉" }, catalog.Select(x => x.Name).Order());
        // The main ingredient of the dish taken from the menu must be derived from its name.
        Assert.Equal("鲈鱼", catalog.Single(x => x.Name == "清蒸鲈鱼").MainIngredients);
        Assert.Equal("红烧牛肉", Assert.Single(await fixture.Store.GetDishSuggestionsAsync("牛")).Name);
        var customer = Assert.Single(await fixture.Store.GetCustomersAsync("张"));
        Assert.Equal("少辣" + Environment.NewLine + "不吃香菜", customer.Preference);
        // The statistics count the dish once because a single menu contains it.
        Assert.Equal(1, Assert.Single(await fixture.Store.GetDishStatisticsAsync("鲈鱼")).MenuCount);
    }

    [Fact]
    public async Task TypeRulesRecogniseAndHeaderRuleRewritesRoomWithHitLog()
    {
        using var fixture = new MenuStoreFixture();
        // This text is recognised as a team menu before any user rule is saved.
        Assert.Equal(MenuType.Team, await fixture.Store.RecognizeMenuTypeAsync("888厅 2桌"));
        // Keywords are separated by a full-width semicolon, and the new rule must beat the
        // built-in recognition.
        await fixture.Store.SaveMenuTypeRuleAsync(new MenuTypeRule { MenuType = MenuType.Wedding, Keywords = "婚宴；喜宴", Priority = 1 });
        Assert.Equal(MenuType.Wedding, await fixture.Store.RecognizeMenuTypeAsync("喜宴 888厅"));

        await fixture.Store.SaveMenuRuleAsync(new MenuRule { Name = "包厢-花园", MatchContent = "花园", Action = MenuRuleAction.WriteRoom, Priority = 1 });
        var rules = await fixture.Store.GetMenuRulesAsync();
        const string text = "花园\n3月5日\n10位\n清蒸鲈鱼\n红烧肉";
        // Parsed without rules, the room line ends up as a dish.
        var plain = MenuTextParser.Parse(text, new DateTime(2026, 1, 1));
        // With the rules applied, the room is written to MenuNumber and removed from the dish
        // list, and the hit is recorded for audit.
        var result = MenuRuleEngine.ApplyWithAudit(MenuTextParser.Parse(text, new DateTime(2026, 1, 1), rules), text, rules);

        Assert.Contains(plain.Dishes, dish => dish.DishName == "花园");
        Assert.Equal("花园", result.Parsed.MenuNumber);
        Assert.Equal(new[] { "清蒸鲈鱼", "红烧肉" }, result.Parsed.Dishes.Select(x => x.DishName));
        var hit = Assert.Single(result.Hits, x => x.RuleName == "包厢-花园");
        await fixture.Store.SaveMenuRuleHitLogAsync(hit);
        // The stored log keeps the hit's result text as given.
        Assert.Equal("包厢=花园", Assert.Single(await fixture.Store.GetMenuRuleHitLogsAsync()).Result);
    }

    [Fact]
    public async Task LegacyNumberingExclusionsAreSeededAsDishProcessingRules()
    {
        using var fixture = new MenuStoreFixture();
        // This rule exists in a new store without being saved, and it is recognised as built-in.
        var rule = Assert.Single(await fixture.Store.GetMenuRulesAsync(), x => x.MatchContent == "精美六味碟");
        Assert.Equal((MenuRuleCategory.DishProcessing, MenuRuleAction.ExcludeNumbering, MenuRuleMatchMode.Exact), (rule.Category, rule.Action, rule.MatchMode));
        Assert.True(MenuRuleDefaults.IsBuiltIn(rule));
    }

    [Fact]
    public async Task CommonNotesCountUsesAndDelete()
    {
        using var fixture = new MenuStoreFixture();
        var note = new CommonNote { Content = "少油少盐" };
        await fixture.Store.SaveCommonNoteAsync(note);
        await fixture.Store.UseCommonNoteAsync(note.Id);
        await fixture.Store.SaveCommonNoteAsync(new CommonNote { Content = "停用", IsEnabled = false });

        var used = Assert.Single(await fixture.Store.GetCommonNotesAsync());
        Assert.Equal((1, true), (used.UsageCount, used.LastUsedAt.HasValue));
        // Disabled notes are left out unless includeDisabled is true, giving one note by default
        // and two with it.
        Assert.Equal(2, (await fixture.Store.GetCommonNotesAsync(includeDisabled: true)).Count);
        await fixture.Store.DeleteCommonNoteAsync(note.Id);
        Assert.Empty(await fixture.Store.GetCommonNotesAsync());
    }

    [Fact]
    public async Task DraftsRenameCopyAndRecycle()
    {
        using var fixture = new MenuStoreFixture();
        var draft = Menu("草稿", DateTime.Today, 8, null, "鱼");
        await fixture.Store.SaveDraftAsync(draft);
        await fixture.Store.RenameDraftAsync(draft.Id, "午宴草稿");
        // The copy is taken after the rename, so its name is the new name plus the copy suffix.
        // Only the copy stays among drafts, and the original goes to the recycle bin.
        await fixture.Store.CopyDraftAsync(draft.Id);
        await fixture.Store.MoveDraftToRecycleBinAsync(draft.Id);

        Assert.Equal("午宴草稿（副本）", Assert.Single(await fixture.Store.GetDraftsAsync()).Menu.Name);
        var binned = Assert.Single(await fixture.Store.GetRecycleBinItemsAsync());
        Assert.Equal((RecycleBinItemKind.Draft, "午宴草稿"), (binned.Kind, binned.Name));
    }

    [Fact]
    public async Task RecycleBinRestoresDeletesPurgesAndClears()
    {
        using var fixture = new MenuStoreFixture();
        var kept = Menu("恢复", DateTime.Today, 8, null, "鱼");
        var dropped = Menu("删除", DateTime.Today, 8, null, "肉");
        var old = Menu("过期", DateTime.Today, 8, null, "虾");
        // Each menu is saved and then binned, so GetMenusAsync is empty afterwards.
        foreach (var menu in new[] { kept, dropped, old }) { await fixture.Store.SaveMenuAsync(menu); await fixture.Store.MoveMenuToRecycleBinAsync(menu.Id); }
        Assert.Empty(await fixture.Store.GetMenusAsync(false));
        var items = await fixture.Store.GetRecycleBinItemsAsync();

        await fixture.Store.RestoreRecycleBinItemAsync(items.Single(x => x.Name == "恢复").Id);
        await fixture.Store.DeleteRecycleBinItemAsync(items.Single(x => x.Name == "删除").Id);
        Assert.Equal("恢复", Assert.Single(await fixture.Store.GetMenusAsync(false)).Name);
        // Restore brings a menu back and delete removes its bin entry, leaving only the third item
        // in the bin.
        Assert.Equal("过期", Assert.Single(await fixture.Store.GetRecycleBinItemsAsync()).Name);

        // Items were binned at about now. A cutoff 9 days ahead keeps them and 11 days ahead
        // purges them, so retention lies between those two.
        await fixture.Store.PurgeExpiredRecycleBinItemsAsync(DateTime.Now.AddDays(9));
        Assert.Single(await fixture.Store.GetRecycleBinItemsAsync());
        await fixture.Store.PurgeExpiredRecycleBinItemsAsync(DateTime.Now.AddDays(11));
        Assert.Empty(await fixture.Store.GetRecycleBinItemsAsync());

        await fixture.Store.MoveMenuToRecycleBinAsync(kept.Id);
        var binned = Assert.Single(await fixture.Store.GetRecycleBinItemsAsync());
        await fixture.Store.ClearRecycleBinAsync();
        Assert.Empty(await fixture.Store.GetRecycleBinItemsAsync());
        // Clearing the bin still leaves a sync item with the same Id, marked IsDeleted.
        Assert.True((await fixture.Store.GetWorkspaceSyncItemsAsync()).Single(x => x.Id == binned.Id).IsDeleted);
    }

    [Fact]
    public async Task BackupCopiesTheDatabaseIntoTheBackupFolder()
    {
        using var fixture = new MenuStoreFixture();
        await fixture.Store.SaveMenuAsync(Menu("备份", DateTime.Today, 8, null, "鱼"));
        await fixture.Store.BackupAsync();

        var backup = Assert.Single(Directory.GetFiles(fixture.Paths.GetBackupDirectory("MenuAssistant"), "menu-assistant-*.db"));
        // The backup must be the same size as the live database file in the module's data folder.
        Assert.Equal(new FileInfo(Path.Combine(fixture.Paths.GetDataDirectory("MenuAssistant"), "menu-assistant.db")).Length, new FileInfo(backup).Length);
    }
}

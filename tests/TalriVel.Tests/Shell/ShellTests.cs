/*
 * Tests the application shell (navigation, the home tool list, per-module folders, settings
 * persistence, notifications, and the settings page's log filter and data-folder move) on a
 * container assembled like the app's but rooted at a GUID-named temp folder. BuildShell adds four
 * modules to a catalog, lets each register its services, and then adds navigation, usage and theme
 * services. Navigation is a subclass that creates no view but otherwise behaves normally. Some
 * saves run without being awaited, so checks on persisted files go through WaitUntil, which
 * retries and tolerates IOException while a file is rewritten.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.App;
using TalriVel.Core;
using TalriVel.Module.Demo.Module;
using TalriVel.Module.Demo.ViewModels;
using TalriVel.Module.Home.Module;
using TalriVel.Module.Home.ViewModels;

namespace TalriVel.Tests.Shell;

public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// The data-folder move test also uses this path with "-moved" appended, which is why Dispose
    /// deletes both.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "talrivel-shell-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Navigation saves settings and usage without awaiting: a save may still be writing here.
        TestShell.Delete(_root);
        TestShell.Delete(_root + "-moved");
    }

    /// <summary>NavigationService without its WPF part (the DataTemplate for the module's view).</summary>
    private sealed class HeadlessNavigationService(IServiceProvider services, IModuleCatalog catalog, IModuleUsageService usage, IAppSettingsService settings)
        : NavigationService(services, catalog, usage, settings)
    {
        /// <summary>
        /// Only the view step is skipped; resolving the view model, raising CurrentViewChanged and
        /// recording usage and LastModuleId still run, as the navigation test checks.
        /// </summary>
        protected override void ShowView(IToolModule module) { }
    }

    /// <summary>A tool placed before DemoModule (SortOrder 100) to check ordering.</summary>
    private sealed class EarlyTool : IToolModule
    {
        public string Id => "Early";
        /// <summary>
        /// The home test never reads this display name; it checks ids, and RecentOpenName only
        /// after DemoModule is opened.
        /// </summary>
        public string Name => "前置工具";
        public string Description => "";
        public string IconKey => "";
        public string Category => "工具";
        public ModuleType Type => ModuleType.Tool;
        public Version Version => new(1, 0);
        public DateOnly LastUpdated => new(2026, 1, 1);
        /// <summary>
        /// The module is added to the catalog after DemoModule, so the home ordering check shows
        /// the tool list follows SortOrder, not insertion order.
        /// </summary>
        public int SortOrder => 5;
        /// <summary>
        /// Both types are plain object; the tests list this tool on the home page but never
        /// navigate to it.
        /// </summary>
        public Type ViewType => typeof(object);
        public Type ViewModelType => typeof(object);
        public void RegisterServices(IServiceCollection services) { }
    }

    /// <summary>
    /// A separate instance on the same root, used to read back from disk what the container's
    /// instance wrote.
    /// </summary>
    private AppSettingsService NewSettings() => TestShell.Settings(_root);

    /// <summary>
    /// The cast assumes the test shell registers AppSettingsService for the interface; it throws if
    /// another type is registered.
    /// </summary>
    private static AppSettingsService SettingsOf(ServiceProvider provider) => (AppSettingsService)provider.GetRequiredService<IAppSettingsService>();

    /// <summary>The container as App.OnStartup builds it, on a temp data root.</summary>
    private ServiceProvider BuildShell()
    {
        var services = new ServiceCollection().AddTestShell(_root);
        var catalog = new ModuleCatalog();
        // Each module registers into the same collection before the provider is built, so every
        // view model and service is resolvable by navigation.
        foreach (var module in new IToolModule[] { new HomeModule(), new DemoModule(), new EarlyTool(), new SettingsModule() })
        {
            catalog.Add(module);
            module.RegisterServices(services);
        }

        services.AddSingleton<IModuleCatalog>(catalog);
        services.AddSingleton<INavigationService, HeadlessNavigationService>();
        services.AddSingleton<IModuleUsageService, ModuleUsageService>();
        services.AddSingleton<IThemeService, ThemeService>();
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Navigation_ResolvesModuleViewModel_AndRecordsUsageAndLastModule()
    {
        using var provider = BuildShell();
        var settings = SettingsOf(provider);
        var navigation = provider.GetRequiredService<INavigationService>();
        var raised = 0;
        navigation.CurrentViewChanged += (_, _) => raised++;

        navigation.Navigate("DemoModule");

        Assert.IsType<DemoViewModel>(navigation.CurrentViewModel);
        Assert.Equal("DemoModule", navigation.CurrentModule!.Id);
        // One Navigate call must raise CurrentViewChanged exactly once.
        Assert.Equal(1, raised);
        Assert.Equal("DemoModule", settings.LastModuleId);
        // Recent[0] is the most recently used module.
        Assert.Equal("DemoModule", provider.GetRequiredService<IModuleUsageService>().Recent[0].ModuleId);

        // The demo page's one job: a success notice.
        ((DemoViewModel)navigation.CurrentViewModel).ShowNotificationCommand.Execute(null);
        var notice = provider.GetRequiredService<INotificationService>().History[0];
        Assert.Equal(("DemoModule 运行正常", NotificationLevel.Success), (notice.Message, notice.Level));

        // Shell pages become LastModuleId but stay out of "recently used".
        navigation.Navigate("Settings");
        Assert.IsType<SettingsViewModel>(navigation.CurrentViewModel);
        Assert.Equal("Settings", settings.LastModuleId);
        Assert.Equal(["DemoModule"], navigation.RecentModules.Select(x => x.Id));

        // Usage and settings persist for the next start.
        var usage = new ModuleUsageService(provider.GetRequiredService<IAppPathService>());
        var reloaded = NewSettings();
        await WaitUntil(async () =>
        {
            await usage.LoadAsync();
            await reloaded.LoadAsync();
            return usage.Recent.Count == 1 && reloaded.LastModuleId == "Settings";
        });
    }

    [Fact]
    public void Home_ListsToolsInSortOrder_AndFollowsUsage()
    {
        using var provider = BuildShell();
        var navigation = provider.GetRequiredService<INavigationService>();
        navigation.Navigate("Home");
        var home = Assert.IsType<HomeViewModel>(navigation.CurrentViewModel);
        // Home and Settings are absent from the tool list; only the two tool modules appear, in
        // SortOrder.
        Assert.Equal(["Early", "DemoModule"], home.Tools.Select(x => x.Id));
        Assert.Equal("尚无记录", home.RecentOpenName);

        home.NavigateCommand.Execute("DemoModule");

        Assert.Equal(["DemoModule"], home.RecentlyUsed.Select(x => x.Id));
        // Before any use the label is "尚无记录"; after navigating from the home page it shows
        // DemoModule's display name.
        Assert.Equal("示例模块", home.RecentOpenName);
    }

    [Fact]
    public void ModulePaths_AreSeparatePerModule_AndMissingFolderIsReported()
    {
        using var provider = BuildShell();
        var paths = provider.GetRequiredService<IModulePathService>();

        // Different module ids get different folders, all under the test root.
        Assert.NotEqual(paths.GetDataDirectory("A"), paths.GetDataDirectory("B"));
        Assert.StartsWith(_root, paths.GetModuleRoot("A"));
        Assert.True(paths.CheckIntegrity("A").IsValid);
        Assert.True(Directory.Exists(paths.GetBackupDirectory("A")));

        // A non-recursive Directory.Delete only succeeds if the folder is empty, which holds for a
        // freshly created one.
        Directory.Delete(paths.GetSoftwareDirectory("A"));
        var result = paths.CheckIntegrity("A");

        Assert.False(result.IsValid);
        // Only the deleted folder is reported missing; the others still exist.
        Assert.Equal([paths.GetSoftwareDirectory("A")], result.MissingPaths);
    }

    [Fact]
    public async Task Settings_SaveAndLoad_AndCorruptFileKeepsDefaults()
    {
        var settings = NewSettings();
        settings.CloseBehavior = CloseBehavior.MinimizeToTray;
        settings.AppearanceMode = AppearanceMode.Dark;
        settings.DisplayResolution = "1920 × 1080";
        settings.RestoreLastPageOnStartup = false;
        settings.LastModuleId = "DemoModule";
        await settings.SaveAsync();

        var loaded = NewSettings();
        await loaded.LoadAsync();
        // DataStorageDirectory is not set here, yet it loads as the test root, the default for
        // this root.
        Assert.Equal((CloseBehavior.MinimizeToTray, AppearanceMode.Dark, "1920 × 1080", false, "DemoModule", _root),
            (loaded.CloseBehavior, loaded.AppearanceMode, loaded.DisplayResolution, loaded.RestoreLastPageOnStartup, loaded.LastModuleId, loaded.DataStorageDirectory));

        // Invalid JSON is written over the saved file; loading it must not throw and must leave
        // the defaults Exit, "自适应" and true.
        await File.WriteAllTextAsync(Path.Combine(_root, "settings", "settings.json"), "{ not json");
        var corrupt = new AppSettingsService(Path.Combine(_root, "settings", "settings.json"));
        await corrupt.LoadAsync();
        Assert.Equal((CloseBehavior.Exit, "自适应", true), (corrupt.CloseBehavior, corrupt.DisplayResolution, corrupt.RestoreLastPageOnStartup));
    }

    [Fact]
    public void Notifications_DropRepeatWithinFiveSeconds_AndKeepTwenty()
    {
        using var provider = BuildShell();
        var notifications = provider.GetRequiredService<INotificationService>();
        var raised = 0;
        notifications.NotificationRaised += (_, _) => raised++;

        notifications.Show("同一条");
        notifications.Show("同一条");
        notifications.Show("同一条", NotificationLevel.Warning);
        // The second identical call is dropped as a repeat, but the same text at Warning level
        // counts as new, giving 2 events.
        Assert.Equal(2, raised);

        for (var i = 0; i < 25; i++) notifications.Show($"通知 {i}");
        Assert.Equal(20, notifications.History.Count);
        // History keeps only the 20 newest entries, newest first, so "通知 24" is at index 0.
        Assert.Equal("通知 24", notifications.History[0].Message);
        // Unread stays at 20 even though 27 notices were raised, matching the capped history.
        Assert.Equal(20, notifications.UnreadCount);
        notifications.MarkAllRead();
        Assert.Equal(0, notifications.UnreadCount);
    }

    [Fact]
    public async Task SettingsPage_SavesToggle_AndFiltersLogs()
    {
        using var provider = BuildShell();
        var settings = SettingsOf(provider);
        var logger = provider.GetRequiredService<IAppLogger>();
        logger.Log(AppLogLevel.Information, "App", "Start", "启动完成");
        logger.Log(AppLogLevel.Error, "DemoModule", "Load", "读取失败");
        logger.Log(AppLogLevel.Error, "Home", "Save", "保存失败");
        logger.Log(AppLogLevel.Warning, "Home", "Load", "读取缓慢");
        // Module folders sort above App: the App entry must still be read beside seven more module files.
        for (var i = 0; i < 7; i++) logger.Log(AppLogLevel.Debug, $"Tool{i}", "Run", "运行");
        provider.GetRequiredService<INavigationService>().Navigate("Settings");
        var page = Assert.IsType<SettingsViewModel>(provider.GetRequiredService<INavigationService>().CurrentViewModel);
        // 4 entries plus 7 module entries gives 11.
        Assert.Equal(11, page.LogEntries.Count);
        Assert.Contains(page.LogEntries, x => x.Module == "App");

        page.SelectedLogLevel = AppLogLevel.Error;
        page.RefreshLogsCommand.Execute(null);
        // Order() is used because the check fixes which entries pass the filter, not their order.
        Assert.Equal(["保存失败", "读取失败"], page.LogEntries.Select(x => x.Message).Order());

        page.SelectedLogModule = "Home";
        page.RefreshLogsCommand.Execute(null);
        // The level filter is still Error, and the module filter now narrows the result to Home.
        Assert.Equal(["保存失败"], page.LogEntries.Select(x => x.Message));

        page.SelectedLogLevel = null;
        page.LogKeyword = "读取";
        page.RefreshLogsCommand.Execute(null);
        // Clearing the level keeps the Home module filter, so "读取失败" from DemoModule is excluded
        // and only "读取缓慢" matches the keyword.
        Assert.Equal(["读取缓慢"], page.LogEntries.Select(x => x.Message));

        page.RestoreLastPageOnStartup = false;
        // Setting the page property immediately updates the shared settings and shows a "设置已保存"
        // notice; the file write is not awaited, hence the poll below.
        Assert.False(settings.RestoreLastPageOnStartup);
        Assert.Equal("设置已保存", provider.GetRequiredService<INotificationService>().History[0].Message);
        var reloaded = NewSettings();
        await WaitUntil(async () => { await reloaded.LoadAsync(); return !reloaded.RestoreLastPageOnStartup; });
    }

    [Fact]
    public async Task SettingsPage_MovesDataFolder_WithoutOverwriting_AndRefusesASubfolder()
    {
        using var provider = BuildShell();
        var settings = SettingsOf(provider);
        var target = _root + "-moved";
        // The target already has "a.txt" with different content, to show the move does not
        // overwrite existing files.
        Directory.CreateDirectory(Path.Combine(target, "软件中心"));
        File.WriteAllText(Path.Combine(target, "软件中心", "a.txt"), "target");
        Directory.CreateDirectory(Path.Combine(_root, "软件中心"));
        File.WriteAllText(Path.Combine(_root, "软件中心", "a.txt"), "source");
        File.WriteAllText(Path.Combine(_root, "软件中心", "b.txt"), "source");
        var dialogs = provider.GetRequiredService<RecordingDialogs>();
        var picker = provider.GetRequiredService<TestFolderPicker>();
        picker.Folder = target;
        var page = provider.GetRequiredService<SettingsViewModel>();

        await page.ChooseDataStorageDirectoryCommand.ExecuteAsync(null);

        // The existing target "a.txt" keeps "target", and "b.txt" arrives with "source".
        Assert.Equal(("target", "source"), (File.ReadAllText(Path.Combine(target, "软件中心", "a.txt")), File.ReadAllText(Path.Combine(target, "软件中心", "b.txt"))));
        // The source file still exists afterwards, so the data is copied rather than moved.
        Assert.True(File.Exists(Path.Combine(_root, "软件中心", "b.txt")));
        Assert.Equal((target, target), (settings.DataStorageDirectory, page.DataStorageDirectory));

        // A folder inside the current data folder must be refused with an error titled "无法选择该位置",
        // leaving the setting unchanged.
        picker.Folder = Path.Combine(target, "inner");
        await page.ChooseDataStorageDirectoryCommand.ExecuteAsync(null);
        Assert.Equal(["无法选择该位置"], dialogs.Errors.Select(x => x.Title));
        Assert.Equal(target, settings.DataStorageDirectory);
    }

    /// <summary>For saves the code starts without awaiting.</summary>
    private static async Task WaitUntil(Func<Task<bool>> condition)
    {
        // 50 tries with 50 ms pauses give roughly 2.5 seconds plus the time the condition takes
        // before the test fails.
        for (var i = 0; i < 50; i++)
        {
            try
            {
                if (await condition()) return;
            }
            catch (IOException)
            {
                // The file is being replaced at this moment.
            }

            await Task.Delay(50);
        }

        Assert.Fail("condition not reached");
    }
}

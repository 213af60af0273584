/*
 * Bootstraps the WPF application. It starts a file logger, registers every tool module's services
 * and the shared application services in one DI container, and loads the persisted settings, usage
 * and notification state. It then shows the main window and opens either the restored page or
 * Home. A failure anywhere in startup is logged as fatal, shown in a message box and ends the app
 * with exit code 1. The constructor hooks the dispatcher and unobserved-task exception handlers,
 * which log through Serilog and, once the container exists, through the app logger. OnExit flushes
 * the log and disposes the container.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using TalriVel.Core;

namespace TalriVel.App;

public partial class App
{
    /// <summary>
    /// Assigned only in OnStartup, so the exception handlers and OnExit must still treat it as
    /// possibly null.
    /// </summary>
    private ServiceProvider _provider = null!;

    /// <summary>
    /// The override must be async void, so every awaited step sits inside the try; otherwise a
    /// failure after an await would escape to the dispatcher handler instead of shutting down.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Configured before anything else so that container or module failures can still be
        // logged. With a daily rolling interval, Serilog inserts the date into the file name and
        // keeps the newest 31 files.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "Logs", "bootstrap-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        try
        {
            Log.Information("应用启动");
            var services = new ServiceCollection();

            var modules = new IToolModule[]
            {
                new Module.Home.Module.HomeModule(), new Module.RenameCleaner.Module.RenameCleanerModule(),
                new Module.AttendanceRecognition.Module.AttendanceRecognitionModule(), new Module.MenuAssistant.Module.MenuAssistantModule(),
                new Module.Demo.Module.DemoModule(), new Module.UpdateCenter.Module.UpdateCenterModule(),
                new Module.SystemTools.Module.SystemToolsModule(), new Module.DevelopmentManagement.Module.DevelopmentManagementModule(),
                new Module.Home.Module.SettingsModule()
            };
            // Catalog order follows the array above.
            var catalog = new ModuleCatalog();
            foreach (var module in modules)
            {
                catalog.Add(module);
                // Every module registers into the same collection before the provider is built, so
                // services from different modules can depend on each other.
                module.RegisterServices(services);
                Log.Information("注册模块 {ModuleId}", module.Id);
            }
            // This workspace registers its services but is never added to the catalog, so it is
            // neither a navigation target here nor checked by CheckResources.
            var budgetWorkspace = new Module.BudgetMenu.Module.BudgetMenuModule();
            budgetWorkspace.RegisterServices(services);
            Log.Information("注册菜单助手内嵌工作区 {WorkspaceId}", budgetWorkspace.Id);

            services.AddSingleton<IModuleCatalog>(catalog);
            services.AddSingleton<IAppPathService, AppPathService>();
            services.AddSingleton<IAppLogger, AppLogger>();
            // Shares the single AppLogger instance between both interfaces. The cast only works
            // while IAppLogger is registered to AppLogger.
            services.AddSingleton<ILogService>(provider => (AppLogger)provider.GetRequiredService<IAppLogger>());
            services.AddSingleton<NotificationService>();
            // Forwards to the concrete singleton, which is resolved directly below for LoadAsync,
            // so both names refer to one instance.
            services.AddSingleton<INotificationService>(provider => provider.GetRequiredService<NotificationService>());
            services.AddSingleton<IModulePathService, ModulePathService>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<IDialogService, DialogService>();
            services.AddSingleton<IFolderPickerService, FolderPickerService>();
            services.AddSingleton<IAppSettingsService, AppSettingsService>();
            services.AddSingleton<IWindowDisplayService, WindowDisplayService>();
            services.AddSingleton<IModuleUsageService, ModuleUsageService>();
            services.AddSingleton<IThemeService, ThemeService>();
            services.AddSingleton<Core.Models.IAiModelService, Core.Models.AiModelService>();
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<MainWindow>();
            _provider = services.BuildServiceProvider();

            // Settings load first because the theme, the initial page and the display resolution
            // below all read from them.
            var appSettings = _provider.GetRequiredService<IAppSettingsService>();
            await appSettings.LoadAsync();
            await _provider.GetRequiredService<IModuleUsageService>().LoadAsync();
            await _provider.GetRequiredService<NotificationService>().LoadAsync();
            _provider.GetRequiredService<IAppLogger>().CleanupExpiredLogs();
            _provider.GetRequiredService<IThemeService>().Apply(appSettings.AppearanceMode);
            CheckResources(catalog, _provider.GetRequiredService<IModulePathService>(), _provider.GetRequiredService<INotificationService>());
            string? initialModule = appSettings.RestoreLastPageOnStartup ? appSettings.LastModuleId : null;
            MainWindow = _provider.GetRequiredService<MainWindow>();
            MainWindow.Show();
            // If restoring is off, or the saved id matches no catalog module (for example one that
            // was removed), navigation falls back to "Home".
            _provider.GetRequiredService<INavigationService>().Navigate(catalog.Modules.Any(x => x.Id == initialModule) ? initialModule : "Home");
            _provider.GetRequiredService<IWindowDisplayService>().Apply(appSettings.DisplayResolution);
            // Participants run one at a time. A failure is only logged as a warning and does not
            // stop later participants or the rest of the app.
            foreach (var participant in _provider.GetServices<IAppStartupParticipant>())
            {
                try { await participant.StartAsync(); }
                catch (Exception exception) { _provider.GetRequiredService<IAppLogger>().Log(AppLogLevel.Warning, nameof(App), "StartupSync", "启动增量同步未完成，将由实时重连和定时同步继续补偿。", exception); }
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "未处理的启动异常");
            MessageBox.Show("应用启动失败，请检查日志。", "软件中心");
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }

    /// <summary>
    /// Skips modules whose category is "系统". Each module with missing paths gets one log entry
    /// listing them, joined by commas, plus a warning notification. Startup continues either way.
    /// </summary>
    private static void CheckResources(IModuleCatalog catalog, IModulePathService paths, INotificationService notifications)
    {
        foreach (var module in catalog.Modules.Where(x => x.Category != "系统"))
        {
            var integrity = paths.CheckIntegrity(module.Id);
            if (!integrity.IsValid) { Log.Warning("模块 {ModuleId} 资源缺失: {Paths}", module.Id, string.Join(",", integrity.MissingPaths)); notifications.Show($"{module.Name}资源不完整，请在设置中检查。", NotificationLevel.Warning); }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("应用关闭");
        // Flushed before the provider is disposed. _provider is still null if startup failed
        // before it was built. Disposed asynchronously, off the UI thread, because the menu
        // assistant's realtime client is only IAsyncDisposable.
        Log.CloseAndFlush();
        if (_provider is not null) Task.Run(async () => await _provider.DisposeAsync()).GetAwaiter().GetResult();
        base.OnExit(e);
    }

    public App()
    {
        // These handlers are attached in the constructor, before OnStartup builds the container,
        // which is why every provider access uses null-conditionals.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled UI exception");
            try
            {
                // Uses the top frame of the thrown exception. Without symbol files the file name
                // is null (shown as the unknown-file text) and the line number is 0.
                var frame = new System.Diagnostics.StackTrace(args.Exception, true).GetFrame(0);
                var location = frame is null ? "堆栈位置未知" : $"{frame.GetMethod()?.DeclaringType?.FullName}.{frame.GetMethod()?.Name} ({frame.GetFileName() ?? "未知文件"}:{frame.GetFileLineNumber()})";
                var text = $"{args.Exception.GetType().Name}: {args.Exception.Message}\n位置：{location}";
                _provider?.GetService<IAppLogger>()?.Log(AppLogLevel.Critical, nameof(App), nameof(DispatcherUnhandledException), text, args.Exception);
                _provider?.GetService<IDialogService>()?.Error("未处理错误", text, args.Exception.ToString());
            }
            catch (ObjectDisposedException) { }
            // Marking the exception handled keeps the app running after the error dialog.
            args.Handled = true;
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            try { _provider?.GetService<IAppLogger>()?.Log(AppLogLevel.Error, nameof(App), nameof(TaskScheduler.UnobservedTaskException), "Unobserved task exception.", args.Exception); }
            catch (ObjectDisposedException) { }
            // Marks the exception observed so it is not escalated further.
            args.SetObserved();
        };
    }
}

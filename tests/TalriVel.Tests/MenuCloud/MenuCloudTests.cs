using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;
using TalriVel.Stubs.MenuServer;

namespace TalriVel.Tests.MenuCloud;

/// <summary>
/// Cloud mode against the stand-in menu server (stubs/MenuServer) on a free loopback port, with two
/// devices: each its own temporary data directory, device id and services registered as
/// MenuAssistantModule.RegisterServices registers them.
/// </summary>
public sealed class MenuCloudTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private string _address = "";
    private Device _a = null!, _b = null!;

    public async Task InitializeAsync()
    {
        _server = MenuServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        _address = _server.Urls.Single();
        _a = await Device.StartAsync("device-a", _address);
        _b = await Device.StartAsync("device-b", _address);
    }

    public async Task DisposeAsync()
    {
        _a.Dispose();
        _b.Dispose();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task MenuSavedOnDeviceAAppearsOnDeviceBAfterSync()
    {
        Assert.True((await _a.Sync.TestConnectionAsync(_address)).IsConnected);
        var menu = NewMenu("王先生寿宴", "清蒸石斑鱼", "白灼基围虾");
        await _a.Store.SaveMenuAsync(menu);

        var result = await _b.Sync.SynchronizeAsync();

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var copy = Assert.Single(await _b.Store.GetMenusAsync(false));
        Assert.Equal(menu.Id, copy.Id);
        Assert.Equal("王先生寿宴", copy.Name);
        Assert.Equal(["清蒸石斑鱼", "白灼基围虾"], copy.Dishes.OrderBy(dish => dish.SortOrder).Select(dish => dish.DishName));
        var dashboard = await _b.Sync.GetSyncDashboardAsync();
        Assert.Equal("device-b", dashboard.DeviceName);
        Assert.Equal("成功", dashboard.Logs.First().Status);
    }

    private static MenuRecord NewMenu(string name, params string[] dishes) => new()
    {
        Name = name,
        GuestCount = 10,
        TotalPrice = 1880,
        UseDate = DateTime.Today.AddDays(3),
        MealPeriod = "晚餐",
        Location = "牡丹厅",
        Dishes = dishes.Select((dish, index) => new MenuDish { DishName = dish, Category = "热菜", SortOrder = index, Quantity = 1, Unit = "份" }).ToList(),
    };

    /// <summary>One device: a temporary data root, its own device id, cloud mode pointed at the stand-in.</summary>
    private sealed class Device : IDisposable
    {
        private readonly ServiceProvider _provider;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "menu-cloud-" + Guid.NewGuid().ToString("N"));

        private Device()
        {
            var services = new ServiceCollection();
            services.AddSingleton<IModulePathService>(new TempPaths(_root));
            services.AddSingleton<ILogService, NullLog>();
            services.AddSingleton<IAppLogger>(provider => provider.GetRequiredService<ILogService>());
            // As in Module/MenuAssistantModule.RegisterServices.
            services.AddSingleton<MenuAssistantService>();
            services.AddSingleton<BusinessSyncLocalStore>();
            services.AddSingleton<IWorkspaceSyncContributor>(provider => provider.GetRequiredService<BusinessSyncLocalStore>());
            services.AddSingleton<IMenuApiClient>(provider => new MenuApiClient(provider.GetRequiredService<IAppLogger>()));
            services.AddSingleton<IEntityRealtimeClient, EntityRealtimeClient>();
            services.AddSingleton<MenuDataSourceService>();
            services.AddSingleton<IMenuAssistantService>(provider => provider.GetRequiredService<MenuDataSourceService>());
            services.AddSingleton<IMenuSyncService>(provider => provider.GetRequiredService<MenuDataSourceService>());
            _provider = services.BuildServiceProvider();
        }

        public MenuDataSourceService Sync => _provider.GetRequiredService<MenuDataSourceService>();
        public IMenuAssistantService Store => _provider.GetRequiredService<IMenuAssistantService>();
        public IEntityRealtimeClient Realtime => _provider.GetRequiredService<IEntityRealtimeClient>();

        public static async Task<Device> StartAsync(string deviceId, string address)
        {
            var device = new Device();
            // The saved device id is what InitializeAsync reads (the environment override is process-wide).
            await device.Sync.SetModuleSettingAsync("MenuServerDeviceId", deviceId);
            await device.Sync.SaveSettingsAsync(MenuDataSourceMode.Cloud, address);
            return device;
        }

        public void Dispose()
        {
            Realtime.DisposeAsync().AsTask().Wait();
            _provider.Dispose();
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }
    }

    private sealed class TempPaths(string root) : IModulePathService
    {
        public string GetModuleRoot(string moduleId) => Path.Combine(root, moduleId);
        public string GetSoftwareDirectory(string moduleId) => Path.Combine(root, moduleId, "Software");
        public string GetSourceDirectory(string moduleId) => Path.Combine(root, moduleId, "Source");
        public string GetDataDirectory(string moduleId) => Path.Combine(root, moduleId, "Data");
        public string GetDocumentsDirectory(string moduleId) => Path.Combine(root, moduleId, "Documents");
        public string GetBackupDirectory(string moduleId) => Path.Combine(root, moduleId, "Backup");
        public ModuleIntegrityResult CheckIntegrity(string moduleId) => new(moduleId, true, []);
    }

    private sealed class NullLog : ILogService
    {
        public void Information(string message) { }
        public void Error(string message, Exception exception) { }
        public void Log(AppLogLevel level, string module, string operation, string message, Exception? exception = null) { }
        public IReadOnlyList<AppLogEntry> ReadRecent(DateOnly? date = null, AppLogLevel? level = null, string? module = null, string? keyword = null, int skip = 0, int take = 100) => [];
        public void CleanupExpiredLogs() { }
    }
}

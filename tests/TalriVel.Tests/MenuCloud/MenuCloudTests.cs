/*
 * Tests cloud mode with two devices against an in-process menu server started on a loopback port.
 * Each Device builds its own service provider through MenuAssistantModule.RegisterServices over a
 * temporary root, then saves its device id and the server address in cloud mode. The tests save or
 * edit on one device and sync on the other, checking propagation, delete tombstones, menu and
 * business-record conflicts under each resolution, realtime presence and version notices, and
 * offline edits left pending. IAsyncLifetime starts the server and both devices before each test,
 * and tears down the devices before stopping the server.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Module;
using TalriVel.Module.MenuAssistant.Services;
using MenuServerApp = TalriVel.Stubs.MenuServer.MenuServerApp;

namespace TalriVel.Tests.MenuCloud;

/// <summary>
/// Cloud mode against the stand-in menu server (stubs/MenuServer) on a free loopback port, with two
/// devices: each its own temporary data directory, device id and the services of
/// MenuAssistantModule.RegisterServices.
/// </summary>
public sealed class MenuCloudTests : IAsyncLifetime
{
    /// <summary>A free loopback port; only warnings in the test log.</summary>
    private static readonly string[] ServerArgs = ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"];
    /// <summary>
    /// Assigned in InitializeAsync before any test runs, hence null!.
    /// </summary>
    private WebApplication _server = null!;
    private string _address = "";
    private Device _a = null!, _b = null!;

    public async Task InitializeAsync()
    {
        _server = MenuServerApp.Build(ServerArgs);
        await _server.StartAsync();
        // With port 0 the real address is known only after StartAsync, so Urls is read afterwards
        // and is expected to hold one entry.
        _address = _server.Urls.Single();
        _a = await Device.StartAsync("device-a", _address);
        _b = await Device.StartAsync("device-b", _address);
    }

    public async Task DisposeAsync()
    {
        // The devices are disposed while the server is still running; the server is stopped and
        // disposed last.
        await _a.DisposeAsync();
        await _b.DisposeAsync();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task MenuSavedOnDeviceAAppearsOnDeviceBAfterSync()
    {
        Assert.True((await _a.Sync.TestConnectionAsync(_address)).IsConnected);
        var menu = NewMenu("王先生寿宴", "清蒸石斑鱼", "白灼基围虾");
        // A's save uploads immediately, so B's start-up sync finds the menu without A syncing.
        await _a.Store.SaveMenuAsync(menu);

        await _b.Sync.StartAsync(); // the start-up sync

        var copy = Assert.Single(await _b.Store.GetMenusAsync(false));
        // The menu keeps the same Id on the second device.
        Assert.Equal(menu.Id, copy.Id);
        Assert.Equal("王先生寿宴", copy.Name);
        Assert.Equal(["清蒸石斑鱼", "白灼基围虾"], copy.Dishes.OrderBy(dish => dish.SortOrder).Select(dish => dish.DishName));
        var dashboard = await _b.Sync.GetSyncDashboardAsync();
        Assert.Equal("device-b", dashboard.DeviceName);
        // The start-up sync leaves a log whose first entry has the success status.
        Assert.Equal("成功", dashboard.Logs.First().Status);
    }

    [Fact]
    public async Task MenuDeletedOnOneDeviceIsGoneOnTheOtherAndTheServerKeepsATombstone()
    {
        var menu = NewMenu("李女士家宴", "东坡肉");
        await _a.Store.SaveMenuAsync(menu);
        await _b.Sync.SynchronizeAsync();
        Assert.Single(await _b.Store.GetMenusAsync(false));

        // B's delete reaches A only through A's shutdown sync.
        await _b.Store.DeleteMenuAsync(menu.Id);
        var result = await _a.Sync.PrepareShutdownAsync(); // the sync before exit

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Empty(await _a.Store.GetMenusAsync(false));
        // The server still lists the deleted menu, flagged IsDeleted, so other devices learn of
        // the delete.
        var tombstone = Assert.Single(await _a.Api.GetMenusForSyncAsync(_address));
        Assert.True(tombstone.IsDeleted);
        // Version 2 is the save plus the delete.
        Assert.Equal(2, tombstone.MenuVersion);
    }

    [Fact]
    public async Task EditsOnBothDevicesBecomeAConflictThatEachResolutionSettles()
    {
        var menu = NewMenu("赵总商务宴", "北京烤鸭");
        await _a.Store.SaveMenuAsync(menu);
        await _b.Sync.SynchronizeAsync();

        // Keep local: B's version goes up and A receives it.
        var conflict = await ConflictOnBAsync(menu.Id, "A改1", "B改1");
        // The conflict holds A's name as the cloud copy, which is what each resolution chooses
        // between.
        Assert.Equal("A改1", conflict.CloudMenu!.Name);
        Assert.True((await _b.Sync.ResolveConflictAsync(conflict.Id, MenuSyncConflictResolution.UseLocal)).IsSuccess);
        // A syncs afterwards to pull the version B pushed with UseLocal.
        await _a.Sync.SynchronizeAsync();
        Assert.Equal("B改1", await NameOnAsync(_a, menu.Id));

        // Use cloud: B takes A's version.
        conflict = await ConflictOnBAsync(menu.Id, "A改2", "B改2");
        await _b.Sync.ResolveConflictAsync(conflict.Id, MenuSyncConflictResolution.UseCloud);
        // UseCloud changes B's copy right away, with no further sync.
        Assert.Equal("A改2", await NameOnAsync(_b, menu.Id));

        // Merge: the merged menu is uploaded and reaches A.
        conflict = await ConflictOnBAsync(menu.Id, "A改3", "B改3");
        // The merge starts from B's local copy, renamed before it is uploaded.
        var merged = conflict.LocalMenu!;
        merged.Name = "合并版";
        Assert.True((await _b.Sync.ResolveConflictWithMenuAsync(conflict.Id, merged)).IsSuccess);
        await _a.Sync.SynchronizeAsync();
        Assert.Equal("合并版", await NameOnAsync(_a, menu.Id));

        // Use cloud for all.
        await ConflictOnBAsync(menu.Id, "A改4", "B改4");
        Assert.True((await _b.Sync.ResolveAllConflictsWithCloudAsync()).IsSuccess);
        Assert.Equal("A改4", await NameOnAsync(_b, menu.Id));
        // After resolving all conflicts with the cloud, B's dashboard holds no conflicts, and its
        // next sync succeeds with A's name unchanged.
        Assert.Empty((await _b.Sync.GetSyncDashboardAsync()).Conflicts);
        Assert.True((await _b.Sync.SynchronizeAsync()).IsSuccess);
        Assert.Equal("A改4", await NameOnAsync(_a, menu.Id));
    }

    [Fact]
    public async Task BusinessRecordsSyncBothWaysAndTheirConflictsResolve()
    {
        var customer = new CustomerPreference { Name = "王先生", Preference = "少辣" };
        // A module setting, a common note, a template and a customer are all saved on A so that
        // one sync on B can check every kind of record.
        await _a.Store.SetModuleSettingAsync("DefaultGuestCount", "12");
        await _a.Store.SaveCommonNoteAsync(new CommonNote { Content = "海鲜过敏" });
        var template = NewMenu("标准婚宴模板", "龙虾");
        template.IsTemplate = true;
        await _a.Store.SaveMenuAsync(template);
        await _a.Store.SaveCustomerAsync(customer);

        Assert.True((await _b.Sync.SynchronizeAsync()).IsSuccess);
        Assert.Equal("少辣", Assert.Single(await _b.Store.GetCustomersAsync()).Preference);
        Assert.Equal("海鲜过敏", Assert.Single(await _b.Store.GetCommonNotesAsync()).Content);
        // The template is returned only when GetMenusAsync is asked for templates with true.
        Assert.Equal("标准婚宴模板", Assert.Single(await _b.Store.GetMenusAsync(true)).Name);
        Assert.Equal("12", await _b.Store.GetModuleSettingAsync("DefaultGuestCount"));

        // B → A, then both edit the same customer: B gets a conflict and keeps its own version.
        await _b.Store.SaveCustomerAsync(new CustomerPreference { Id = customer.Id, Name = "王先生", Preference = "不吃香菜" });
        await _a.Sync.SynchronizeAsync();
        Assert.Equal("不吃香菜", Assert.Single(await _a.Store.GetCustomersAsync()).Preference);
        // A saves and uploads first, so B's save that follows is based on a stale version and
        // becomes a conflict on B.
        await _a.Store.SaveCustomerAsync(new CustomerPreference { Id = customer.Id, Name = "王先生", Preference = "A改" });
        await _b.Store.SaveCustomerAsync(new CustomerPreference { Id = customer.Id, Name = "王先生", Preference = "B改" });
        // BusinessConflicts may be null on the dashboard type, hence the null-forgiving operator.
        var conflict = Assert.Single((await _b.Sync.GetSyncDashboardAsync()).BusinessConflicts!);
        Assert.Equal("customers", conflict.Category);
        // UseLocal pushes B's "B改", which A then receives, and neither dashboard keeps the
        // conflict.
        await _b.Sync.ResolveBusinessConflictAsync(conflict.Id, MenuSyncConflictResolution.UseLocal);
        Assert.True((await _a.Sync.SynchronizeAsync()).IsSuccess);
        Assert.Equal("B改", Assert.Single(await _a.Store.GetCustomersAsync()).Preference);
        Assert.Empty((await _a.Sync.GetSyncDashboardAsync()).BusinessConflicts!);
        Assert.Empty((await _b.Sync.GetSyncDashboardAsync()).BusinessConflicts!);
    }

    [Fact]
    public async Task DeviceBSeesDeviceAEditingAndIsToldOfItsNewVersion()
    {
        var menu = NewMenu("团队午餐", "宫保鸡丁");
        await _a.Store.SaveMenuAsync(menu);
        await _a.Realtime.ConfigureAsync(true, _address);
        await _b.Realtime.ConfigureAsync(true, _address);
        // RunContinuationsAsynchronously keeps the test's awaits from running inline inside the
        // realtime client's event handler.
        var presence = new TaskCompletionSource<EntityPresenceUpdate>(TaskCreationOptions.RunContinuationsAsynchronously);
        var version = new TaskCompletionSource<EntityVersionUpdate>(TaskCreationOptions.RunContinuationsAsynchronously);
        var left = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first presence notice completes presence; a notice with no editors completes left.
        // Later TrySetResult calls are ignored.
        _b.Realtime.PresenceChanged += (_, update) => { presence.TrySetResult(update); if (update.Editors.Count == 0) left.TrySetResult(); };
        // Only version notices for this menu complete the task.
        _b.Realtime.VersionChanged += (_, update) => { if (update.EntityId == menu.Id) version.TrySetResult(update); };

        var entered = await _a.Realtime.EnterEditAsync("menus", menu.Id, "device-a", "前台电脑", "张三", 1);
        Assert.Single(entered!.Editors);
        // A ten-second limit turns a lost notification into a failure instead of a hang.
        var seen = await presence.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(menu.Id, seen.EntityId);
        Assert.Equal("device-a", Assert.Single(seen.Editors).DeviceId);

        menu.Name = "团队午餐（改）";
        await _a.Store.SaveMenuAsync(menu);
        var change = await version.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Version 2 is the first save plus the rename; the notice names A as the updating device.
        Assert.Equal(("menus", 2L, "device-a", false), (change.EntityType, change.Version, change.UpdatedDevice, change.IsDeleted));
        // What B's editor does with an unchanged copy: fetch the new version and apply it.
        var snapshot = await _b.Sync.GetLatestMenuSnapshotAsync(menu.Id);
        Assert.Equal(2, snapshot!.Version);
        await _b.Sync.ApplyLatestMenuSnapshotAsync(snapshot);
        Assert.Equal("团队午餐（改）", await NameOnAsync(_b, menu.Id));

        // A's shutdown leaves edit mode: B is told nobody edits the menu any more.
        Assert.True((await ((EntityRealtimeClient)_a.Realtime).PrepareShutdownAsync()).IsSuccess);
        await left.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AnUnreachableServerLeavesTheEditLocalAndPendingForTheNextSync()
    {
        // Stopping the shared server makes A's save fail to upload while it is still stored
        // locally.
        await _server.StopAsync();
        var menu = NewMenu("离线菜单", "扬州炒饭");
        await _a.Store.SaveMenuAsync(menu);

        Assert.Single(await _a.Store.GetMenusAsync(false));
        var dashboard = await _a.Sync.GetSyncDashboardAsync();
        Assert.Equal(("离线，等待同步", "失败"), (dashboard.Status, dashboard.Logs.First().Status));
        // The new server also listens on port 0, so it gets a different address, and A must be
        // pointed at it before syncing.
        await using var server = MenuServerApp.Build(ServerArgs);
        await server.StartAsync();
        await _a.Sync.SaveSettingsAsync(MenuDataSourceMode.Cloud, server.Urls.Single());
        Assert.True((await _a.Sync.SynchronizeAsync()).IsSuccess);
        // The pending menu is uploaded under its local Id as ClientId.
        Assert.Equal(menu.Id, Assert.Single(await _a.Api.GetMenusForSyncAsync(server.Urls.Single())).ClientId);
        // A successful sync leaves nothing pending.
        Assert.Equal(0, (await _a.Sync.GetSyncDashboardAsync()).PendingCount);
        await server.StopAsync();
    }

    /// <summary>A saves one edit (uploaded at once), then B saves another: B's upload meets A's newer version.</summary>
    private async Task<MenuSyncConflict> ConflictOnBAsync(Guid menuId, string nameOnA, string nameOnB)
    {
        // Each call in the conflict test follows a resolution, so B's dashboard holds only the
        // conflict created here.
        await RenameAsync(_a, menuId, nameOnA);
        await RenameAsync(_b, menuId, nameOnB);
        return Assert.Single((await _b.Sync.GetSyncDashboardAsync()).Conflicts);
    }

    private static async Task RenameAsync(Device device, Guid menuId, string name)
    {
        // The menu is reloaded from that device's store so the save carries the version that
        // device currently holds.
        var menu = (await device.Store.GetMenusAsync(false)).Single(item => item.Id == menuId);
        menu.Name = name;
        await device.Store.SaveMenuAsync(menu);
    }

    private static async Task<string> NameOnAsync(Device device, Guid menuId)
        => (await device.Store.GetMenusAsync(false)).Single(item => item.Id == menuId).Name;

    /// <summary>
    /// The use date is three days ahead of today.
    /// </summary>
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
    private sealed class Device : IAsyncDisposable
    {
        private readonly ServiceProvider _provider;
        /// <summary>
        /// Each device gets its own root under the temp path, so the two devices share nothing but
        /// the server.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "menu-cloud-" + Guid.NewGuid().ToString("N"));

        private Device()
        {
            // The module's services are registered on top of AddTestShell over this device's root,
            // and each device builds a separate provider.
            var services = new ServiceCollection().AddTestShell(_root);
            new MenuAssistantModule().RegisterServices(services);
            _provider = services.BuildServiceProvider();
        }

        public MenuDataSourceService Sync => _provider.GetRequiredService<MenuDataSourceService>();
        public IMenuAssistantService Store => _provider.GetRequiredService<IMenuAssistantService>();
        public IEntityRealtimeClient Realtime => _provider.GetRequiredService<IEntityRealtimeClient>();
        public IMenuApiClient Api => _provider.GetRequiredService<IMenuApiClient>();

        public static async Task<Device> StartAsync(string deviceId, string address)
        {
            var device = new Device();
            // The saved device id is what InitializeAsync reads (the environment override is process-wide).
            await device.Sync.SetModuleSettingAsync("MenuServerDeviceId", deviceId);
            // The device id is saved before cloud mode is switched on with the server address.
            await device.Sync.SaveSettingsAsync(MenuDataSourceMode.Cloud, address);
            return device;
        }

        public async ValueTask DisposeAsync()
        {
            // The realtime client is only IAsyncDisposable.
            await _provider.DisposeAsync();
            // The root is deleted only after the provider is disposed, so no service still has its
            // files in use.
            TestShell.Delete(_root);
        }
    }
}

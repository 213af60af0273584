/*
 * Builds the service container the way App.OnStartup does, on a temporary data root, and checks
 * that it holds together. BuildAppContainer registers the shell services from TestShell, then each
 * module's services, then the catalog and the shell services that need no WPF, and validates every
 * constructor at build time. The test resolves every service type the modules register, except the
 * two that create WPF objects, and each module's view model. It then runs the shutdown
 * participants and disposes the container asynchronously, as the application does at exit.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.App;
using TalriVel.Core;

namespace TalriVel.Tests.Start;

public sealed class StartTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder under the temp directory, because xUnit creates a new instance
    /// for each test and Dispose removes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "talrivel-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Goes through TestShell.Delete so that files still being written in the background do not
        // make cleanup fail.
        TestShell.Delete(_root);
    }

    /// <summary>App.OnStartup's module list and registrations, with the shell services that run without WPF.</summary>
    private (ServiceProvider Provider, IToolModule[] Modules) BuildAppContainer()
    {
        var services = new ServiceCollection().AddTestShell(_root);
        // These nine modules form both the catalog and the list the test walks to check each
        // module's ViewModelType.
        var modules = new IToolModule[]
        {
            new Module.Home.Module.HomeModule(), new Module.RenameCleaner.Module.RenameCleanerModule(),
            new Module.AttendanceRecognition.Module.AttendanceRecognitionModule(), new Module.MenuAssistant.Module.MenuAssistantModule(),
            new Module.Demo.Module.DemoModule(), new Module.UpdateCenter.Module.UpdateCenterModule(),
            new Module.SystemTools.Module.SystemToolsModule(), new Module.DevelopmentManagement.Module.DevelopmentManagementModule(),
            new Module.Home.Module.SettingsModule()
        };
        var catalog = new ModuleCatalog();
        foreach (var module in modules)
        {
            catalog.Add(module);
            // Each module adds its registrations to the one shared collection, so a later module's
            // registration of the same service type wins when that type is resolved alone.
            module.RegisterServices(services);
        }
        // The budget menu only registers services. It is not added to the catalog or to the
        // returned modules, and the test expects it to show up as an embedded workspace hosted by
        // MenuAssistant.
        new Module.BudgetMenu.Module.BudgetMenuModule().RegisterServices(services);
        services.AddSingleton<IModuleCatalog>(catalog);
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IWindowDisplayService, WindowDisplayService>();
        services.AddSingleton<IModuleUsageService, ModuleUsageService>();
        services.AddSingleton<IThemeService, ThemeService>();
        // With ValidateOnBuild, BuildServiceProvider throws if any registered service has a
        // constructor dependency the container cannot supply, so a missing registration fails here
        // rather than at first use.
        return (services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true }), modules);
    }

    [Fact]
    public async Task EveryModuleResolvesItsServicesAndTheContainerDisposesAsynchronously()
    {
        var (provider, modules) = BuildAppContainer();
        // A second collection that is never built; it serves only to list the service types the
        // modules themselves register, without the shell services.
        var descriptors = new ServiceCollection();
        foreach (var module in modules) module.RegisterServices(descriptors);
        new Module.BudgetMenu.Module.BudgetMenuModule().RegisterServices(descriptors);

        // ValidateOnBuild has already checked every constructor's dependencies, the menu assistant's view model
        // included; it and the budget workspace build WPF objects (dispatcher, view), so they are not created here.
        foreach (var serviceType in descriptors.Select(descriptor => descriptor.ServiceType).Distinct()
                     .Where(type => type != typeof(IEmbeddedWorkspace) && type.Name != "MenuAssistantViewModel"))
        {
            // GetRequiredService throws when nothing is registered. For a type registered more
            // than once, it builds the last registration.
            Assert.NotNull(provider.GetRequiredService(serviceType));
        }
        Assert.All(modules.Where(module => module.ViewModelType.Name != "MenuAssistantViewModel"),
            module => Assert.IsType(module.ViewModelType, provider.GetRequiredService(module.ViewModelType)));
        Assert.Contains(provider.GetServices<IEmbeddedWorkspace>(), workspace => workspace.Id == "BudgetMenu" && workspace.HostModuleId == "MenuAssistant");
        Assert.NotEmpty(provider.GetServices<IAppStartupParticipant>());

        // As at exit: the shutdown participants run (local mode needs no sync), then the container is disposed
        // asynchronously, since the realtime client is only IAsyncDisposable.
        foreach (var participant in provider.GetServices<IAppShutdownParticipant>())
        {
            // Each participant must report success; a failed result fails the test before the
            // container is disposed.
            Assert.True((await participant.PrepareShutdownAsync()).IsSuccess);
        }
        await provider.DisposeAsync();
    }
}

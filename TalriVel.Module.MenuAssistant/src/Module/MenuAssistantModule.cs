/*
 * Declares the menu assistant as a host tool module, with fixed identity metadata and the view and
 * view-model types the host pairs with it. RegisterServices adds its services to the container,
 * mostly as singletons. Many interfaces forward to one shared MenuDataSourceService instance.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Services;
using TalriVel.Module.MenuAssistant.ViewModels;
using TalriVel.Module.MenuAssistant.Views;

namespace TalriVel.Module.MenuAssistant.Module;

public sealed class MenuAssistantModule : IToolModule
{
    public string Id => "MenuAssistant";
    public string Name => "菜单助手";
    public string Description => "排菜、模板、团队菜单与效率工作流。";
    public string IconKey => "\uE8FD";
    public string Category => "餐饮管理";
    public ModuleType Type => ModuleType.Core;
    public Version Version => new(1, 6, 3);
    public DateOnly LastUpdated => new(2026, 8, 3);
    public int SortOrder => 200;
    public Type ViewType => typeof(MenuAssistantView);
    public Type ViewModelType => typeof(MenuAssistantViewModel);

    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<MenuAssistantService>();
        services.AddSingleton<BusinessSyncLocalStore>();
        // The factory forwards the interface to the existing BusinessSyncLocalStore singleton, so
        // both resolve to one object instead of two.
        services.AddSingleton<IWorkspaceSyncContributor>(provider => provider.GetRequiredService<BusinessSyncLocalStore>());
        // IAppLogger must be registered elsewhere, or resolving this client throws.
        services.AddSingleton<IMenuApiClient>(provider => new MenuApiClient(provider.GetRequiredService<IAppLogger>()));
        services.AddSingleton<IEntityRealtimeClient, EntityRealtimeClient>();
        services.AddSingleton<MenuDataSourceService>();
        // These six forwards down to the startup and shutdown roles all return the one
        // MenuDataSourceService, so its state is shared by every consumer.
        services.AddSingleton<IMenuAssistantService>(provider => provider.GetRequiredService<MenuDataSourceService>());
        services.AddSingleton<IMenuDataSourceCoordinator>(provider => provider.GetRequiredService<MenuDataSourceService>());
        services.AddSingleton<IMenuSyncService>(provider => provider.GetRequiredService<MenuDataSourceService>());
        services.AddSingleton<IWorkspaceSyncTrigger>(provider => provider.GetRequiredService<MenuDataSourceService>());
        services.AddSingleton<IEntityCollaborationService, EntityCollaborationService>();
        services.AddSingleton<IAppStartupParticipant>(provider => provider.GetRequiredService<MenuDataSourceService>());
        services.AddSingleton<IAppShutdownParticipant>(provider => provider.GetRequiredService<MenuDataSourceService>());
        // This cast throws if IEntityRealtimeClient is ever mapped to another implementation.
        // Resolving all shutdown participants yields both entries in registration order.
        services.AddSingleton<IAppShutdownParticipant>(provider =>
            (EntityRealtimeClient)provider.GetRequiredService<IEntityRealtimeClient>());
        services.AddTransient<MenuAssistantViewModel>();
    }
}

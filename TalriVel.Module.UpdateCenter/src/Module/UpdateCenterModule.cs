/*
 * Describes an update-center tool to the host through fixed identity and display properties, the
 * view and view-model types it pairs, and the services it adds to the host's dependency-injection
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.UpdateCenter.Services;
using TalriVel.Module.UpdateCenter.ViewModels;
using TalriVel.Module.UpdateCenter.Views;

namespace TalriVel.Module.UpdateCenter.Module;

public sealed class UpdateCenterModule : IToolModule
{
    public string Id => "UpdateCenter";
    public string Name => "更新中心";
    public string Description => "检查软件版本，校验并安全暂存更新包。";
    public string IconKey => "\uE895";
    public string Category => "系统工具";
    public ModuleType Type => ModuleType.Tool;
    public Version Version => new(1, 4, 0);
    public DateOnly LastUpdated => new(2026, 8, 2);
    public int SortOrder => 900;
    public Type ViewType => typeof(UpdateCenterView);
    public Type ViewModelType => typeof(UpdateCenterViewModel);

    public void RegisterServices(IServiceCollection services)
    {
        // Singletons give one shared instance of each service, along with any state it holds, for
        // the container's lifetime.
        services.AddSingleton<IApplicationVersionProvider, ApplicationVersionProvider>();
        services.AddSingleton<IUpdateApiClient, UpdateApiClient>();
        services.AddSingleton<IUpdatePackageService, UpdatePackageService>();
        services.AddSingleton<IUpdateCenterSettingsService, UpdateCenterSettingsService>();
        services.AddSingleton<IUpdateHistoryService, UpdateHistoryService>();
        services.AddSingleton<IUpdateInstallerLauncher, UpdateInstallerLauncher>();
        // Transient, so each resolution creates a new view model rather than reusing one.
        services.AddTransient<UpdateCenterViewModel>();
    }
}

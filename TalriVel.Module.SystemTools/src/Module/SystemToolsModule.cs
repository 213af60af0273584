/*
 * Describes the software-runtime tool to the host through IToolModule: its fixed identity and
 * display metadata, the view and view-model types to pair, and the services they depend on.
 * RegisterServices has to run before the view model is resolved, because it registers that view
 * model's dependencies.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.SystemTools.Services;
using TalriVel.Module.SystemTools.ViewModels;
using TalriVel.Module.SystemTools.Views;

namespace TalriVel.Module.SystemTools.Module;

/// <summary>软件运行管理模块。</summary>
public sealed class SystemToolsModule : IToolModule
{
    public string Id => "SystemTools";
    public string Name => "软件运行管理";
    public string Description => "统一检测和管理已注册外部软件的运行状态。";
    public string IconKey => "\uE7F8";
    public string Category => "系统工具";
    public ModuleType Type => ModuleType.Internal;
    public Version Version => new(1, 4, 0);
    public DateOnly LastUpdated => new(2026, 8, 2);
    public int SortOrder => 910;
    public Type ViewType => typeof(SystemToolsView);
    public Type ViewModelType => typeof(SystemToolsViewModel);
    public void RegisterServices(IServiceCollection services)
    {
        // Both services are singletons, so the runtime service's remembered failures carry over to
        // every transient view model that is created.
        services.AddSingleton<ISoftwareRegistryService, SoftwareRegistryService>();
        services.AddSingleton<ISoftwareRuntimeService, SoftwareRuntimeService>();
        services.AddTransient<SystemToolsViewModel>();
    }
}

/*
 * Describes a built-in tool module through IToolModule: fixed metadata, the view and view-model
 * types it pairs, and a hook that registers the view model in the service container.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.Demo.ViewModels;
using TalriVel.Module.Demo.Views;

namespace TalriVel.Module.Demo.Module;

public sealed class DemoModule : IToolModule
{
    public string Id => "DemoModule";
    public string Name => "示例模块";
    public string Description => "验证 示例软件中心模块化架构与公共服务。";
    public string IconKey => "\uE946";
    public string Category => "示例";
    public ModuleType Type => ModuleType.BuiltIn;
    public Version Version => new(1, 0, 0);
    public DateOnly LastUpdated => new(2026, 7, 25);
    public int SortOrder => 100;
    public Type ViewType => typeof(DemoView);
    public Type ViewModelType => typeof(DemoViewModel);

    public void RegisterServices(IServiceCollection services)
    {
        // Transient lifetime, so each resolve from the container yields a new view model.
        services.AddTransient<DemoViewModel>();
    }
}

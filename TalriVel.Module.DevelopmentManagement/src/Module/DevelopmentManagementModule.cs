/*
 * Describes this tool module to the host through IToolModule: fixed identity, display and ordering
 * metadata, the view and view model types to pair, and the services the module adds to the
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.DevelopmentManagement.Services;
using TalriVel.Module.DevelopmentManagement.ViewModels;
using TalriVel.Module.DevelopmentManagement.Views;

namespace TalriVel.Module.DevelopmentManagement.Module;

public sealed class DevelopmentManagementModule : IToolModule
{
    public string Id => "DevelopmentManagement";
    public string Name => "开发管理";
    public string Description => "集中管理软件项目的需求、版本、规划和开发规范。";
    public string IconKey => "\uE943";
    public string Category => "系统工具";
    public ModuleType Type => ModuleType.Tool;
    public Version Version => new(1, 9, 0);
    public DateOnly LastUpdated => new(2026, 8, 4);
    public int SortOrder => 920;
    public Type ViewType => typeof(DevelopmentManagementView);
    public Type ViewModelType => typeof(DevelopmentManagementViewModel);

    public void RegisterServices(IServiceCollection services)
    {
        // Both services are singletons, so every view model shares one instance of each, while the
        // view model is transient and a new one is built on each resolution.
        services.AddSingleton<IDevelopmentDocumentService, DevelopmentDocumentService>();
        services.AddSingleton<IDevelopmentAiAssistantService, DevelopmentAiAssistantService>();
        services.AddTransient<DevelopmentManagementViewModel>();
    }
}

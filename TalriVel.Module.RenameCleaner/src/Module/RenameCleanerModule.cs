/*
 * Describes the rename tool to the host through IToolModule, with its identity, category, sort
 * order and view and view model types, and registers its services. The engine and the data service
 * are singletons shared by every resolution. Each view model request gets a new instance.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.RenameCleaner.Services;
using TalriVel.Module.RenameCleaner.ViewModels;
using TalriVel.Module.RenameCleaner.Views;

namespace TalriVel.Module.RenameCleaner.Module;

/// <summary>重命名工具模块声明和服务注册。</summary>
public sealed class RenameCleanerModule : IToolModule
{
    public string Id => "RenameCleaner";
    public string Name => "重命名工具";
    public string Description => "批量清理文件名，支持模板、预览、冲突策略和执行历史。";
    public string IconKey => "\uE8AC";
    public string Category => "文件工具";
    public ModuleType Type => ModuleType.LocalFirst;
    public Version Version => new(2, 1, 0);
    public DateOnly LastUpdated => new(2026, 7, 27);
    public int SortOrder => 20;
    public Type ViewType => typeof(RenameCleanerView);
    public Type ViewModelType => typeof(RenameCleanerViewModel);

    public void RegisterServices(IServiceCollection services)
    {
        // RenameCleanerService takes the engine in its constructor, so the engine must be
        // registered as well.
        services.AddSingleton<RenameCleanerEngine>();
        services.AddSingleton<IRenameCleanerService, RenameCleanerService>();
        services.AddTransient<RenameCleanerViewModel>();
    }
}

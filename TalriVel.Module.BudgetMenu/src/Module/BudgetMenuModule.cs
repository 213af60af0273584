using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.BudgetMenu.Services;
using TalriVel.Module.BudgetMenu.ViewModels;

namespace TalriVel.Module.BudgetMenu.Module;

/// <summary>
/// 低餐标工作区模块：不进入模块目录，只注册服务，由菜单助手以内嵌工作区显示。
/// </summary>
public sealed class BudgetMenuModule
{
    public string Id => "BudgetMenu";

    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<IBudgetMenuService, BudgetMenuService>();
        // Transient like the menu assistant's view model: each host gets its own view (a WPF
        // element can have one parent only) and its own print event.
        services.AddTransient<BudgetMenuViewModel>();
        services.AddTransient<IEmbeddedWorkspace, BudgetMenuWorkspace>();
    }
}

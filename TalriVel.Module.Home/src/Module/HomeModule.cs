/*
 * Defines the home page as a built-in tool module with fixed identity and display text. It pairs
 * HomeView with HomeViewModel and adds that view model to the dependency-injection services, so
 * the type named by ViewModelType can be resolved.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.Home.ViewModels;
using TalriVel.Module.Home.Views;

namespace TalriVel.Module.Home.Module;

/// <summary>
/// 首页模块适配器。
/// 职责：Id/Name/排序/视图类型 + 把本模块所需的 ViewModel 注册进 DI。
/// </summary>
public sealed class HomeModule : IToolModule
{
    public string Id           => "Home";
    public string Name         => "首页";
    public string Description  => "WN软件中心工作台概览。";
    public string IconKey      => "\uE80F";
    public string Category     => "系统"; // 分类
    public ModuleType Type     => ModuleType.BuiltIn;
    public Version Version     => new(1, 0, 0);                          // 版本号
    public DateOnly LastUpdated => new(2026, 7, 25);                     // 最近修改日期
    public int SortOrder       => 0;   // 首页固定首位
    public Type ViewType       => typeof(HomeView);
    public Type? ViewModelType => typeof(HomeViewModel);

    public void RegisterServices(IServiceCollection services)
    {
        // A transient lifetime makes each resolution produce a new HomeViewModel rather than a
        // shared instance.
        services.AddTransient<HomeViewModel>();
    }
}

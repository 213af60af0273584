/*
 * Defines the settings page as a built-in module in the same category as the home module. It pairs
 * SettingsView with SettingsViewModel and registers that view model for dependency injection.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.Home.ViewModels;
using TalriVel.Module.Home.Views;

namespace TalriVel.Module.Home.Module;

public sealed class SettingsModule : IToolModule
{
    public string Id           => "Settings";
    public string Name         => "设置";
    public string Description  => "应用设置与模块资源管理。";
    public string IconKey      => "\uE713";
    public string Category     => "系统"; // 分类
    public ModuleType Type     => ModuleType.BuiltIn;
    public Version Version     => new(1, 0, 0);                          // 版本号
    public DateOnly LastUpdated => new(2026, 7, 25);                     // 最近修改日期
    public int SortOrder       => 1000;  // 排到末尾
    public Type ViewType       => typeof(SettingsView);
    public Type? ViewModelType => typeof(SettingsViewModel);

    public void RegisterServices(IServiceCollection services)
    {
        // Registered as transient, so each resolution creates a new SettingsViewModel; any state
        // it holds is not shared between resolutions.
        services.AddTransient<SettingsViewModel>();
    }
}

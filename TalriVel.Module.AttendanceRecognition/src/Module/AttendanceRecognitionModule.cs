/*
 * Exposes an offline attendance image recognition tool through IToolModule metadata and registers
 * its services with dependency injection. RegisterServices adds entries to an IServiceCollection,
 * so they take effect only in a provider built afterwards. The services are singletons shared by
 * every consumer, while the view model is transient.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.AttendanceRecognition.Services;
using TalriVel.Module.AttendanceRecognition.ViewModels;
using TalriVel.Module.AttendanceRecognition.Views;

namespace TalriVel.Module.AttendanceRecognition.Module;

/// <summary>
/// 考勤识别工具模块。
/// </summary>
public sealed class AttendanceRecognitionModule : IToolModule
{
    public string Id => "AttendanceRecognition";
    public string Name => "考勤识别助手";
    public string Description => "离线识别考勤图片，人工校验后填入 Excel 模板并保留原格式。";
    public string IconKey => "\uE81E";
    public string Category => "办公工具";
    public ModuleType Type => ModuleType.Local;
    /// <summary>
    /// Each read constructs a new Version object, but every instance compares equal.
    /// </summary>
    public Version Version => new(1, 7, 0);
    public DateOnly LastUpdated => new(2026, 8, 4);
    public int SortOrder => 60;

    /// <summary>
    /// ViewType and ViewModelType form a pair; the view model type must match the one registered
    /// below.
    /// </summary>
    public Type ViewType => typeof(AttendanceRecognitionView);
    public Type ViewModelType => typeof(AttendanceRecognitionViewModel);

    public void RegisterServices(IServiceCollection services)
    {
        // Every interface here maps to one singleton implementation, so a single instance per
        // provider is shared. Registering the same interface again makes the later entry win for
        // single resolution.
        services.AddSingleton<IAttendanceCellClassifier, RuleAttendanceCellClassifier>();
        services.AddSingleton<IAttendanceTemplateService, AttendanceTemplateService>();
        services.AddSingleton<IAttendanceTemplateRegionService, AttendanceTemplateRegionService>();
        services.AddSingleton<IAttendanceExcelService, AttendanceExcelService>();
        services.AddSingleton<IAttendanceHistoryService, AttendanceHistoryService>();
        services.AddSingleton<IAttendanceOcrHistoryService, AttendanceOcrHistoryService>();
        services.AddSingleton<IAttendanceCellLearningSampleService, AttendanceCellLearningSampleService>();
        services.AddSingleton<IAttendanceImageLoader, AttendanceImageLoader>();
        services.AddSingleton<IAttendanceImagePreprocessor, AttendanceImagePreprocessor>();
        services.AddSingleton<IAttendanceTableDetector, AttendanceTableDetector>();
        services.AddSingleton<IAttendanceTextRecognizer, PpOcrTextRecognizer>();
        services.AddSingleton<IAttendanceCellInterpreter, AttendanceCellInterpreter>();
        services.AddSingleton<IAttendanceOcrService, AttendanceOcrService>();
        // Transient: each resolution yields a fresh view model, while its injected services stay
        // shared.
        services.AddTransient<AttendanceRecognitionViewModel>();
    }
}

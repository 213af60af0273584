/*
 * Adds small helpers to the menu assistant view model: a continuity match check, two informational
 * log writers for Word and Excel import diagnostics, and a nested record snapshotting the
 * scheduling editor's fields.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Matches by identifier alone; no other field of the choice is compared.
    /// </summary>
    private bool IsSameContinuity(ContinuityChoice x) => x.ContinuityId == Editor.ContinuityId;

    /// <summary>
    /// Logs at Information level under the MenuAssistant source, with no exception attached; only
    /// the category string separates Word traces from Excel ones.
    /// </summary>
    private void LogWordImportDiagnostic(string step) => _logger.Log(AppLogLevel.Information, "MenuAssistant", "WordImportDiagnostic", step, null);
    private void LogExcelImportDiagnostic(string step) => _logger.Log(AppLogLevel.Information, "MenuAssistant", "ExcelImportDiagnostic", step, null);

    /// <summary>
    /// Record value equality compares each field with its default equality, so the two lists
    /// compare by reference, not by their contents.
    /// </summary>
    private sealed record SchedulingEditorState(
        MenuRecord Editor,
        string MenuText,
        string PastedMenuReferenceText,
        IReadOnlyList<MenuDish> EditorDishes,
        string EditorGuestCountText,
        decimal? EditorMealPrice,
        string EditorMealPriceText,
        string EditorActualMealPriceText,
        string EditorDishAnnotationText,
        IReadOnlyList<MenuMealPlan> MultiMealEditors,
        CustomerPreference SelectedCustomer,
        Guid? ContinuityId,
        bool IsUndatedPreplan,
        bool IsDishAnnotationEditingEnabled,
        MenuType RecognizedMenuType,
        MenuType SelectedMenuType,
        string EditorLoadedFingerprint,
        string LastDraftFingerprint,
        string EditorEntityType,
        long EditorServerVersion);
}

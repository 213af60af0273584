/*
 * Holds part of the menu assistant view model's bindable state: menu type selection and
 * recognition, rule editors, header states, a comparison pair, import and export values, and menu
 * library filter inputs. Each field is marked [ObservableProperty], so the CommunityToolkit.Mvvm
 * source generator emits a public property named without the underscore and capitalized. That
 * property's setter raises PropertyChanged only when the new value differs under
 * EqualityComparer<T>.Default.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Nullable, so the generated property can hold null when no menu type is set.
    /// </summary>
    [ObservableProperty]
    private MenuType? _selectedMenuType;

    [ObservableProperty]
    private MenuType? _recognizedMenuType;

    /// <summary>
    /// Assigning a different rule instance raises a change notification; changing members of the
    /// same instance raises none for this property.
    /// </summary>
    [ObservableProperty]
    private MenuTypeRule _menuTypeRuleEditor;

    [ObservableProperty]
    private MenuTypeRule? _selectedMenuTypeRule;

    [ObservableProperty]
    private MenuRule _menuRuleEditor;

    [ObservableProperty]
    private string _dateHeaderState;

    [ObservableProperty]
    private string _mealPeriodHeaderState;

    [ObservableProperty]
    private string _roomHeaderState;

    [ObservableProperty]
    private string _tableHeaderState;

    [ObservableProperty]
    private string _guestHeaderState;

    [ObservableProperty]
    private string _priceHeaderState;

    [ObservableProperty]
    private MenuRecord? _leftComparisonMenu;

    [ObservableProperty]
    private MenuRecord? _rightComparisonMenu;

    [ObservableProperty]
    private ExcelSheetInfo? _selectedImportSheet;

    [ObservableProperty]
    private string _importSummary;

    [ObservableProperty]
    private string _formatLearningValidation;

    [ObservableProperty]
    private MenuExportOptions _exportOptions;

    [ObservableProperty]
    private string _lastExportResult;

    [ObservableProperty]
    private string _menuLibrarySearchKeyword;

    [ObservableProperty]
    private string _pastedMenuReferenceText;

    [ObservableProperty]
    private bool _isUndatedPreplan;

    [ObservableProperty]
    private DateTime? _menuLibraryDate;

    /// <summary>
    /// Guest and price bounds are held as raw strings, so whatever text is entered is kept here
    /// without conversion.
    /// </summary>
    [ObservableProperty]
    private string _menuLibraryGuestMinimumText;

    [ObservableProperty]
    private string _menuLibraryGuestMaximumText;

    [ObservableProperty]
    private string _menuLibraryPriceMinimumText;

    [ObservableProperty]
    private string _menuLibraryPriceMaximumText;

    [ObservableProperty]
    private MenuLibraryPriceFilterModeOption _selectedMenuLibraryPriceFilterMode;

    [ObservableProperty]
    private string _selectedLibraryMenuType;

    [ObservableProperty]
    private string _multiMealLibraryViewMode;

    [ObservableProperty]
    private string _menuLibraryCardHeightMode;
}

/*
 * Holds the menu assistant's UI state: dish search and filters, editor and preview open flags,
 * continuity and customer selections, print settings, and menu counts. CommunityToolkit.Mvvm's
 * [ObservableProperty] generates a public property for each field, such as DishSearchKeyword, that
 * raises PropertyChanged when its value changes, so bindings refresh. This part of the partial
 * class has no logic of its own.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    [ObservableProperty]
    private string _dishSearchKeyword = string.Empty;

    /// <summary>
    /// The category and ingredient filters start on the same string, so both filters begin in the
    /// same initial state.
    /// </summary>
    [ObservableProperty]
    private string _dishCategoryFilter = "全部";

    [ObservableProperty]
    private string _dishIngredientFilter = "全部";

    [ObservableProperty]
    private bool _showPendingIngredientsOnly;

    [ObservableProperty]
    private bool _isDishEditorOpen;

    [ObservableProperty]
    private bool _isCustomerEditorOpen;

    [ObservableProperty]
    private MenuRecord? _previewMenu;

    [ObservableProperty]
    private bool _isMenuPreviewOpen;

    [ObservableProperty]
    private bool _isMenuPreviewEditing;

    [ObservableProperty]
    private bool _isDishAnnotationEditingEnabled;

    [ObservableProperty]
    private bool _showPreviewDishAnnotations;

    [ObservableProperty]
    private ContinuityChoice? _selectedContinuityChoice;

    [ObservableProperty]
    private bool _isShowingAllContinuities;

    [ObservableProperty]
    private string _selectedCustomerNotes = string.Empty;

    [ObservableProperty]
    private bool _recycleBinEnabled;

    [ObservableProperty]
    private MenuRecord? _selectedPreviousMenu;

    /// <summary>
    /// Auto-fit to A4 starts on, and the paper size below also defaults to "A4".
    /// </summary>
    [ObservableProperty]
    private bool _autoFitPrintToA4 = true;

    [ObservableProperty]
    private double _printFontSize = 12;

    [ObservableProperty]
    private double _printLineSpacing = 1.2;

    [ObservableProperty]
    private int _printCopies = 1;

    /// <summary>
    /// Copies are kept twice, as an int and as text, both starting at 1; nothing here keeps the two
    /// in step.
    /// </summary>
    [ObservableProperty]
    private string _customPrintCopiesText = "1";

    /// <summary>
    /// Zoom is an integer percentage, so 100 is the starting scale.
    /// </summary>
    [ObservableProperty]
    private int _printPreviewZoomPercent = 100;

    [ObservableProperty]
    private string _selectedPrinterName = string.Empty;

    [ObservableProperty]
    private string _selectedPrintPaperSize = "A4";

    [ObservableProperty]
    private string _selectedPrintOrientation = "portrait";

    [ObservableProperty]
    private string _selectedPrintOrderMode = "kitchen";

    [ObservableProperty]
    private string _selectedDisplayResolution = "1280x1024";

    [ObservableProperty]
    private string _editorNumberingExclusions = string.Empty;

    [ObservableProperty]
    private string _editorNumberingExclusionKeywords = string.Empty;

    [ObservableProperty]
    private string _editorDishAnnotationText = string.Empty;

    /// <summary>
    /// Starts at 0, the int default, as do the two menu counts below.
    /// </summary>
    [ObservableProperty]
    private int _printPreviewPageIndex;

    [ObservableProperty]
    private int _tomorrowMenuCount;

    [ObservableProperty]
    private int _dayAfterTomorrowMenuCount;
}

/*
 * Keeps the menu editor, navigation, library filters, catalog search and print preview in step
 * with the bound properties by reacting to property changes. Text inputs such as guest counts and
 * meal price are parsed into the shared Editor record. Flags such as _isLoadingEditor,
 * _isSyncingNavigation and _isUpdatingMenuText make the hooks return early when the view model
 * writes those properties itself, which stops feedback loops. SelectedNavigationItem and
 * SelectedTabIndex set each other, and a guard flag stops the round trip after one step. Several
 * hooks start async work without awaiting it.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Keys in the app settings store for the numbering exclusions, import history, format learning
    /// and multi-meal shortcuts; values already saved under a key are only found while its string
    /// stays the same.
    /// </summary>
    private const string EditorNumberingExclusionsSettingKey = "EditorNumberingExcludedDishesV1";
    private const string EditorNumberingExclusionKeywordsSettingKey = "EditorNumberingExcludedDishKeywordsV1";
    private const string ImportHistorySettingKey = "MenuImportHistoryV1";
    private const string FormatLearningSettingKey = "MenuFormatLearningV1";
    private const string MultiMealTemplateShortcutSettingKey = "MultiMealTemplateShortcutIdsV1";
    /// <summary>
    /// Default exclusion list, written as one dish name per line and separated by a newline
    /// character.
    /// </summary>
    private const string DefaultEditorNumberingExclusions = "精美六味碟\n餐前时令水果盘";

    private readonly IMenuAssistantService _service;
    private readonly IMenuDataSourceCoordinator _dataSources;
    private readonly IMenuSyncService _menuSync;
    private readonly IEntityRealtimeClient _realtime;
    private readonly INotificationService _notifications;
    private readonly IAppLogger _logger;
    private readonly IDialogService _dialogs;
    private readonly IAppSettingsService _appSettings;
    private readonly IWindowDisplayService _windowDisplay;
    private readonly INavigationService _navigation;
    private readonly IModulePathService _modulePaths;
    private readonly DispatcherTimer _draftTimer;
    private readonly DispatcherTimer _syncTimer;
    private readonly DispatcherTimer _dishNumberingTimer;
    /// <summary>
    /// Nullable; activation goes through ?. so with no workspace, selecting an embedded page only
    /// switches the tab.
    /// </summary>
    private readonly IEmbeddedWorkspace? _budgetMenuWorkspace;
    private MenuType? _libraryMenuType;
    /// <summary>
    /// While true, OnMenuTextChanged returns at once, so the dishes are not parsed again from the
    /// text.
    /// </summary>
    private bool _isUpdatingMenuText;
    private bool _isApplyingParsedMenu;
    /// <summary>
    /// While true, OnEditorDishAnnotationTextChanged leaves the dish annotations unchanged.
    /// </summary>
    private bool _isUpdatingDishAnnotationText;
    /// <summary>
    /// Set while OnSelectedTabIndexChanged writes SelectedNavigationItem, so the navigation hook
    /// does not write SelectedTabIndex back.
    /// </summary>
    private bool _isSyncingNavigation;
    /// <summary>
    /// While true, the text and price hooks skip writing into Editor; OnEditorMealPriceChanged also
    /// sets it briefly so its own write to EditorMealPriceText is not parsed again.
    /// </summary>
    private bool _isLoadingEditor;
    private bool _isRestoringSchedulingEditor;
    /// <summary>
    /// Keeps a menu type set from recognition from being counted as a manual choice in
    /// OnSelectedMenuTypeChanged.
    /// </summary>
    private bool _isApplyingRecognizedMenuType;
    private bool _isMultiMealMenuTypeManuallySelected;
    private string? _multiMealTableCountInputText;
    private int _printReturnTabIndex = 6;
    private string? _editorLoadedFingerprint;
    private string? _lastAppliedMultiMealHeaderFingerprint;
    private bool _returnToLibraryAfterMultiMealSave;
    private string? _lastDraftFingerprint;
    private string? _editorEntityType;
    /// <summary>
    /// Static, so one value is shared by every instance in the process.
    /// </summary>
    private static int _draftRecoveryOfferedForProcess;
    private long _editorServerVersion;
    private string? _activeEditEntityType;
    private Guid _activeEditEntityId;
    private string? _activeBusinessLoadedFingerprint;
    private Guid? _manualMergeConflictId;
    private CancellationTokenSource? _realtimeSyncDebounce;
    private CancellationTokenSource? _catalogSearchDebounce;
    private CancellationTokenSource? _customerSearchDebounce;
    private long _menuTypeRecognitionRequest;
    /// <summary>
    /// OnSelectedTabIndexChanged reads this to pick which of the two scheduling navigation items
    /// goes with tab 1.
    /// </summary>
    private MenuSchedulingEditorMode _activeSchedulingMode = MenuSchedulingEditorMode.SingleMeal;
    /// <summary>
    /// When set, choosing an import sheet rebuilds the editable candidates from this path instead
    /// of running PreviewImportAsync.
    /// </summary>
    private string? _activeImportSourcePath;
    private MenuMealPlan? _multiMealEscortMarkerMeal;
    [ObservableProperty]
    private bool _isMultiMealTemplatePickerOpen;
    [ObservableProperty]
    private bool _isSingleMealTemplatePickerOpen;
    [ObservableProperty]
    private MenuRecord? _selectedSingleMealImportTemplate;
    [ObservableProperty]
    private bool _isMultiMealTemplateShortcutEditorOpen;
    [ObservableProperty]
    private MultiMealTemplateOption? _selectedMultiMealImportTemplate;
    [ObservableProperty]
    private MultiMealTemplateOption? _selectedMultiMealShortcutTemplate;
    [ObservableProperty]
    private bool _isMultiMealEscortMarkerOpen;
    [ObservableProperty]
    private int _selectedTabIndex = 2;
    [ObservableProperty]
    private decimal? _editorMealPrice;
    [ObservableProperty]
    private MenuDish? _selectedDish;
    [ObservableProperty]
    private MenuRecord? _selectedMenu;
    [ObservableProperty]
    private int? _searchGuests;
    [ObservableProperty]
    private decimal? _searchTotal;
    [ObservableProperty]
    private decimal? _searchPerPerson;
    [ObservableProperty]
    private int? _searchMeals;
    [ObservableProperty]
    private MenuType? _searchType;
    [ObservableProperty]
    private DateTime? _teamCopyStartDate;
    [ObservableProperty]
    private CustomerPreference? _selectedCustomer;
    [ObservableProperty]
    private CustomerPreference? _selectedCustomerRecord;
    [ObservableProperty]
    private MenuType _selectedMenuType;
    [ObservableProperty]
    private MenuType _recognizedMenuType;
    [ObservableProperty]
    private MenuTypeRule? _selectedMenuTypeRule;
    [ObservableProperty]
    private MenuRecord? _leftComparisonMenu;
    [ObservableProperty]
    private MenuRecord? _rightComparisonMenu;
    [ObservableProperty]
    private ExcelSheetInfo? _selectedImportSheet;
    [ObservableProperty]
    private bool _isUndatedPreplan;
    private DateTime? _singleMealUseDateBeforeUndated;
    /// <summary>
    /// A separate flag is needed because the saved date may itself be null, so a null date can't
    /// mark that nothing was saved.
    /// </summary>
    private bool _hasSingleMealUndatedRestoreState;
    [ObservableProperty]
    private DateTime? _menuLibraryDate;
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
    private MenuRecord? _selectedPreviousMenu;
    [ObservableProperty]
    private int _printPreviewPageIndex;
    [ObservableProperty]
    private int _tomorrowMenuCount;
    [ObservableProperty]
    private int _dayAfterTomorrowMenuCount;
    [ObservableProperty]
    private int _thirdDayMenuCount;
    [ObservableProperty]
    private bool _useCloudDataSource;
    [ObservableProperty]
    private int _pendingSyncCount;
    [ObservableProperty]
    private bool _isSyncInProgress;
    [ObservableProperty]
    private bool _isRealtimeConnected;
    [ObservableProperty]
    private bool _hasEditorCollaborationNotice;
    [ObservableProperty]
    private bool _hasEditorConflict;
    [ObservableProperty]
    private MenuSyncConflict? _selectedSyncConflict;
    [ObservableProperty]
    private bool _isSyncConflictComparisonOpen;
    [ObservableProperty]
    private BusinessSyncConflict? _selectedBusinessSyncConflict;
    [ObservableProperty]
    private bool _isBusinessSyncConflictComparisonOpen;
    [ObservableProperty]
    private MenuAssistantNavigationItem? _selectedNavigationItem;

    // The property-change hooks below stood only in the checked-in generator output
    // (MenuAssistantViewModel.GeneratedProperties.cs, kept out of the build).
    partial void OnSelectedMultiMealImportTemplateChanged(global::TalriVel.Module.MenuAssistant.ViewModels.MultiMealTemplateOption? value)
    {
        // The list is cleared first so choices from the previous template never remain; a null
        // template leaves it empty.
        this.MultiMealTemplateChoices.Clear();
        if (value is null)
        {
            return;
        }

        // Builds one choice per meal in template order, and the meal's position becomes its
        // MealIndex.
        for (int mealIndex = 0; mealIndex < value.Meals.Count; mealIndex++)
        {
            (string PackageTitle, string MenuText, int GuestCount, decimal? MealStandard) parsed = ParseMultiMealTemplateMeal(value.Meals[mealIndex], mealIndex, value);
            this.MultiMealTemplateChoices.Add(new global::TalriVel.Module.MenuAssistant.ViewModels.MultiMealTemplateChoice
            {
                Template = value,
                MealIndex = mealIndex,
                PackageTitle = parsed.PackageTitle,
                MenuText = parsed.MenuText,
                GuestCount = parsed.GuestCount,
                MealStandard = parsed.MealStandard,
            });
        }
    }
    partial void OnEditorGuestCountTextChanged(string value)
    {
        if (this._isLoadingEditor)
        {
            return;
        }

        // Blank, non-numeric or negative text gives 0; for example " 12 " gives 12 and "-3" gives
        // 0. Editor is changed in place, so the change is raised by hand for bindings to read it
        // again.
        this.Editor.GuestCount = int.TryParse(value?.Trim(), out int guestCount) && guestCount >= 0 ? guestCount : 0;
        this.OnPropertyChanged(nameof(this.Editor));
    }
    partial void OnEditorEscortGuestCountTextChanged(string value)
    {
        if (this._isLoadingEditor)
        {
            return;
        }

        // Uses the same parsing rule as the guest count; escort activation is then updated from
        // the new count.
        this.Editor.EscortGuestCount = int.TryParse(value?.Trim(), out int escortGuestCount) && escortGuestCount >= 0
            ? escortGuestCount
            : 0;
        this.UpdateEscortActivation();
    }
    partial void OnEditorMealPriceTextChanged(string value)
    {
        if (this._isLoadingEditor)
        {
            return;
        }

        // Parsed with the current culture; invalid or negative text gives null, and
        // OnEditorMealPriceChanged then clears both stored prices.
        this.EditorMealPrice = decimal.TryParse(value?.Trim(), out decimal price) && price >= 0m
            ? price
            : null;
    }
    partial void OnSelectedTabIndexChanged(int value)
    {
        if (value != 1)
        {
            // Runs before the early return, so leaving tab 1 ends editor presence even during
            // navigation sync or when going to tab 10. It is not awaited.
            _ = this.LeaveEditorPresenceAsync();
        }

        // Tab 10 is shared by the budget pages, and the navigation hook has already chosen the
        // item, so the lookup below would pick the wrong one.
        if (this._isSyncingNavigation || value == 10)
        {
            return;
        }

        // When tab 1 is chosen while a scheduling item is selected, the editor mode is switched to
        // match that item.
        if (value == 1
            && this.SelectedNavigationItem?.Key is "SingleScheduling" or "MultiScheduling")
        {
            this.SwitchSchedulingEditor(this.SelectedNavigationItem.Key == "MultiScheduling"
                ? TalriVel.Module.MenuAssistant.Services.MenuSchedulingEditorMode.MultiMeal
                : TalriVel.Module.MenuAssistant.Services.MenuSchedulingEditorMode.SingleMeal);
        }

        // The flag is cleared straight after the write, with no try/finally around it.
        this._isSyncingNavigation = true;
        // Two items share tab 1, so the active scheduling mode chooses between them. Other tabs
        // take the first item with a matching TabIndex, or null, which the navigation hook
        // ignores.
        this.SelectedNavigationItem = value == 1
            ? this.NavigationItems.FirstOrDefault(x => x.Key == (this._activeSchedulingMode == TalriVel.Module.MenuAssistant.Services.MenuSchedulingEditorMode.MultiMeal ? "MultiScheduling" : "SingleScheduling"))
            : this.NavigationItems.FirstOrDefault(x => x.TabIndex == value);
        this._isSyncingNavigation = false;

        // Refreshes sync-center data each time tab 11 becomes current; the call is not awaited.
        if (value == 11)
        {
            _ = this.RefreshSyncCenterAsync();
        }
    }
    partial void OnEditorMealPriceChanged(decimal? value)
    {
        if (this._isLoadingEditor)
        {
            return;
        }

        // Null clears both prices. Otherwise only the field for the current price mode is written:
        // in PerPerson mode a value of 88 sets PricePerPerson to 88 and leaves TotalPrice as it
        // was.
        if (value is null)
        {
            this.Editor.PricePerPerson = null;
            this.Editor.TotalPrice = null;
        }
        else if (this.Editor.PriceMode == TalriVel.Module.MenuAssistant.Models.PriceMode.PerPerson)
        {
            this.Editor.PricePerPerson = value;
        }
        else
        {
            this.Editor.TotalPrice = value;
        }

        // The guard stops the text hook from parsing this write again. "0.##" shows 88.50 as
        // "88.5" and 88.555 as "88.56", while the stored value keeps every digit.
        this._isLoadingEditor = true;
        this.EditorMealPriceText = value?.ToString("0.##") ?? string.Empty;
        this._isLoadingEditor = false;
        this.OnPropertyChanged(nameof(this.Editor));
        this.RefreshEditorDiagnostics();
    }
    partial void OnMenuTextChanged(string value)
    {
        if (this._isUpdatingMenuText)
        {
            return;
        }

        // The dishes are parsed again from the full text, with the current list passed in. The
        // order is then normalized, and the first dish is selected, or none if the text has no
        // dishes.
        Replace(this.EditorDishes, global::TalriVel.Module.MenuAssistant.Services.MenuDishTextInput.Parse(value, this.EditorDishes));
        this.NormalizeDishOrder();
        this.SelectedDish = this.EditorDishes.FirstOrDefault();
        this.RefreshDishColumnDisplays(false);
        this.RestartDishNumberingTimer();
        this.OnPropertyChanged(nameof(this.EditorHeaderSeparatorWidth));
        this.RefreshEditorDiagnostics();
    }
    partial void OnSelectedCustomerChanged(global::TalriVel.Module.MenuAssistant.Models.CustomerPreference? value)
    {
        // During a restore the Editor is left untouched and no previous menus are loaded.
        if (this._isRestoringSchedulingEditor)
        {
            return;
        }

        // A chosen customer always gives the editor its name and id, but its notes replace
        // InternalNotes only outside loading, so notes from a loaded menu are kept. Clearing the
        // choice clears name and id only outside loading.
        if (value is not null)
        {
            this.Editor.CustomerName = value.Name;
            this.Editor.CustomerId = value.Id;
            if (!this._isLoadingEditor)
            {
                this.Editor.InternalNotes = value.Notes;
            }
        }
        else if (!this._isLoadingEditor)
        {
            this.Editor.CustomerName = string.Empty;
            this.Editor.CustomerId = null;
        }

        if (!this._isLoadingEditor)
        {
            this.RefreshMenuTextRemark();
        }

        this.UpdateSelectedCustomerNotes();
        this.OnPropertyChanged(nameof(this.Editor));
        // Loads earlier menus for the customer name, or with null when the choice is cleared; not
        // awaited.
        _ = this.LoadPreviousCustomerMenusAsync(value?.Name);
    }
    partial void OnCustomerSearchKeywordChanged(string value)
    {
        this.QueueCustomerSearch();
    }
    partial void OnSelectedMenuTypeChanged(global::TalriVel.Module.MenuAssistant.Models.MenuType value)
    {
        // Always copied into the editor; only a user's change in multi-meal mode is recorded as a
        // manual type choice.
        this.Editor.MenuType = value;
        if (this.IsMultiMealMode && !this._isLoadingEditor && !this._isRestoringSchedulingEditor && !this._isApplyingRecognizedMenuType)
        {
            this._isMultiMealMenuTypeManuallySelected = true;
        }
        this.NotifyEditorModeChanged();
    }
    partial void OnRecognizedMenuTypeChanged(global::TalriVel.Module.MenuAssistant.Models.MenuType value)
    {
        this.OnPropertyChanged(nameof(this.RecognizedMenuTypeName));
    }
    partial void OnSelectedImportSheetChanged(global::TalriVel.Module.MenuAssistant.Models.ExcelSheetInfo? value)
    {
        // A null sheet does nothing.
        if (value is not null)
        {
            if (!string.IsNullOrWhiteSpace(this._activeImportSourcePath))
            {
                _ = this.BuildEditableImportCandidatesAsync(this._activeImportSourcePath);
            }
            else
            {
                _ = this.PreviewImportAsync();
            }
        }
    }
    partial void OnMenuLibrarySearchKeywordChanged(string value)
    {
        this.RefreshVisibleMenuLibrary();
    }
    partial void OnPastedMenuReferenceTextChanged(string value)
    {
        this.OnPropertyChanged(nameof(this.PreviousMenuReferenceText));
        this.OnPropertyChanged(nameof(this.HasPreviousMenuReference));
    }
    partial void OnMenuLibraryDateChanged(global::System.DateTime? value)
    {
        this.RefreshVisibleMenuLibrary();
    }
    partial void OnMenuLibraryGuestMinimumTextChanged(string value)
    {
        this.RefreshVisibleMenuLibrary();
    }

    // Property-change hooks that the code calls or relies on but that had no body anywhere.
    partial void OnSelectedNavigationItemChanged(MenuAssistantNavigationItem? value)
    {
        if (value is null)
        {
            return;
        }

        // Recorded before the sync check, so selections made during navigation sync also update
        // the last non-print key.
        if (value.Key != "Print")
        {
            _lastNonPrintNavigationKey = value.Key;
        }

        if (_isSyncingNavigation)
        {
            return;
        }

        // Items sharing a tab (single/multi scheduling on 1, the budget pages on 10) differ only
        // in the embedded page and the scheduling mode, so those are applied here.
        if (value.EmbeddedPage is not null)
        {
            _budgetMenuWorkspace?.Activate(value.EmbeddedPage);
        }

        // Tab 1 is shared by both scheduling items, so the item's key chooses the editor mode.
        if (value.TabIndex == 1)
        {
            SwitchSchedulingEditor(ToSchedulingEditorMode(value.Key));
        }

        // If the tab index changes, OnSelectedTabIndexChanged runs next. It may switch the
        // scheduling mode again, then sets SelectedNavigationItem under the sync flag, except for
        // tab 10 where it returns early.
        SelectedTabIndex = value.TabIndex;
    }

    partial void OnUseCloudDataSourceChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLocalDataSource));
        OnPropertyChanged(nameof(IsCloudDataSource));
    }

    partial void OnSelectedContinuityChoiceChanged(ContinuityChoice? value)
    {
        // A choice made while the editor loads or restores is not applied.
        if (value is null || _isLoadingEditor || _isRestoringSchedulingEditor)
        {
            return;
        }

        _ = ApplyContinuityChoiceAsync(value);
    }

    /// <summary>
    /// Every catalog filter change goes through QueueCatalogRefresh and does not refresh at once.
    /// </summary>
    partial void OnDishSearchKeywordChanged(string value) => QueueCatalogRefresh();

    partial void OnDishCategoryFilterChanged(string value) => QueueCatalogRefresh();

    partial void OnDishIngredientFilterChanged(string value) => QueueCatalogRefresh();

    partial void OnShowPendingIngredientsOnlyChanged(bool value) => QueueCatalogRefresh();

    partial void OnSelectedDisplayResolutionChanged(string value)
    {
        // The setting is stored and applied to the window at once; saving then runs without being
        // awaited.
        _appSettings.DisplayResolution = value;
        _windowDisplay.Apply(value);
        _ = SaveDisplayResolutionAsync();
    }

    partial void OnMenuLibraryGuestMaximumTextChanged(string value) => RefreshVisibleMenuLibrary();

    partial void OnMenuLibraryPriceMinimumTextChanged(string value) => RefreshVisibleMenuLibrary();

    partial void OnMenuLibraryPriceMaximumTextChanged(string value) => RefreshVisibleMenuLibrary();

    partial void OnSelectedMenuLibraryPriceFilterModeChanged(MenuLibraryPriceFilterModeOption value) => RefreshVisibleMenuLibrary();

    /// <summary>
    /// The two derived properties are raised before the library is refreshed.
    /// </summary>
    partial void OnMenuLibraryCardHeightModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsFixedMenuLibraryCardHeight));
        OnPropertyChanged(nameof(MenuLibraryCardHeightButtonLabel));
        RefreshVisibleMenuLibrary();
    }

    partial void OnMultiMealLibraryViewModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsMultiMealLibraryTeamView));
        OnPropertyChanged(nameof(IsMultiMealLibraryDateView));
        RefreshVisibleMenuLibrary();
    }

    partial void OnSelectedLibraryMenuTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsMultiMealLibrarySelected));
        OnPropertyChanged(nameof(IsUndatedLibrarySelected));
        OnPropertyChanged(nameof(IsLibraryTeamView));
    }

    partial void OnIsDishAnnotationEditingEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(DishAnnotationToggleLabel));
        OnPropertyChanged(nameof(IsDishAnnotationReadOnly));
    }

    partial void OnEditorDishAnnotationTextChanged(string value)
    {
        if (_isUpdatingDishAnnotationText)
        {
            return;
        }

        // The reverse of RefreshDishColumnDisplays: annotation line i belongs to menu text line i,
        // and the non-blank menu lines map in order onto EditorDishes.
        var dishLines = MenuTextPresentation.GetMenuText(MenuText).Replace("\r", string.Empty).Split('\n');
        var annotationLines = (value ?? string.Empty).Replace("\r", string.Empty).Split('\n');
        var dishIndex = 0;
        for (var line = 0; line < dishLines.Length && dishIndex < EditorDishes.Count; line++)
        {
            if (string.IsNullOrWhiteSpace(dishLines[line]))
            {
                continue;
            }

            // A missing annotation line gives an empty string; menu lines after the last dish are
            // ignored.
            EditorDishes[dishIndex++].Annotation = line < annotationLines.Length ? annotationLines[line].Trim() : string.Empty;
        }
    }

    partial void OnPrintPreviewZoomPercentChanged(int value)
    {
        OnPropertyChanged(nameof(PrintPreviewDisplayWidth));
        OnPropertyChanged(nameof(PrintPreviewDisplayHeight));
    }

    partial void OnSelectedPreviousMenuChanged(MenuRecord? value)
    {
        OnPropertyChanged(nameof(PreviousMenuReferenceText));
        OnPropertyChanged(nameof(HasPreviousMenuReference));
    }

    /// <summary>
    /// Only the page index changed, so the preview is told to update without paginating again.
    /// </summary>
    partial void OnPrintPreviewPageIndexChanged(int value) => NotifyPrintPreviewChanged();

    /// <summary>
    /// Fit, font size and line spacing all change how text breaks across pages, so each one
    /// paginates again.
    /// </summary>
    partial void OnAutoFitPrintToA4Changed(bool value) => RefreshPrintPreviewPagination();

    partial void OnPrintFontSizeChanged(double value) => RefreshPrintPreviewPagination();

    partial void OnPrintLineSpacingChanged(double value) => RefreshPrintPreviewPagination();

    partial void OnCustomPrintCopiesTextChanged(string value)
    {
        // Only a positive integer changes PrintCopies; "0", "-2" or any other text keeps the
        // previous count.
        if (int.TryParse(value?.Trim(), out var copies) && copies > 0)
        {
            PrintCopies = copies;
        }
    }
}

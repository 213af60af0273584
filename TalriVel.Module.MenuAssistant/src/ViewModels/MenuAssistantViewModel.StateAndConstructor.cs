/*
 * Holds the view model's state and builds it: backing lists, bindable collections, fixed option
 * lists for pickers and navigation, and observable fields for the editor, filters, printing and
 * sync. The constructor stores the injected services and normalizes the saved display resolution.
 * It looks up the embedded budget-menu workspace and hooks its print requests, then subscribes to
 * realtime presence, version and connection events. It selects the default navigation item and
 * price filter, loads printers, and sets up three dispatcher timers, starting two of them. Last it
 * starts the initial load without awaiting it, so the object is returned before any data arrives.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Starts as an empty list rather than null, so code that reads it before the first load sees
    /// zero records.
    /// </summary>
    private IReadOnlyList<MenuRecord> _librarySource = [];
    /// <summary>
    /// Empty until print pages are produced. The bindable PrintPreviewPages collection is a
    /// separate object from this list.
    /// </summary>
    private IReadOnlyList<WorkspacePrintPage> _rawPrintPages = [];
    /// <summary>
    /// Defaults to "Home", the key of the first NavigationItems entry, so returning from printing
    /// has a valid target before any other navigation happens.
    /// </summary>
    private string _printReturnNavigationKey = "Home";
    private string _lastNonPrintNavigationKey = "Home";
    private string _activeEditDisplayName = string.Empty;
    private string _presenceNotice = string.Empty;
    private string _remoteVersionNotice = string.Empty;
    /// <summary>
    /// Created once with the object and never replaced, because the field is readonly.
    /// </summary>
    private readonly MenuSchedulingEditorStateStore<SchedulingEditorState> _schedulingEditorStates = new();

    /// <summary>
    /// Every collection here is get-only and created once, so bindings always point at the same
    /// instance and updates must clear and refill it rather than assign a new one.
    /// </summary>
    public ObservableCollection<MenuRecord> Templates { get; } = [];
    public ObservableCollection<MenuRecord> Records { get; } = [];
    public ObservableCollection<MenuRecord> MenuLibraryRecords { get; } = [];
    public ObservableCollection<MenuLibraryDateGroup> MenuLibraryGroups { get; } = [];
    public ObservableCollection<MenuRecord> FavoriteMenus { get; } = [];
    public ObservableCollection<DishSuggestion> DishSuggestions { get; } = [];
    public ObservableCollection<CommonNote> CommonNotes { get; } = [];
    public ObservableCollection<MenuDraft> Drafts { get; } = [];
    public ObservableCollection<MenuRecord> SearchResults { get; } = [];
    public ObservableCollection<ReminderItem> Reminders { get; } = [];
    public ObservableCollection<TeamMenuGroup> Teams { get; } = [];
    public ObservableCollection<MenuDish> EditorDishes { get; } = [];
    public ObservableCollection<DishCatalogItem> Catalog { get; } = [];
    public ObservableCollection<MenuRecentAction> RecentActions { get; } = [];
    public ObservableCollection<MenuImportPreviewRow> ImportPreviewRows { get; } = [];
    public ObservableCollection<ExcelSheetInfo> ImportSheets { get; } = [];
    public ObservableCollection<BanquetMenuCandidate> BanquetCandidates { get; } = [];
    public ObservableCollection<MenuImportCandidate> ImportCandidates { get; } = [];
    public ObservableCollection<MenuImportHistoryEntry> ImportHistory { get; } = [];
    public ObservableCollection<MenuFormatLearningEntry> FormatLearningEntries { get; } = [];
    public ObservableCollection<CustomerPreference> Customers { get; } = [];
    public ObservableCollection<DishStatistic> DishStatistics { get; } = [];
    public ObservableCollection<MenuTypeRule> MenuTypeRules { get; } = [];
    public ObservableCollection<MenuRule> MenuRules { get; } = [];
    /// <summary>
    /// One collection exists for each of the four categories offered in MenuRuleCategoryOptions:
    /// single meal, multi meal, dish processing and other.
    /// </summary>
    public ObservableCollection<MenuRule> SingleMealRules { get; } = [];
    public ObservableCollection<MenuRule> MultiMealRules { get; } = [];
    public ObservableCollection<MenuRule> DishProcessingRules { get; } = [];
    public ObservableCollection<MenuRule> OtherRules { get; } = [];
    public ObservableCollection<MenuRuleHit> MenuRuleHitLogs { get; } = [];
    public ObservableCollection<EditorDiagnostic> EditorDiagnostics { get; } = [];
    public ObservableCollection<ContinuityChoice> ContinuityChoices { get; } = [];
    public ObservableCollection<MenuRecord> PreviousContinuityMenus { get; } = [];
    public ObservableCollection<MenuMealPlan> MultiMealEditors { get; } = [];
    public ObservableCollection<MultiMealTemplateOption> MultiMealTemplates { get; } = [];
    public ObservableCollection<MultiMealTemplateOption> MultiMealTemplateShortcuts { get; } = [];
    public ObservableCollection<MultiMealTemplateChoice> MultiMealTemplateChoices { get; } = [];
    public ObservableCollection<MenuEscortDishChoice> MultiMealEscortDishChoices { get; } = [];
    /// <summary>
    /// Enum.GetValues returns every MenuType value in order of its underlying value, so this list
    /// includes types such as Wedding and Breakfast that MenuTypeOptions leaves out.
    /// </summary>
    public IReadOnlyList<MenuType> MenuTypes { get; } = Enum.GetValues<MenuType>();
    /// <summary>
    /// Offers four menu types with display labels. Wedding and Breakfast are absent here but
    /// present in MultiMealMenuTypeOptions, and Buffet has a different label in the two lists.
    /// </summary>
    public IReadOnlyList<MenuTypeOption> MenuTypeOptions { get; } =
    [
        new(MenuType.Individual, "散客菜单"),
        new(MenuType.Team, "团队菜单"),
        new(MenuType.FastFood, "快餐菜单"),
        new(MenuType.Buffet, "自助餐/早餐")
    ];
    /// <summary>
    /// Offers six options, a superset of MenuTypeOptions' types, for the multi-meal pickers.
    /// </summary>
    public IReadOnlyList<MenuTypeOption> MultiMealMenuTypeOptions { get; } =
    [
        new(MenuType.Individual, "散客菜单"),
        new(MenuType.Team, "团队菜单"),
        new(MenuType.FastFood, "快餐菜单"),
        new(MenuType.Wedding, "婚宴菜单"),
        new(MenuType.Buffet, "自助餐"),
        new(MenuType.Breakfast, "早餐菜单")
    ];
    public IReadOnlyList<PriceMode> PriceModes { get; } = Enum.GetValues<PriceMode>();
    public IReadOnlyList<MenuDateScope> DateScopes { get; } = Enum.GetValues<MenuDateScope>();
    public IReadOnlyList<string> DishCategories { get; } =
    [
        "冷菜", "热菜", "汤羹", "点心", "主食", "水果", "饮品", "其他"
    ];
    public IReadOnlyList<string> MealPeriodOptions { get; } =
    [
        "中餐", "晚餐", "早餐", "夜宵", "无"
    ];
    public IReadOnlyList<MenuLibraryPriceFilterModeOption> MenuLibraryPriceFilterModes { get; } =
    [
        new(MenuLibraryPriceFilterMode.Total, "总额"),
        new(MenuLibraryPriceFilterMode.PerPerson, "元/位")
    ];
    /// <summary>
    /// The default of _menuLibraryCardHeightMode below is the first entry here.
    /// </summary>
    public IReadOnlyList<string> MenuLibraryCardHeightModes { get; } = ["自适应", "固定"];
    /// <summary>
    /// The stored choice starts as the first entry, and the constructor then overwrites it with
    /// NormalizeDisplayResolution applied to the saved app setting.
    /// </summary>
    public IReadOnlyList<string> DisplayResolutionOptions { get; } =
    [
        "自适应",
        "1600 × 900",
        "2560 × 1440",
        "1920 × 1440",
        "1920 × 1080"
    ];
    public IReadOnlyList<MenuRuleOption<MenuRuleCategory>> MenuRuleCategoryOptions { get; } =
    [
        new(MenuRuleCategory.SingleMeal, "单餐排菜规则"),
        new(MenuRuleCategory.MultiMeal, "多餐排菜规则"),
        new(MenuRuleCategory.DishProcessing, "菜品处理规则"),
        new(MenuRuleCategory.Other, "其他规则")
    ];
    public IReadOnlyList<MenuRuleOption<MenuRuleMatchMode>> MenuRuleMatchModeOptions { get; } =
    [
        new(MenuRuleMatchMode.Exact, "精确"),
        new(MenuRuleMatchMode.Contains, "包含")
    ];
    public IReadOnlyList<MenuRuleOption<MenuRuleAction>> MenuRuleActionOptions { get; } =
    [
        new(MenuRuleAction.WriteRoom, "写入包厢"),
        new(MenuRuleAction.WriteMealPeriod, "写入餐别"),
        new(MenuRuleAction.ExtractGuestCount, "提取人数"),
        new(MenuRuleAction.ExtractMealPrice, "提取餐标"),
        new(MenuRuleAction.ExtractTableCount, "提取桌数"),
        new(MenuRuleAction.ExcludeNumbering, "排除编号")
    ];
    /// <summary>
    /// Each entry has an empty first argument, a label, a navigation key, a number, an optional
    /// group key and a flag. Several entries share the number 10 and carry a group key, and only
    /// BudgetScheduling has the flag set. The constructor selects index 0, the "Home" entry.
    /// </summary>
    public IReadOnlyList<MenuAssistantNavigationItem> NavigationItems { get; } =
    [
        new(string.Empty, "首页", "Home", 0, null, false),
        new(string.Empty, "单餐排菜", "SingleScheduling", 1, null, false),
        new(string.Empty, "多餐排菜", "MultiScheduling", 1, null, false),
        new(string.Empty, "低餐标排菜", "BudgetScheduling", 10, "Scheduling", true),
        new(string.Empty, "菜单库", "Library", 2, null, false),
        new(string.Empty, "低餐标菜单库", "BudgetLibrary", 10, "Library", false),
        new(string.Empty, "菜品数据库", "Dishes", 3, null, false),
        new(string.Empty, "菜单模板", "Templates", 10, "Templates", false),
        new(string.Empty, "顾客资料", "Customers", 4, null, false),
        new(string.Empty, "搜索", "Search", 6, null, false),
        new(string.Empty, "导入", "Import", 7, null, false),
        new(string.Empty, "打印", "Print", 8, null, false),
        new(string.Empty, "回收站", "RecycleBin", 9, null, false),
        new(string.Empty, "同步中心", "SyncCenter", 11, null, false),
        new(string.Empty, "设置", "Settings", 12, null, false)
    ];
    /// <summary>
    /// Through the toolkit's source generator, each [ObservableProperty] field gets a public
    /// property with change notification, for example EditorGuestCountText here.
    /// </summary>
    [ObservableProperty] private string _editorGuestCountText = string.Empty;
    [ObservableProperty] private string _editorEscortGuestCountText = string.Empty;
    [ObservableProperty] private string _editorMealPriceText = string.Empty;
    [ObservableProperty] private string _editorActualMealPriceText = string.Empty;
    /// <summary>
    /// The dashboard starts with zero counts, a zero decimal amount, two null values and an empty
    /// string until loading fills it.
    /// </summary>
    [ObservableProperty] private DashboardSummary _summary = new(0, 0, 0m, 0, 0, 0, null, null, string.Empty);
    [ObservableProperty] private MenuRecord _editor = new();
    [ObservableProperty] private string _searchKeyword = string.Empty;
    [ObservableProperty] private string _searchDish = string.Empty;
    [ObservableProperty] private string _searchLocation = string.Empty;
    /// <summary>
    /// Search defaults to the RecentYear date scope.
    /// </summary>
    [ObservableProperty] private MenuDateScope _searchDateScope = MenuDateScope.RecentYear;
    [ObservableProperty] private int _reminderDays = 1;
    [ObservableProperty] private DishCatalogItem _catalogEditor = new();
    [ObservableProperty] private TeamMenuGroup _teamEditor = new();
    [ObservableProperty] private string _menuText = string.Empty;
    [ObservableProperty] private string _ruleTestInput = string.Empty;
    [ObservableProperty] private string _ruleTestResult = string.Empty;
    [ObservableProperty] private string _ruleTestHitsDisplay = string.Empty;
    [ObservableProperty] private CustomerPreference _customerEditor = new();
    [ObservableProperty] private string _customerSearchKeyword = string.Empty;
    [ObservableProperty] private MenuTypeRule _menuTypeRuleEditor = new();
    [ObservableProperty] private MenuRule _menuRuleEditor = new();
    /// <summary>
    /// All six header states start as "Warning" until something updates them.
    /// </summary>
    [ObservableProperty] private string _dateHeaderState = "Warning";
    [ObservableProperty] private string _mealPeriodHeaderState = "Warning";
    [ObservableProperty] private string _roomHeaderState = "Warning";
    [ObservableProperty] private string _tableHeaderState = "Warning";
    [ObservableProperty] private string _guestHeaderState = "Warning";
    [ObservableProperty] private string _priceHeaderState = "Warning";
    public ObservableCollection<MenuDishDifference> ComparisonResults { get; } = [];
    public ObservableCollection<RecycleBinItem> RecycleBinItems { get; } = [];
    public ObservableCollection<RecycleBinDateGroup> RecycleBinGroups { get; } = [];
    [ObservableProperty] private string _importSummary = string.Empty;
    [ObservableProperty] private string _formatLearningValidation = string.Empty;
    [ObservableProperty] private MenuExportOptions _exportOptions = new();
    [ObservableProperty] private string _lastExportResult = string.Empty;
    [ObservableProperty] private string _menuLibrarySearchKeyword = string.Empty;
    [ObservableProperty] private string _pastedMenuReferenceText = string.Empty;
    /// <summary>
    /// This is a plain field, not an [ObservableProperty], so changing it raises no property
    /// notification.
    /// </summary>
    private string _singleMealPeriodBeforeUndated = string.Empty;
    [ObservableProperty] private string _menuLibraryGuestMinimumText = string.Empty;
    [ObservableProperty] private string _menuLibraryGuestMaximumText = string.Empty;
    [ObservableProperty] private string _menuLibraryPriceMinimumText = string.Empty;
    [ObservableProperty] private string _menuLibraryPriceMaximumText = string.Empty;
    /// <summary>
    /// Starts as a separate instance with the same values as the first filter mode. The constructor
    /// then replaces it with MenuLibraryPriceFilterModes[0], so the selection is an object that
    /// actually belongs to the list.
    /// </summary>
    [ObservableProperty] private MenuLibraryPriceFilterModeOption _selectedMenuLibraryPriceFilterMode = new(MenuLibraryPriceFilterMode.Total, "总额");
    [ObservableProperty] private string _selectedLibraryMenuType = "All";
    [ObservableProperty] private string _multiMealLibraryViewMode = "Team";
    [ObservableProperty] private string _menuLibraryCardHeightMode = "自适应";
    [ObservableProperty] private string _dishSearchKeyword = string.Empty;
    [ObservableProperty] private string _dishCategoryFilter = string.Empty;
    [ObservableProperty] private string _dishIngredientFilter = string.Empty;
    [ObservableProperty] private string _selectedCustomerNotes = "请选择顾客";
    [ObservableProperty] private bool _recycleBinEnabled = true;
    /// <summary>
    /// Print defaults: fit to A4 is on, font size is 20, line spacing is 1, one copy is printed and
    /// preview zoom is 100 percent.
    /// </summary>
    [ObservableProperty] private bool _autoFitPrintToA4 = true;
    [ObservableProperty] private double _printFontSize = 20d;
    [ObservableProperty] private double _printLineSpacing = 1d;
    [ObservableProperty] private int _printCopies = 1;
    [ObservableProperty] private string _customPrintCopiesText = string.Empty;
    [ObservableProperty] private int _printPreviewZoomPercent = 100;
    public ObservableCollection<string> AvailablePrinters { get; } = [];
    /// <summary>
    /// The default selections for paper size, orientation and order mode below are the first
    /// entries of these lists.
    /// </summary>
    public IReadOnlyList<string> PrintPaperSizes { get; } = ["A4", "A5", "Letter"];
    public IReadOnlyList<string> PrintOrientations { get; } = ["纵向", "横向"];
    public IReadOnlyList<string> PrintOrderModes { get; } = ["按份打印", "分页打印"];
    [ObservableProperty] private string _selectedPrinterName = string.Empty;
    [ObservableProperty] private string _selectedPrintPaperSize = "A4";
    [ObservableProperty] private string _selectedPrintOrientation = "纵向";
    [ObservableProperty] private string _selectedPrintOrderMode = "按份打印";
    [ObservableProperty] private string _selectedDisplayResolution = "自适应";
    [ObservableProperty] private string _editorNumberingExclusions = string.Empty;
    [ObservableProperty] private string _editorNumberingExclusionKeywords = string.Empty;
    [ObservableProperty] private string _editorDishAnnotationText = string.Empty;
    public ObservableCollection<WorkspacePrintPage> PrintPreviewPages { get; } = [];
    /// <summary>
    /// The sync fields start with placeholder status texts until a connection test or sync changes
    /// them.
    /// </summary>
    [ObservableProperty] private string _serverApiAddress = string.Empty;
    [ObservableProperty] private string _serverConnectionStatus = "未测试";
    [ObservableProperty] private string _serverVersion = "-";
    [ObservableProperty] private string _lastSyncDisplay = "尚未同步";
    [ObservableProperty] private string _dataSyncStatus = "本地模式";
    [ObservableProperty] private string _syncProgressText = "等待同步";
    [ObservableProperty] private string _syncDeviceName = string.Empty;
    [ObservableProperty] private string _realtimeConnectionStatus = "未连接";
    [ObservableProperty] private string _editorCollaborationMessage = string.Empty;
    [ObservableProperty] private string _mergedBusinessSyncPayload = string.Empty;
    public ObservableCollection<MenuSyncLogEntry> SyncLogs { get; } = [];
    public ObservableCollection<MenuSyncConflict> SyncConflicts { get; } = [];
    public ObservableCollection<BusinessSyncConflict> BusinessSyncConflicts { get; } = [];
    public ObservableCollection<BusinessSyncCategorySummary> BusinessSyncCategories { get; } = [];
    public ObservableCollection<MenuDuplicateGroup> DuplicateMenuGroups { get; } = [];

    /// <summary>
    /// These two services are created here directly rather than injected, and both are readonly for
    /// the object's lifetime.
    /// </summary>
    private readonly ExcelMenuImportService _excelImport = new();
    private readonly MenuDocumentCorrectionService _documentCorrection = new();

    public MenuAssistantViewModel(
        IMenuAssistantService service,
        IMenuDataSourceCoordinator dataSources,
        IMenuSyncService menuSync,
        IEntityRealtimeClient realtime,
        INotificationService notifications,
        IAppLogger logger,
        IDialogService dialogs,
        IAppSettingsService appSettings,
        IWindowDisplayService windowDisplay,
        INavigationService navigation,
        IModulePathService modulePaths,
        IEnumerable<IEmbeddedWorkspace> workspaces)
    {
        _service = service;
        _dataSources = dataSources;
        _menuSync = menuSync;
        _realtime = realtime;
        _notifications = notifications;
        _logger = logger;
        _dialogs = dialogs;
        _appSettings = appSettings;
        _windowDisplay = windowDisplay;
        _navigation = navigation;
        _modulePaths = modulePaths;
        // Assigning the backing field directly skips the generated setter, so no PropertyChanged
        // event and no generated On...Changed hook runs during construction.
        _selectedDisplayResolution = NormalizeDisplayResolution(appSettings.DisplayResolution);
        // Takes the first workspace whose Id and HostModuleId both match. The result is null when
        // none matches, and any further matches are ignored.
        _budgetMenuWorkspace = workspaces.FirstOrDefault(x => x.Id == "BudgetMenu" && x.HostModuleId == "MenuAssistant");
        // The print handler is attached only when a matching workspace was found.
        if (_budgetMenuWorkspace is not null)
            _budgetMenuWorkspace.PrintRequested += OnWorkspacePrintRequested;
        // The realtime client's three events feed presence, version and connection handlers for
        // the whole life of this object.
        _realtime.PresenceChanged += OnRealtimePresenceChanged;
        _realtime.VersionChanged += OnRealtimeVersionChanged;
        _realtime.ConnectionStateChanged += OnRealtimeConnectionStateChanged;
        _selectedNavigationItem = NavigationItems[0];
        _selectedMenuLibraryPriceFilterMode = MenuLibraryPriceFilterModes[0];
        // Printers are loaded synchronously before the timers start.
        LoadPrinters();
        // A DispatcherTimer raises Tick on the dispatcher of the thread that created it. Every
        // second this calls SaveDraftIfNeededAsync, and the timer keeps running while that call is
        // awaited.
        _draftTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _draftTimer.Tick += async (_, _) => await SaveDraftIfNeededAsync();
        _draftTimer.Start();
        _syncTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Runs once a minute. It calls RunSyncAsync only when UseCloudDataSource is true and
        // IsSyncInProgress is false, so a tick does not start a run while one already reports
        // being in progress.
        _syncTimer.Tick += async (_, _) =>
        {
            if (UseCloudDataSource && !IsSyncInProgress)
                await RunSyncAsync(true, false);
        };
        _syncTimer.Start();
        // This timer is created but not started here. Because it stops itself on its first tick,
        // each later Start yields at most one notification three seconds afterward.
        _dishNumberingTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _dishNumberingTimer.Tick += (_, _) =>
        {
            _dishNumberingTimer.Stop();
            // Raises PropertyChanged for EditorDishNumberDisplay so bindings read its current
            // value again.
            OnPropertyChanged(nameof(EditorDishNumberDisplay));
        };
        // The load task is discarded, not awaited. The constructor returns at once, and the
        // collections start empty and fill as LoadAsync progresses.
        _ = LoadAsync();
    }
}

/*
 * Drives the embedded budget-menu workspace with three parts: a plan of meal editors for
 * CurrentTeam, the library of saved teams, and menu templates. Each editor carries generated
 * defaults (date, period, location, guests, tables, standard) derived from the team and
 * PlanStartDate by its position, and override flags record which fields differ from them so
 * ApplyTeamDefaults can skip hand edits. Saves group the written editors into days through
 * BuildDays, pass them to IBudgetMenuService, then reload teams with RefreshTeamsAsync. Templates
 * become choice cards that ImportTemplateChoices writes into editors in click order.
 * SelectedMealContent and SelectedMealPreview are raised again whenever the selected editor or any
 * of its properties changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.BudgetMenu.Models;
using TalriVel.Module.BudgetMenu.Services;

namespace TalriVel.Module.BudgetMenu.ViewModels;

/// <summary>
/// 低餐标工作区：排菜（团队计划与各餐）、菜单库、菜单模板三页，由菜单助手内嵌显示。
/// </summary>
public sealed partial class BudgetMenuViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound of a plan; the count box accepts any int, so without it one typed number could
    /// create millions of meal editors.
    /// </summary>
    private const int MaximumMealCount = 60;

    /// <summary>
    /// How the template editor shows the meal separator; saving turns it back into
    /// BudgetMenuTemplate.MealSeparator.
    /// </summary>
    private static readonly string TemplateEditorSeparator =
        Environment.NewLine + BudgetMenuTemplate.MealSeparator.Trim('\n') + Environment.NewLine;

    private readonly IBudgetMenuService _service;
    private readonly INotificationService _notifications;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Set at the start of LoadAsync, before anything can fail, so EnsureLoaded starts at most one
    /// automatic load even when that load throws.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// True while AssignGeneratedDefaults writes generated values; the property handler then skips
    /// its per-field flag refresh and the flags are refreshed once after all fields are written.
    /// </summary>
    private bool _isApplyingValues;

    public BudgetMenuViewModel(IBudgetMenuService service, INotificationService notifications, IDialogService dialogs)
    {
        _service = service;
        _notifications = notifications;
        _dialogs = dialogs;
        // Each option selection starts on the first entry of its list: card view, unmodified-only
        // scope, overwrite import.
        SelectedLibraryViewMode = LibraryViewModeOptions[0];
        SelectedUpdateScope = UpdateScopeOptions[0];
        SelectedTemplateImportMode = TemplateImportModeOptions[0];
        // NewTeam builds a blank team and its generated meals; SetMealCount clamps to at least 1,
        // so MealEditors holds at least one editor after construction.
        NewTeam();
    }

    /// <summary>工作区请求打印，菜单助手显示打印预览。</summary>
    public event EventHandler<WorkspacePrintRequestedEventArgs>? PrintRequested;

    public ObservableCollection<BudgetMenuTeam> Teams { get; } = [];
    public ObservableCollection<BudgetMealEditor> MealEditors { get; } = [];
    public ObservableCollection<BudgetMenuTemplate> Templates { get; } = [];
    public ObservableCollection<BudgetMenuTemplate> TemplateShortcuts { get; } = [];
    public ObservableCollection<BudgetTemplateChoice> TemplateChoices { get; } = [];

    /// <summary>
    /// Choices offered for a meal's period; generated meals only take the first two, alternating by
    /// position.
    /// </summary>
    public IReadOnlyList<string> MealPeriods { get; } = ["中餐", "晚餐", "无"];

    public IReadOnlyList<BudgetLibraryViewModeOption> LibraryViewModeOptions { get; } =
    [
        new(BudgetLibraryViewMode.MealCards, "按餐次"),
        new(BudgetLibraryViewMode.MealPeriodGroups, "按餐别分组")
    ];

    public IReadOnlyList<BudgetUpdateScopeOption> UpdateScopeOptions { get; } =
    [
        new(BudgetUpdateScope.Unmodified, "仅未手动修改的内容"),
        new(BudgetUpdateScope.All, "全部餐次（覆盖手动修改）")
    ];

    public IReadOnlyList<BudgetTemplateImportModeOption> TemplateImportModeOptions { get; } =
    [
        new(BudgetTemplateImportMode.Overwrite, "按点击顺序覆盖前几餐"),
        new(BudgetTemplateImportMode.Append, "追加到计划末尾")
    ];

    /// <summary>0 排菜，1 菜单库，2 菜单模板。</summary>
    [ObservableProperty]
    private int _selectedPageIndex;

    /// <summary>
    /// Replacing the team raises the team-derived properties in OnCurrentTeamChanged;
    /// RefreshTeamsAsync later overwrites its Days with the saved days.
    /// </summary>
    [ObservableProperty]
    private BudgetMenuTeam _currentTeam = new();

    /// <summary>
    /// First day of the plan: generated meals alternate 中餐/晚餐 from this date, two a day.
    /// </summary>
    [ObservableProperty]
    private DateTime _planStartDate = DateTime.Today;

    [ObservableProperty]
    private BudgetMealEditor? _selectedMealEditor;

    [ObservableProperty]
    private BudgetMenuTeam? _selectedLibraryTeam;

    [ObservableProperty]
    private BudgetLibraryViewModeOption _selectedLibraryViewMode;

    [ObservableProperty]
    private BudgetUpdateScopeOption _selectedUpdateScope;

    [ObservableProperty]
    private BudgetTemplateImportModeOption _selectedTemplateImportMode;

    [ObservableProperty]
    private BudgetMenuTemplate? _selectedTemplate;

    [ObservableProperty]
    private string _templateName = string.Empty;

    [ObservableProperty]
    private string _templateText = string.Empty;

    [ObservableProperty]
    private int _templateGuestCount;

    [ObservableProperty]
    private decimal? _templateMealStandard;

    /// <summary>
    /// These read through CurrentTeam, so their changes are raised by hand wherever the team or its
    /// counts change (OnCurrentTeamChanged, SetMealCount, ToggleUndatedPreplan, RefreshTeamsAsync).
    /// </summary>
    public bool IsUndatedPreplan => CurrentTeam.IsUndatedPreplan;

    public int PlannedMealCount => CurrentTeam.PlannedMealCount;

    public string MealProgress => CurrentTeam.MealProgress;

    public bool IsLibraryCardView => SelectedLibraryViewMode.Value == BudgetLibraryViewMode.MealCards;

    public bool IsLibraryGroupView => SelectedLibraryViewMode.Value == BudgetLibraryViewMode.MealPeriodGroups;

    /// <summary>
    /// The selected meal as editor text: header (date, period, location, guests and standard,
    /// tables), a blank line, then the dishes with hot dishes numbered. Setting it parses the text
    /// back (numbers are stripped) into the meal.
    /// </summary>
    public string SelectedMealContent
    {
        get
        {
            if (SelectedMealEditor is null) return string.Empty;
            // The date is left out of the header while the plan is an undated preplan.
            var text = BudgetMealText.ComposeForEditor(ToMeal(SelectedMealEditor), includeDate: !SelectedMealEditor.SuppressUseDate);
            // Without dishes there is no blank line after the header, and numbering would treat
            // the header lines as dishes.
            return string.IsNullOrWhiteSpace(SelectedMealEditor.MenuText) ? text : BudgetMealText.AddEditorNumbers(text);
        }
        set
        {
            // The text is parsed into a fresh copy of the meal and copied back, so only the fields
            // CopyToEditor writes (date, period, location, guests, tables, standard and unit,
            // dishes) take parsed values; notes and escort fields stay as they were.
            if (SelectedMealEditor is null) return;
            var meal = ToMeal(SelectedMealEditor);
            BudgetMealText.Apply(meal, value);
            CopyToEditor(meal, SelectedMealEditor);
        }
    }

    /// <summary>The selected meal as it is printed.</summary>
    public string SelectedMealPreview => SelectedMealEditor is null ? string.Empty : BuildOutputText(SelectedMealEditor);

    /// <summary>工作区页面切换："Scheduling"、"Library"、"Templates"。首次激活时加载数据。</summary>
    public void Activate(string pageId)
    {
        // Any other page id, including an unknown one, opens the scheduling page.
        SelectedPageIndex = pageId switch
        {
            "Library" => 1,
            "Templates" => 2,
            _ => 0
        };
        EnsureLoaded();
    }

    /// <summary>Starts the first load; later loads come from the refresh command and the saves.</summary>
    public void EnsureLoaded()
    {
        if (!_isLoaded)
            LoadCommand.Execute(null);
    }

    /// <summary>
    /// Sets the planned meal count and adds generated meals up to it. Only blank meals beyond the
    /// count are removed, so typing a count digit by digit never drops a written menu.
    /// </summary>
    public void SetMealCount(int mealCount)
    {
        // Typed values outside the range are pulled in: 0 or a negative number gives one meal, 500
        // gives 60.
        var count = Math.Clamp(mealCount, 1, MaximumMealCount);
        CurrentTeam.PlannedMealCount = count;
        // New editors take the current count as their index, so dates keep the two-meals-a-day
        // pattern after existing ones.
        while (MealEditors.Count < count)
            MealEditors.Add(CreateGeneratedEditor(MealEditors.Count));
        // Removal stops at the first trailing editor with a menu, so more editors than the count
        // can remain: count 3 over five editors whose fifth has dishes removes none.
        while (MealEditors.Count > count && string.IsNullOrWhiteSpace(MealEditors[^1].MenuText))
            RemoveEditor(MealEditors[^1]);
        // If the selected editor was removed, or none was selected, the first remaining editor is
        // selected.
        if (SelectedMealEditor is null || !MealEditors.Contains(SelectedMealEditor))
            SelectedMealEditor = MealEditors.FirstOrDefault();
        // PlannedMealCount was set on the team, which does not notify through this view model.
        OnPropertyChanged(nameof(PlannedMealCount));
        OnPropertyChanged(nameof(MealProgress));
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        _isLoaded = true;
        try
        {
            await RefreshTeamsAsync();
            // The template is reselected by id after the list is reloaded; if it no longer exists
            // the selection becomes null and the editor fields are cleared.
            var selectedTemplateId = SelectedTemplate?.Id;
            Replace(Templates, await _service.GetTemplatesAsync());
            SelectedTemplate = Templates.FirstOrDefault(template => template.Id == selectedTemplateId);
            await RefreshTemplateShortcutsAsync();
        }
        catch (Exception ex)
        {
            // Any failure in teams, templates or shortcuts ends the load here with one error
            // notification; items loaded before the failure stay.
            _notifications.Show($"加载低餐标数据失败：{ex.Message}", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private void NewTeam()
    {
        CurrentTeam = new BudgetMenuTeam();
        PlanStartDate = DateTime.Today;
        // ToList copies the editors because RemoveEditor changes MealEditors while it is being
        // walked.
        foreach (var editor in MealEditors.ToList()) RemoveEditor(editor);
        // Regenerates editors for the new team's planned count, all fields taking generated
        // values.
        SetMealCount(CurrentTeam.PlannedMealCount);
        SelectedPageIndex = 0;
    }

    [RelayCommand]
    private void OpenTeam(BudgetMenuTeam? team)
    {
        if (team is null) return;
        CurrentTeam = team;
        // The start date comes from the earliest saved day, so generated dates line up with the
        // saved meals when flags are compared.
        PlanStartDate = team.Days.Count > 0 ? team.Days.Min(day => day.UseDate).Date : DateTime.Today;
        foreach (var editor in MealEditors.ToList()) RemoveEditor(editor);
        // Saved meals are ordered by Sequence and then date, and renumbered 1..n so gaps left by
        // deletions close.
        var meals = team.Days.SelectMany(day => day.Meals).OrderBy(meal => meal.Sequence).ThenBy(meal => meal.UseDate).ToList();
        for (var index = 0; index < meals.Count; index++)
        {
            var editor = CreateEditor(meals[index]);
            editor.Sequence = index + 1;
            // Defaults are generated for each position before the flags are compared, so a saved
            // meal whose date or period differs from its slot counts as hand-edited and an
            // Unmodified-scope apply leaves it.
            SetGeneratedDefaults(editor, index);
            RefreshOverrideFlags(editor);
            MealEditors.Add(editor);
        }

        // Cleared so SetMealCount selects the first editor rather than keeping one from the
        // previous team.
        SelectedMealEditor = null;
        // Max keeps every saved meal even when the team's planned count is lower; the count is
        // still clamped to 60.
        SetMealCount(Math.Max(team.PlannedMealCount, meals.Count));
        SelectedPageIndex = 0;
    }

    [RelayCommand]
    private void ToggleUndatedPreplan()
    {
        CurrentTeam.IsUndatedPreplan = !CurrentTeam.IsUndatedPreplan;
        // Every editor follows the team flag, so the headers drop or restore the date together.
        foreach (var editor in MealEditors) editor.SuppressUseDate = CurrentTeam.IsUndatedPreplan;
        OnPropertyChanged(nameof(IsUndatedPreplan));
        OnPropertyChanged(nameof(SelectedMealContent));
        OnPropertyChanged(nameof(SelectedMealPreview));
    }

    /// <summary>
    /// Regenerates every meal's defaults from the team and the start date, then writes them into
    /// the meals: into untouched fields only, or into all fields when the scope is All.
    /// </summary>
    [RelayCommand]
    private void ApplyTeamDefaults()
    {
        // With the All scope every field is rewritten, hand edits included.
        var overwrite = SelectedUpdateScope.Value == BudgetUpdateScope.All;
        for (var index = 0; index < MealEditors.Count; index++)
        {
            // Defaults are regenerated first so changes to the team or the start date since the
            // last apply are used.
            SetGeneratedDefaults(MealEditors[index], index);
            AssignGeneratedDefaults(MealEditors[index], overwrite);
        }

        _notifications.Show("团队默认值已应用到餐次", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task SaveDayAsync()
    {
        if (SelectedMealEditor is null) return;
        // Saves every editor sharing the selected editor's date, not only the selected meal.
        var date = SelectedMealEditor.UseDate.Date;
        // BuildDays skips editors without dishes, so a null day means no meal on that date has a
        // menu.
        var day = BuildDays(MealEditors.Where(editor => editor.UseDate.Date == date)).FirstOrDefault();
        if (day is null)
        {
            _notifications.Show("当天还没有填写菜单", NotificationLevel.Warning);
            return;
        }

        await _service.SaveDayAsync(CurrentTeam, day);
        // Reloading teams refreshes CurrentTeam.Days, so the next BuildDays reuses the saved day's
        // id for this date.
        await RefreshTeamsAsync();
        _notifications.Show($"{date:M月d日} 的菜单已保存", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task SavePlanAsync()
    {
        // Every written editor is grouped by date into days; editors without dishes are not passed
        // to the service.
        await _service.SavePlanAsync(CurrentTeam, BuildDays(MealEditors));
        await RefreshTeamsAsync();
        _notifications.Show("排菜计划已保存", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task DeleteDayAsync()
    {
        if (SelectedMealEditor is null) return;
        var date = SelectedMealEditor.UseDate.Date;
        if (!_dialogs.Confirm("删除当天", $"确认删除 {date:M月d日} 的全部餐次？", isDangerous: true)) return;
        var editors = MealEditors.Where(editor => editor.UseDate.Date == date).ToList();
        // Ids come both from the editors and from the team's saved days on that date, then are
        // deduplicated, so a saved day is deleted even when no editor carries its id yet.
        var dayIds = editors.Select(editor => editor.DayId)
            .Concat(CurrentTeam.Days.Where(day => day.UseDate.Date == date).Select(day => day.Id))
            .Distinct()
            .ToList();
        foreach (var dayId in dayIds) await _service.DeleteDayAsync(dayId);
        // Editors of that date are removed locally as well, including ones with no saved meal.
        foreach (var editor in editors) RemoveEditor(editor);
        // Sequences are renumbered 1..n after removal so meal numbers stay consecutive.
        RenumberMeals();
        SelectedMealEditor = MealEditors.FirstOrDefault();
        await RefreshTeamsAsync();
    }

    [RelayCommand]
    private async Task DeleteMealAsync(BudgetMealEditor? editor)
    {
        // Called without a parameter, the command acts on the selected editor.
        editor ??= SelectedMealEditor;
        if (editor is null) return;
        if (!_dialogs.Confirm("删除餐次", $"确认删除“{editor.DisplayTitle}”？", isDangerous: true)) return;
        await _service.DeleteMealAsync(editor.Id);
        RemoveEditor(editor);
        RenumberMeals();
        // A new selection is made only if the selected editor was the one removed.
        if (SelectedMealEditor is null || !MealEditors.Contains(SelectedMealEditor))
            SelectedMealEditor = MealEditors.FirstOrDefault();
        await RefreshTeamsAsync();
    }

    [RelayCommand]
    private async Task BackupAsync()
    {
        var path = await _service.BackupAsync();
        // An empty or null path from the service means there is no budget-menu database to back
        // up.
        if (string.IsNullOrEmpty(path))
            _notifications.Show("还没有低餐标数据库，无需备份", NotificationLevel.Warning);
        else
            _notifications.Show($"已备份到 {path}", NotificationLevel.Success);
    }

    /// <summary>
    /// One page per meal that has a menu, in meal order, as shown in the preview.
    /// </summary>
    [RelayCommand]
    private void Print()
    {
        // Only meals with dishes become pages, ordered by meal number; Trim drops the leading
        // space when the team has no name.
        var pages = MealEditors.Where(editor => !string.IsNullOrWhiteSpace(editor.MenuText))
            .OrderBy(editor => editor.Sequence)
            .Select(editor => new WorkspacePrintPage(
                $"{CurrentTeam.Name} {editor.DisplayTitle}".Trim(),
                BuildOutputText(editor),
                editor.Id.ToString()))
            .ToList();
        if (pages.Count == 0)
        {
            _notifications.Show("还没有可打印的菜单", NotificationLevel.Warning);
            return;
        }

        // BudgetMenuWorkspace re-raises this event to its host, which shows the print preview.
        PrintRequested?.Invoke(this, new WorkspacePrintRequestedEventArgs(pages));
    }

    [RelayCommand]
    private async Task DeleteTeamAsync(BudgetMenuTeam? team)
    {
        if (team is null) return;
        if (!_dialogs.Confirm("删除团队", $"确认删除团队“{team.Name}”及其全部排菜？", isDangerous: true)) return;
        await _service.DeleteTeamAsync(team.Id);
        // Deleting the team open in the plan resets the plan to a blank team before the list
        // reloads.
        if (CurrentTeam.Id == team.Id) NewTeam();
        await RefreshTeamsAsync();
        SelectedPageIndex = 1;
    }

    /// <summary>
    /// Setting null makes OnSelectedTemplateChanged clear the editor fields and the choice cards.
    /// </summary>
    [RelayCommand]
    private void NewTemplate() => SelectedTemplate = null;

    /// <summary>
    /// Saves the template editor: the selected template is updated, otherwise a new one is added.
    /// Meals written between separator lines are stored joined by the menu assistant's separator.
    /// </summary>
    [RelayCommand]
    private async Task SaveTemplateAsync()
    {
        if (string.IsNullOrWhiteSpace(TemplateName))
        {
            _notifications.Show("请填写模板名称", NotificationLevel.Warning);
            return;
        }

        // Editing keeps the selected template's id and creation time; with no selection a new id
        // is made and the template is added.
        var template = new BudgetMenuTemplate
        {
            Id = SelectedTemplate?.Id ?? Guid.NewGuid(),
            CreatedAt = SelectedTemplate?.CreatedAt ?? DateTime.Now,
            DisplayName = TemplateName,
            MenuText = BudgetMenuTemplate.JoinMeals(BudgetMenuTemplate.SplitMeals(TemplateText)),
            DefaultGuestCount = TemplateGuestCount,
            DefaultMealStandard = TemplateMealStandard
        };
        await SaveTemplateAndSelectAsync(template);
        _notifications.Show("菜单模板已保存", NotificationLevel.Success);
    }

    /// <summary>
    /// Saves the current plan's written meals as one multi-meal template; each meal keeps its guest
    /// and standard line so the menu assistant reads them per meal.
    /// </summary>
    [RelayCommand]
    private async Task SavePlanAsTemplateAsync()
    {
        // Each written meal becomes template text through BuildTemplateMeal, in meal-number order.
        var meals = MealEditors.Where(editor => !string.IsNullOrWhiteSpace(editor.MenuText))
            .OrderBy(editor => editor.Sequence)
            .Select(BuildTemplateMeal)
            .ToList();
        if (meals.Count == 0)
        {
            _notifications.Show("当前计划还没有填写菜单", NotificationLevel.Warning);
            return;
        }

        // A new template is created each time (a fresh Guid from the default), so saving a plan
        // twice gives two templates.
        await SaveTemplateAndSelectAsync(new BudgetMenuTemplate
        {
            DisplayName = string.IsNullOrWhiteSpace(CurrentTeam.Name) ? "团队菜单模板" : CurrentTeam.Name.Trim(),
            MenuText = BudgetMenuTemplate.JoinMeals(meals),
            DefaultGuestCount = Math.Max(0, CurrentTeam.DefaultGuestCount),
            DefaultMealStandard = CurrentTeam.DefaultMealStandard
        });
        _notifications.Show($"已将 {meals.Count} 餐保存为菜单模板", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task DeleteTemplateAsync(BudgetMenuTemplate? template)
    {
        template ??= SelectedTemplate;
        if (template is null) return;
        if (!_dialogs.Confirm("删除模板", $"确认删除菜单模板“{template.DisplayName}”？", isDangerous: true)) return;
        await _service.DeleteTemplateAsync(template.Id);
        // The editor is cleared only when the deleted template was the selected one.
        if (SelectedTemplate?.Id == template.Id) SelectedTemplate = null;
        Replace(Templates, await _service.GetTemplatesAsync());
        // Shortcuts are rebuilt after the list reloads, so a shortcut to the deleted template
        // disappears from the list.
        await RefreshTemplateShortcutsAsync();
    }

    [RelayCommand]
    private void ToggleTemplateChoice(BudgetTemplateChoice? choice)
    {
        if (choice is null) return;
        choice.IsSelected = !choice.IsSelected;
        // A newly selected card goes after the highest order; after a deselect the remaining
        // selected cards are renumbered 1..n in their order.
        choice.Order = choice.IsSelected ? TemplateChoices.Max(item => item.Order) + 1 : 0;
        if (choice.IsSelected) return;
        var order = 1;
        foreach (var item in TemplateChoices.Where(item => item.IsSelected).OrderBy(item => item.Order).ToList()) item.Order = order++;
    }

    /// <summary>
    /// Writes the selected template meals, in click order, into the plan: over the first meals or
    /// after the last one. A leading "N位 X元/位" line of a template meal sets guests and standard.
    /// </summary>
    [RelayCommand]
    private void ImportTemplateChoices()
    {
        // Cards are taken in click order, which decides the meal each one fills.
        var selected = TemplateChoices.Where(choice => choice.IsSelected).OrderBy(choice => choice.Order).ToList();
        if (selected.Count == 0)
        {
            _notifications.Show("请先点击选择要导入的模板餐次", NotificationLevel.Warning);
            return;
        }

        var append = SelectedTemplateImportMode.Value == BudgetTemplateImportMode.Append;
        // Overwrite fills from the first meal; Append starts after the last editor.
        var start = append ? MealEditors.Count : 0;
        // The user is asked only when overwriting and at least one of the meals about to be filled
        // already has dishes.
        if (!append
            && MealEditors.Take(selected.Count).Any(editor => !string.IsNullOrWhiteSpace(editor.MenuText))
            && !_dialogs.Confirm("覆盖已有菜单", "前几餐已有菜单，确认按选择顺序覆盖？"))
            return;

        // The plan grows to fit, but SetMealCount caps it at 60 and the loop guard then stops:
        // appending 5 cards to 58 meals fills meals 59 and 60 only.
        if (start + selected.Count > MealEditors.Count)
            SetMealCount(start + selected.Count);
        for (var index = 0; index < selected.Count && start + index < MealEditors.Count; index++)
        {
            var editor = MealEditors[start + index];
            var meal = ToMeal(editor);
            // The card's template defaults are set before Apply, so a guests and standard line
            // that Apply reads from the meal text takes precedence over them.
            if (selected[index].GuestCount > 0) meal.GuestCount = selected[index].GuestCount;
            if (selected[index].MealStandard.HasValue) meal.MealStandard = selected[index].MealStandard;
            BudgetMealText.Apply(meal, selected[index].MenuText);
            CopyToEditor(meal, editor);
        }

        // All cards are reset after the import, so the same cards must be clicked again for
        // another import.
        foreach (var choice in TemplateChoices) { choice.IsSelected = false; choice.Order = 0; }
        // Selects the first filled meal; ElementAtOrDefault gives null if the plan had no editor
        // at that position.
        SelectedMealEditor = MealEditors.ElementAtOrDefault(start);
        SelectedPageIndex = 0;
        _notifications.Show($"已按点击顺序导入 {selected.Count} 餐菜单", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task AddTemplateShortcutAsync(BudgetMenuTemplate? template)
    {
        template ??= SelectedTemplate;
        // A template already in the shortcuts is ignored, so the stored list holds no duplicates.
        if (template is null || TemplateShortcuts.Any(item => item.Id == template.Id)) return;
        // The stored list is the current shortcut order with the new id appended at the end.
        await _service.SaveTemplateShortcutIdsAsync(TemplateShortcuts.Select(item => item.Id).Append(template.Id).ToList());
        await RefreshTemplateShortcutsAsync();
    }

    [RelayCommand]
    private async Task RemoveTemplateShortcutAsync(BudgetMenuTemplate? template)
    {
        if (template is null) return;
        await _service.SaveTemplateShortcutIdsAsync(TemplateShortcuts.Where(item => item.Id != template.Id).Select(item => item.Id).ToList());
        await RefreshTemplateShortcutsAsync();
    }

    [RelayCommand]
    private void OpenTemplateShortcut(BudgetMenuTemplate? template)
    {
        if (template is null) return;
        // The instance from Templates is preferred so the selection matches the list item; the
        // passed template is used if it is not in the list.
        SelectedTemplate = Templates.FirstOrDefault(item => item.Id == template.Id) ?? template;
        SelectedPageIndex = 2;
    }

    partial void OnCurrentTeamChanged(BudgetMenuTeam value)
    {
        OnPropertyChanged(nameof(IsUndatedPreplan));
        OnPropertyChanged(nameof(PlannedMealCount));
        OnPropertyChanged(nameof(MealProgress));
    }

    partial void OnSelectedMealEditorChanged(BudgetMealEditor? value)
    {
        OnPropertyChanged(nameof(SelectedMealContent));
        OnPropertyChanged(nameof(SelectedMealPreview));
    }

    partial void OnSelectedLibraryViewModeChanged(BudgetLibraryViewModeOption value)
    {
        OnPropertyChanged(nameof(IsLibraryCardView));
        OnPropertyChanged(nameof(IsLibraryGroupView));
    }

    /// <summary>
    /// Loads the template into the editor fields and lists its meals as choice cards.
    /// </summary>
    partial void OnSelectedTemplateChanged(BudgetMenuTemplate? value)
    {
        TemplateName = value?.DisplayName ?? string.Empty;
        // Meals are shown joined by a readable separator line; Meals is already trimmed and free
        // of blank meals.
        TemplateText = value is null ? string.Empty : string.Join(TemplateEditorSeparator, value.Meals);
        TemplateGuestCount = value?.DefaultGuestCount ?? 0;
        TemplateMealStandard = value?.DefaultMealStandard;
        // Cards are rebuilt on every change, which also discards any click order made on the
        // previous template.
        TemplateChoices.Clear();
        if (value is null) return;
        var meals = value.Meals;
        for (var index = 0; index < meals.Count; index++)
        {
            TemplateChoices.Add(new BudgetTemplateChoice
            {
                Template = value,
                MealIndex = index + 1,
                PackageTitle = $"{(char)('A' + index % 26)}套餐",
                MenuText = meals[index],
                GuestCount = value.DefaultGuestCount,
                MealStandard = value.DefaultMealStandard
            });
        }
    }

    private async Task SaveTemplateAndSelectAsync(BudgetMenuTemplate template)
    {
        await _service.SaveTemplateAsync(template);
        Replace(Templates, await _service.GetTemplatesAsync());
        // Reselecting by id after the reload loads the stored, normalized form back into the
        // editor.
        SelectedTemplate = Templates.FirstOrDefault(item => item.Id == template.Id);
        await RefreshTemplateShortcutsAsync();
    }

    private async Task RefreshTemplateShortcutsAsync()
    {
        var ids = await _service.GetTemplateShortcutIdsAsync();
        var templates = Templates.ToDictionary(template => template.Id);
        // Only ids still present in Templates are kept, in stored order, so this must run after
        // Templates is replaced.
        Replace(TemplateShortcuts, ids.Where(templates.ContainsKey).Select(id => templates[id]));
    }

    /// <summary>
    /// Reloads the team list and the current team's saved days, keeping the meals being edited.
    /// </summary>
    private async Task RefreshTeamsAsync()
    {
        var selectedTeamId = SelectedLibraryTeam?.Id;
        Replace(Teams, await _service.GetTeamsAsync());
        // The library keeps its selected team by id, falling back to the first team when that team
        // is gone.
        SelectedLibraryTeam = Teams.FirstOrDefault(team => team.Id == selectedTeamId) ?? Teams.FirstOrDefault();
        // Only Days is replaced, not the team or the editors, so meals being edited stay; an
        // unsaved team gets an empty list.
        CurrentTeam.Days = Teams.FirstOrDefault(team => team.Id == CurrentTeam.Id)?.Days ?? [];
        // CurrentTeam itself is not reassigned here, so OnCurrentTeamChanged does not raise
        // MealProgress.
        OnPropertyChanged(nameof(MealProgress));
    }

    /// <summary>
    /// Groups the written meals by date into days. A date that is already saved keeps its day id.
    /// </summary>
    private List<BudgetMenuDay> BuildDays(IEnumerable<BudgetMealEditor> editors) =>
        editors.Where(editor => !string.IsNullOrWhiteSpace(editor.MenuText))
            .GroupBy(editor => editor.UseDate.Date)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                // A date already saved for the team keeps that day's id; otherwise the day takes
                // the DayId of its first editor.
                var dayId = CurrentTeam.Days.FirstOrDefault(day => day.UseDate.Date == group.Key)?.Id ?? group.First().DayId;
                // Day-level guests, tables and standard come from the team defaults rather than
                // from the meals; tables are at least 1 and guests at least 0.
                var day = new BudgetMenuDay
                {
                    Id = dayId,
                    TeamId = CurrentTeam.Id,
                    UseDate = group.Key,
                    GuestCount = Math.Max(0, CurrentTeam.DefaultGuestCount),
                    TableCount = Math.Max(1, CurrentTeam.DefaultTableCount),
                    MealStandard = CurrentTeam.DefaultMealStandard
                };
                foreach (var editor in group.OrderBy(editor => editor.Sequence))
                {
                    // The editor's DayId is updated in place, so later saves and DeleteDay find
                    // the day through the editor.
                    editor.DayId = dayId;
                    day.Meals.Add(ToMeal(editor));
                }

                return day;
            })
            .ToList();

    /// <summary>
    /// Printed text of a meal: optional team name and meal number lines, then the display text with
    /// the footer (escort and notes) the meal is saved with.
    /// </summary>
    private string BuildOutputText(BudgetMealEditor editor)
    {
        var team = CurrentTeam;
        var meal = ToMeal(editor);
        // The dishes are combined with the footer built from the meal fields and the team's
        // unified notes, matching the saved text.
        meal.MenuText = BudgetMealText.BuildPersistedMenuText(meal, team.UnifiedNotes);
        var lines = new List<string>();
        if (team.ShowTeamOnOutput && !string.IsNullOrWhiteSpace(team.Name)) lines.Add(team.Name.Trim());
        if (team.ShowMealSequenceOnOutput) lines.Add(meal.DisplayTitle);
        // Standard, date and actual-standard output follow the team switches; the date is shown
        // unless the plan is an undated preplan.
        lines.Add(BudgetMealText.ComposeForDisplay(meal, team.ShowMealStandardOnOutput, !team.IsUndatedPreplan, team.ShowActualMealStandardOnOutput));
        return string.Join(Environment.NewLine, lines);
    }

    private static string BuildTemplateMeal(BudgetMealEditor editor)
    {
        // The "0.##" format drops trailing zeros: 20 guests at 30.50 gives "20位  30.5" followed by
        // the unit label, and 30.00 gives "30".
        var header = editor.MealStandard.HasValue
            ? $"{editor.GuestCount}位  {editor.MealStandard:0.##}{editor.MealStandardUnitLabel}"
            : $"{editor.GuestCount}位";
        // The header line is added only when guests are positive or a standard is set; otherwise
        // the meal is stored as its dishes alone.
        return editor.GuestCount > 0 || editor.MealStandard.HasValue
            ? header + "\n" + editor.MenuText.Trim()
            : editor.MenuText.Trim();
    }

    private BudgetMealEditor CreateGeneratedEditor(int index)
    {
        var editor = new BudgetMealEditor { Sequence = index + 1, SuppressUseDate = CurrentTeam.IsUndatedPreplan };
        SetGeneratedDefaults(editor, index);
        // All fields take generated values, and the handler is attached only afterwards, so this
        // first assignment marks no field as changed.
        AssignGeneratedDefaults(editor, overwrite: true);
        editor.PropertyChanged += OnMealEditorPropertyChanged;
        return editor;
    }

    private BudgetMealEditor CreateEditor(BudgetMeal meal)
    {
        var editor = new BudgetMealEditor
        {
            Id = meal.Id,
            DayId = meal.DayId,
            Sequence = meal.Sequence,
            UseDate = meal.UseDate.Date,
            MealPeriod = meal.MealPeriod,
            DiningLocation = meal.DiningLocation,
            GuestCount = meal.GuestCount,
            TableCount = meal.TableCount,
            MealStandard = meal.MealStandard,
            MealStandardUnit = meal.MealStandardUnit,
            ActualMealStandard = meal.ActualMealStandard,
            // The stored text carries the 司陪/备注 footer; the editor holds the dishes only and
            // the footer is rebuilt from the fields on save.
            MenuText = BudgetMealText.GetPersistedMenuBody(meal.MenuText),
            Notes = meal.Notes,
            EscortDishLines = meal.EscortDishLines,
            EscortLocation = meal.EscortLocation,
            EscortGuestCount = meal.EscortGuestCount,
            SuppressUseDate = CurrentTeam.IsUndatedPreplan
        };
        // The handler is attached after the fields are filled from the saved meal; OpenTeam sets
        // the flags itself after generating defaults.
        editor.PropertyChanged += OnMealEditorPropertyChanged;
        return editor;
    }

    private void RemoveEditor(BudgetMealEditor editor)
    {
        // Unsubscribing stops a removed editor from refreshing flags or raising the selected
        // meal's text.
        editor.PropertyChanged -= OnMealEditorPropertyChanged;
        MealEditors.Remove(editor);
    }

    private void RenumberMeals()
    {
        for (var index = 0; index < MealEditors.Count; index++) MealEditors[index].Sequence = index + 1;
    }

    private void SetGeneratedDefaults(BudgetMealEditor editor, int index)
    {
        // Two meals share each day: indexes 0 and 1 fall on the start date, 2 and 3 on the next
        // day, and so on.
        editor.GeneratedUseDate = PlanStartDate.Date.AddDays(index / 2);
        // Even positions are 中餐 and odd positions 晚餐, so index 3 is the second day's 晚餐.
        editor.GeneratedMealPeriod = index % 2 == 0 ? "中餐" : "晚餐";
        editor.GeneratedDiningLocation = CurrentTeam.DiningLocation ?? string.Empty;
        editor.GeneratedGuestCount = Math.Max(0, CurrentTeam.DefaultGuestCount);
        editor.GeneratedTableCount = Math.Max(1, CurrentTeam.DefaultTableCount);
        editor.GeneratedMealStandard = CurrentTeam.DefaultMealStandard;
    }

    private void AssignGeneratedDefaults(BudgetMealEditor editor, bool overwrite)
    {
        _isApplyingValues = true;
        try
        {
            // Each field is rewritten only when overwriting or when its flag says it was not
            // changed by hand.
            if (overwrite || !editor.UseDateOverridden) editor.UseDate = editor.GeneratedUseDate;
            if (overwrite || !editor.MealPeriodOverridden) editor.MealPeriod = editor.GeneratedMealPeriod;
            if (overwrite || !editor.DiningLocationOverridden) editor.DiningLocation = editor.GeneratedDiningLocation;
            if (overwrite || !editor.GuestCountOverridden) editor.GuestCount = editor.GeneratedGuestCount;
            if (overwrite || !editor.TableCountOverridden) editor.TableCount = editor.GeneratedTableCount;
            if (overwrite || !editor.MealStandardOverridden)
            {
                editor.MealStandard = editor.GeneratedMealStandard;
                // The unit follows the standard, so an untouched standard also takes the team's
                // default unit.
                editor.MealStandardUnit = CurrentTeam.DefaultMealStandardUnit;
            }

            // Escort location and guests are copied only while the team has an escort meal, and
            // into an editor that already has one only when overwriting.
            if (CurrentTeam.HasEscortMeal && (overwrite || !editor.HasEscortMeal))
            {
                editor.EscortLocation = CurrentTeam.EscortLocation;
                editor.EscortGuestCount = CurrentTeam.EscortGuestCount;
            }
        }
        finally
        {
            _isApplyingValues = false;
        }

        // After an overwrite every field equals its generated value, so all six flags become
        // false.
        RefreshOverrideFlags(editor);
    }

    /// <summary>A field counts as manually changed while it differs from its generated value.</summary>
    private static void RefreshOverrideFlags(BudgetMealEditor editor)
    {
        // Dates are compared by day only, so a time of day never marks the date as changed.
        editor.UseDateOverridden = editor.UseDate.Date != editor.GeneratedUseDate.Date;
        editor.MealPeriodOverridden = !string.Equals(editor.MealPeriod, editor.GeneratedMealPeriod, StringComparison.Ordinal);
        editor.DiningLocationOverridden = !string.Equals(editor.DiningLocation, editor.GeneratedDiningLocation, StringComparison.Ordinal);
        editor.GuestCountOverridden = editor.GuestCount != editor.GeneratedGuestCount;
        editor.TableCountOverridden = editor.TableCount != editor.GeneratedTableCount;
        editor.MealStandardOverridden = editor.MealStandard != editor.GeneratedMealStandard;
    }

    private void OnMealEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not BudgetMealEditor editor) return;
        // Only the six fields backed by generated values refresh the flags, and not while
        // generated values are being written.
        if (!_isApplyingValues && e.PropertyName is nameof(BudgetMealEditor.UseDate) or nameof(BudgetMealEditor.MealPeriod)
                or nameof(BudgetMealEditor.DiningLocation) or nameof(BudgetMealEditor.GuestCount)
                or nameof(BudgetMealEditor.TableCount) or nameof(BudgetMealEditor.MealStandard))
            RefreshOverrideFlags(editor);
        // Any property change of the selected editor, dishes included, raises its editor text and
        // preview again.
        if (ReferenceEquals(editor, SelectedMealEditor))
        {
            OnPropertyChanged(nameof(SelectedMealContent));
            OnPropertyChanged(nameof(SelectedMealPreview));
        }
    }

    /// <summary>
    /// A new BudgetMeal is built on each call, so changes made to it reach the editor only through
    /// CopyToEditor.
    /// </summary>
    private static BudgetMeal ToMeal(BudgetMealEditor editor) => new()
    {
        Id = editor.Id,
        DayId = editor.DayId,
        Sequence = editor.Sequence,
        MealPeriod = editor.MealPeriod,
        DiningLocation = editor.DiningLocation,
        GuestCount = editor.GuestCount,
        MealStandard = editor.MealStandard,
        MealStandardUnit = editor.MealStandardUnit,
        ActualMealStandard = editor.ActualMealStandard,
        MenuText = editor.MenuText,
        UseDate = editor.UseDate,
        TableCount = editor.TableCount,
        Notes = editor.Notes,
        EscortDishLines = editor.EscortDishLines,
        EscortGuestCount = editor.EscortGuestCount,
        EscortLocation = editor.EscortLocation
    };

    /// <summary>
    /// Only eight fields are copied back; notes, escort fields and the actual standard are left
    /// unchanged. Each write passes through the property handler, so parsed values that differ from
    /// the generated ones mark those fields as hand-edited.
    /// </summary>
    private static void CopyToEditor(BudgetMeal meal, BudgetMealEditor editor)
    {
        editor.UseDate = meal.UseDate.Date;
        editor.MealPeriod = meal.MealPeriod;
        editor.DiningLocation = meal.DiningLocation;
        editor.GuestCount = meal.GuestCount;
        editor.TableCount = meal.TableCount;
        editor.MealStandard = meal.MealStandard;
        editor.MealStandardUnit = meal.MealStandardUnit;
        editor.MenuText = meal.MenuText;
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        // ToList runs the query before Clear, so values can be a lazy query that reads target
        // itself.
        var items = values.ToList();
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}

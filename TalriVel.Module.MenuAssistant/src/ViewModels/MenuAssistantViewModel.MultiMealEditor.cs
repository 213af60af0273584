/*
 * Handles the multi-meal side of the menu editor. It sets the meal count and builds the list of
 * per-meal plans, with alternating meal periods and dates. It also runs the escort-dish marker
 * dialog, copies the header onto the meals, switches the price unit, and parses pasted menu text
 * into the header and dishes. The flag _isLoadingEditor is shared across these methods: while it
 * is set, customer resets, manual-edit marks and header syncs are skipped. A JSON fingerprint of
 * the header records what was last applied to the meals, and a request counter lets only the
 * newest menu-type recognition take effect.
 */
using System.ComponentModel;
using System.Printing;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Lists at most three other saved menus for the same customer, matched case-insensitively,
    /// with the current menu left out by Id. They are ordered by UseDate descending, and undated
    /// menus count as DateTime.MinValue, so they come after dated ones; ties are broken by
    /// UpdatedAt. A blank name just clears the list.
    /// </summary>
    private async Task LoadPreviousCustomerMenusAsync(string customerName)
    {
        if (string.IsNullOrWhiteSpace(customerName))
        {
            UpdatePreviousMenus([]);
            return;
        }

        var menus = (await _service.GetMenusAsync(false))
            .Where(x => x.Id != Editor.Id && x.CustomerName.Equals(customerName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.UseDate ?? DateTime.MinValue)
            .ThenByDescending(x => x.UpdatedAt)
            .Take(3)
            .ToList();
        UpdatePreviousMenus(menus);
    }

    public void SetMealCount(int mealCount)
    {
        // Clamps to the range 1 to 8, so 0 becomes 1 and 12 becomes 8.
        Editor.MealCount = Math.Clamp(mealCount, 1, 8);
        if (IsMultiMealMode)
        {
            // A user change of the count clears the customer, internal notes and continuity link.
            // During editor loading these come from the saved menu and are kept.
            if (!_isLoadingEditor)
            {
                SelectedCustomer = null;
                Editor.CustomerName = string.Empty;
                Editor.CustomerId = null;
                Editor.CustomerPreference = string.Empty;
                Editor.InternalNotes = string.Empty;
                RefreshMenuTextRemark();
                Editor.ContinuityId = null;
                Editor.ContinuityName = string.Empty;
                SelectedContinuityChoice = null;
                UpdatePreviousMenus([]);
            }

            // Works on a copy and writes back once through Replace. Existing plans keep their
            // values, and when there are none the first plan is seeded from the header and the
            // current MenuText.
            var plans = MultiMealEditors.ToList();
            if (plans.Count == 0)
                plans.Add(new MenuMealPlan
                {
                    MenuId = Editor.Id,
                    MealIndex = 1,
                    MealPeriod = Editor.MealPeriod,
                    RawMenuText = MenuText,
                    UseDate = Editor.UseDate,
                    GuestCount = Editor.GuestCount,
                    TotalPrice = Editor.TotalPrice,
                    EscortLocation = Editor.EscortLocation,
                    EscortGuestCount = Editor.EscortGuestCount
                });
            // Each added plan follows the one before it. "中餐" is followed by "晚餐", and any other
            // period by "中餐"; the date moves forward a day only after "晚餐". Starting from 中餐 on
            // day 1 gives 晚餐 on day 1 and then 中餐 on day 2. A guest count of zero falls back to
            // the header count, and a null price falls back to the header price.
            while (plans.Count < Editor.MealCount)
            {
                var previous = plans[^1];
                var nextPeriod = previous.MealPeriod == "中餐" ? "晚餐" : "中餐";
                var nextDate = previous.UseDate ?? Editor.UseDate;
                if (previous.MealPeriod == "晚餐") nextDate = nextDate?.AddDays(1);
                plans.Add(new MenuMealPlan
                {
                    MenuId = Editor.Id,
                    MealIndex = plans.Count + 1,
                    MealPeriod = nextPeriod,
                    UseDate = nextDate,
                    GuestCount = previous.GuestCount > 0 ? previous.GuestCount : Editor.GuestCount,
                    TotalPrice = previous.TotalPrice ?? Editor.TotalPrice,
                    EscortLocation = previous.EscortLocation,
                    EscortGuestCount = previous.EscortGuestCount
                });
            }
            // Take trims surplus plans when the count drops: four plans with a count of 2 keep the
            // first two.
            Replace(MultiMealEditors, plans.Take(Editor.MealCount));
        }
        else if (MultiMealEditors.Count > 0)
            MenuText = MultiMealEditors[0].RawMenuText;
        OnPropertyChanged(nameof(Editor));
        NotifyEditorModeChanged();
    }

    private void LoadMultiMealEditors()
    {
        // Saved plans are ordered by MealIndex. A plan without its own escort meal inherits the
        // header escort location and count when the header escort is enabled.
        var plans = Editor.MealPlans.OrderBy(x => x.MealIndex).Select(plan =>
        {
            var value = CloneMealPlan(plan);
            if (!value.HasEscortMeal && MultiMealSchedulingRules.IsEscortEnabled(Editor.EscortLocation, Editor.EscortGuestCount))
            {
                value.EscortLocation = Editor.EscortLocation;
                value.EscortGuestCount = Editor.EscortGuestCount;
            }
            // Rebuilds the stored text into the editor form, which combines the dishes with the
            // escort fields and the editor-wide notes.
            value.RawMenuText = BuildMultiMealEditorText(value);
            return value;
        }).ToList();
        Replace(MultiMealEditors, plans);
        // Pads or trims the list to Editor.MealCount. Whether that also clears the customer fields
        // depends on _isLoadingEditor at the time of the call.
        if (IsMultiMealMode) SetMealCount(Editor.MealCount);
        // Records the loaded header as already applied, so it does not show as a pending change.
        CaptureAppliedMultiMealHeader();
    }

    private string BuildMultiMealEditorText(MenuMealPlan meal)
    {
        return MenuTextPresentation.BuildMultiMeal(new MenuRecord
        {
            RawMenuText = meal.RawMenuText,
            HasEscortMeal = meal.HasEscortMeal,
            EscortLocation = meal.EscortLocation,
            EscortGuestCount = meal.EscortGuestCount,
            UnifiedNotes = Editor.UnifiedNotes,
            Notes = Editor.Notes,
            InternalNotes = Editor.InternalNotes
        });
    }

    /// <summary>
    /// Only the six fixed keys change a state, and any other key is ignored. Nothing is marked
    /// while loading, so values filled in by code are not flagged "Manual".
    /// </summary>
    public void MarkHeaderFieldManuallyEdited(string field)
    {
        if (_isLoadingEditor) return;
        switch (field)
        {
            case "date": DateHeaderState = "Manual"; break;
            case "meal": MealPeriodHeaderState = "Manual"; break;
            case "room": RoomHeaderState = "Manual"; break;
            case "table": TableHeaderState = "Manual"; break;
            case "guest": GuestHeaderState = "Manual"; break;
            case "price": PriceHeaderState = "Manual"; break;
        }
    }

    public void UpdateEscortActivation()
    {
        // Derived from the location and guest count each time, so clearing either one can switch
        // the escort meal off.
        Editor.HasEscortMeal = MultiMealSchedulingRules.IsEscortEnabled(Editor.EscortLocation, Editor.EscortGuestCount);
        OnPropertyChanged(nameof(Editor));
    }

    [RelayCommand]
    private void OpenMultiMealEscortMarker(MenuMealPlan? meal)
    {
        // Opens only for a meal that has an escort meal, and only in multi-meal mode.
        if (meal is null || !IsMultiMealMode || !meal.HasEscortMeal)
            return;

        MultiMealEscortMarkerMeal = meal;
        // A line ending in ☆ counts as already selected. The marker and trailing spaces are
        // stripped so it matches the plain dish text used below, and "\r" is removed so CRLF text
        // splits cleanly on "\n".
        var selectedLines = MenuTextPresentation.GetMenuText(meal.RawMenuText)
            .Replace("\r", string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.TrimEnd().EndsWith('☆'))
            .Select(line => line.TrimEnd('☆').TrimEnd())
            .ToHashSet(StringComparer.Ordinal);
        var lines = MenuTextPresentation.GetMenuText(meal.RawMenuText)
            .Replace("\r", string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Choices are rebuilt for each opening. Each choice is subscribed so that toggling it
        // refreshes the selection summary.
        MultiMealEscortDishChoices.Clear();
        foreach (var line in lines)
        {
            var dishLine = line.TrimEnd('☆').TrimEnd();
            if (string.IsNullOrWhiteSpace(dishLine))
                continue;
            var choice = new MenuEscortDishChoice
            {
                DishLine = dishLine,
                IsSelected = selectedLines.Contains(dishLine)
            };
            choice.PropertyChanged += MultiMealEscortDishChoicePropertyChanged;
            MultiMealEscortDishChoices.Add(choice);
        }
        OnPropertyChanged(nameof(MultiMealEscortDishSelectionSummary));
        IsMultiMealEscortMarkerOpen = true;
    }

    [RelayCommand]
    private void CloseMultiMealEscortMarker()
    {
        IsMultiMealEscortMarkerOpen = false;
    }

    [RelayCommand]
    private void SelectAllMultiMealEscortDishes()
    {
        foreach (var choice in MultiMealEscortDishChoices)
            choice.IsSelected = true;
    }

    [RelayCommand]
    private void ClearMultiMealEscortDishSelection()
    {
        foreach (var choice in MultiMealEscortDishChoices)
            choice.IsSelected = false;
    }

    [RelayCommand]
    private void InvertMultiMealEscortDishSelection()
    {
        foreach (var choice in MultiMealEscortDishChoices)
            choice.IsSelected = !choice.IsSelected;
    }

    /// <summary>
    /// Only IsSelected changes refresh the summary; other property changes are ignored.
    /// </summary>
    private void MultiMealEscortDishChoicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MenuEscortDishChoice.IsSelected))
            OnPropertyChanged(nameof(MultiMealEscortDishSelectionSummary));
    }

    [RelayCommand]
    private void SaveMultiMealEscortMarkers()
    {
        // Does nothing when no meal was opened in the marker dialog.
        if (_multiMealEscortMarkerMeal is null)
            return;

        // If the meal no longer has an escort meal, an empty set is passed, so no dish is marked
        // as selected.
        var selectedLines = _multiMealEscortMarkerMeal.HasEscortMeal
            ? MultiMealEscortDishChoices.Where(choice => choice.IsSelected).Select(choice => choice.DishLine).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        var raw = MultiMealSchedulingRules.ApplyEscortMarkers(
            MenuTextPresentation.GetMenuText(_multiMealEscortMarkerMeal.RawMenuText),
            selectedLines,
            _multiMealEscortMarkerMeal.HasEscortMeal);
        // Plans are cloned and the edited one is found by Id; all others pass through unchanged.
        // If no Id matches, the list is still replaced and the dialog closes.
        var plans = MultiMealEditors.Select(CloneMealPlan).ToList();
        var target = plans.FirstOrDefault(plan => plan.Id == _multiMealEscortMarkerMeal.Id);
        if (target is not null)
        {
            target.RawMenuText = raw;
            // Wraps the newly marked dish text with the escort fields and notes, in the same way
            // LoadMultiMealEditors does.
            target.RawMenuText = BuildMultiMealEditorText(target);
        }
        Replace(MultiMealEditors, plans);
        IsMultiMealEscortMarkerOpen = false;
    }

    public void SyncMultiMealDefaultsFromHeader()
    {
        // Copies the header guest count onto every meal, overwriting counts set per meal.
        if (!IsMultiMealMode || _isLoadingEditor)
            return;
        Replace(MultiMealEditors, MultiMealEditors.Select(plan =>
        {
            var value = CloneMealPlan(plan);
            value.GuestCount = Editor.GuestCount;
            return value;
        }));
    }

    public void SyncMultiMealScheduleFromHeader()
    {
        // Reassigns only dates and periods from the header. When the normalized period is blank,
        // every meal gets the header date and "无".
        if (!IsMultiMealMode || _isLoadingEditor || MultiMealEditors.Count == 0)
            return;
        DateTime? date = Editor.UseDate;
        var period = NormalizeMealPeriod(Editor.MealPeriod);
        var plans = MultiMealEditors.Select(CloneMealPlan).ToList();
        if (string.IsNullOrWhiteSpace(period))
        {
            foreach (var value in plans)
            {
                value.UseDate = date;
                value.MealPeriod = "无";
            }
            Replace(MultiMealEditors, plans);
            return;
        }
        // Alternates the same way as SetMealCount. For a header of 晚餐 on the 5th with three meals,
        // the result is 晚餐 on the 5th, then 中餐 and 晚餐 on the 6th.
        for (var i = 0; i < plans.Count; i++)
        {
            var value = plans[i];
            value.UseDate = date;
            value.MealPeriod = period;
            if (period == "晚餐") date = date?.AddDays(1);
            period = period == "中餐" ? "晚餐" : "中餐";
        }
        Replace(MultiMealEditors, plans);
    }

    [RelayCommand]
    private void ApplyMultiMealHeaderToAll()
    {
        if (!IsMultiMealMode) return;
        DateTime? date = Editor.UseDate;
        var period = NormalizeMealPeriod(Editor.MealPeriod);
        if (string.IsNullOrWhiteSpace(period)) period = "无";
        // The lambda advances the captured date and period, so it depends on ToList running it
        // once per plan in order. With "无", every meal gets the same date and period.
        var plans = MultiMealEditors.Select(plan =>
        {
            var value = CloneMealPlan(plan);
            MultiMealSchedulingRules.ApplyHeader(value, Editor, EditorMealPrice, date, period);
            if (period != "无") { if (period == "晚餐") date = date?.AddDays(1); period = period == "中餐" ? "晚餐" : "中餐"; }
            return value;
        }).ToList();
        Replace(MultiMealEditors, plans);
        // Saves the scheduling state and then fingerprints the header, which marks the current
        // header as applied.
        SaveActiveSchedulingState();
        CaptureAppliedMultiMealHeader();
    }

    private string CurrentMultiMealHeaderFingerprint()
    {
        // The anonymous type's property order is fixed, so equal header values always serialize to
        // the same string, and a change in any one field gives a different string.
        var value = new
        {
            Editor.UseDate,
            Editor.MealPeriod,
            Editor.GuestCount,
            Editor.TableCount,
            Editor.PriceMode,
            EditorMealPrice,
            Editor.Location,
            Editor.MenuNumber,
            Editor.EscortLocation,
            Editor.EscortGuestCount,
            Editor.UnifiedNotes,
            Editor.Notes,
            Editor.ActualMealStandard
        };
        return JsonSerializer.Serialize(value);
    }

    private void CaptureAppliedMultiMealHeader()
    {
        _lastAppliedMultiMealHeaderFingerprint = CurrentMultiMealHeaderFingerprint();
    }

    private bool HasUnappliedMultiMealHeaderChanges()
    {
        // Before the first capture the stored fingerprint differs from any JSON string, so changes
        // are reported as pending.
        return !string.Equals(
            _lastAppliedMultiMealHeaderFingerprint,
            CurrentMultiMealHeaderFingerprint(),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Overwrites every state, including any "Manual" mark. Found fields become "Normal" and
    /// missing ones "Warning".
    /// </summary>
    private void SetHeaderStates(bool date, bool meal, bool room, bool table, bool guest, bool price)
    {
        DateHeaderState = date ? "Normal" : "Warning";
        MealPeriodHeaderState = meal ? "Normal" : "Warning";
        RoomHeaderState = room ? "Normal" : "Warning";
        TableHeaderState = table ? "Normal" : "Warning";
        GuestHeaderState = guest ? "Normal" : "Warning";
        PriceHeaderState = price ? "Normal" : "Warning";
    }

    [RelayCommand]
    private void ToggleEditorMealPriceUnit()
    {
        // Going from per-person to total multiplies by guests, so 10 guests at 88 gives 880. With
        // no guests or no per-person price, the old total stays and only the mode switches.
        if (Editor.PriceMode == PriceMode.PerPerson)
        {
            if (Editor.GuestCount > 0 && Editor.PricePerPerson.HasValue)
                Editor.TotalPrice = Editor.GuestCount * Editor.PricePerPerson.Value;
            Editor.PriceMode = PriceMode.Total;
            EditorMealPrice = Editor.TotalPrice;
        }
        else
        {
            // Going from total to per-person divides and rounds to two places, so 1000 for 3
            // guests gives 333.33.
            if (Editor.GuestCount > 0 && Editor.TotalPrice.HasValue)
                Editor.PricePerPerson = Math.Round(Editor.TotalPrice.Value / Editor.GuestCount, 2);
            Editor.PriceMode = PriceMode.PerPerson;
            EditorMealPrice = Editor.PricePerPerson;
        }

        OnPropertyChanged(nameof(EditorMealPriceUnitLabel));
        OnPropertyChanged(nameof(EditorMealPriceHeaderLabel));
        // Updates the header text so it shows the new price unit.
        SyncMenuHeaderFromFields();
    }

    private void NotifyEditorModeChanged()
    {
        OnPropertyChanged(nameof(IsFastFoodMode));
        OnPropertyChanged(nameof(IsMultiMealMode));
    }

    /// <summary>
    /// Falls back to "散客菜单" when no option matches the recognized type.
    /// </summary>
    public string RecognizedMenuTypeName => MenuTypeOptions.FirstOrDefault(x => x.Value == RecognizedMenuType)?.Name ?? "散客菜单";

    [RelayCommand]
    private async Task ParseMenuTextAsync()
    {
        if (string.IsNullOrWhiteSpace(MenuText))
        {
            _notifications.Show("请先粘贴或输入菜单文本。", NotificationLevel.Warning);
            return;
        }

        if (await ApplyMenuTextAsync(MenuText))
            _notifications.Show($"已识别 {EditorDishes.Count(x => !string.IsNullOrWhiteSpace(x.DishName))} 道菜品。", NotificationLevel.Success);
    }

    [RelayCommand]
    private void ReturnToSoftwareCenter()
    {
        _navigation.Navigate("Home");
    }

    [RelayCommand]
    private async Task ApplyPastedMenuTextAsync()
    {
        if (!string.IsNullOrWhiteSpace(MenuText))
            await ApplyMenuTextAsync(MenuText);
    }

    [RelayCommand]
    private async Task PasteAndParseMenuAsync()
    {
        if (!Clipboard.ContainsText())
        {
            _notifications.Show("剪贴板中没有可识别的菜单文字。");
            return;
        }

        var value = Clipboard.GetText();
        // Outside multi-meal mode, the raw clipboard text is also kept as reference text.
        if (!IsMultiMealMode)
            PastedMenuReferenceText = value;
        // Header warnings are suppressed here. If no header is found, the text is still pasted as
        // dishes with the editor numbers removed.
        if (await ApplyMenuTextAsync(value, false))
            _notifications.Show("已拆分表头与菜品。", NotificationLevel.Success);
        else
        {
            MenuText = MenuTextPresentation.RemoveEditorNumbers(value);
            _notifications.Show("已粘贴菜品。", NotificationLevel.Success);
        }
    }

    private static bool HasRecognizableMenuHeader(ParsedMenuText parsed)
    {
        // Any single recognized header field is enough to count as a header.
        return parsed.UseDate is not null
            || !string.IsNullOrWhiteSpace(parsed.MenuNumber)
            || parsed.TableCount is not null
            || parsed.GuestCount is not null
            || parsed.Amount is not null
            || parsed.PerPersonAmount is not null
            || !string.IsNullOrWhiteSpace(parsed.MealPeriod);
    }

    /// <summary>
    /// Parses pasted or typed menu text with the user's header rules, fills the editor header and
    /// dishes from it and returns true; returns false, changing nothing, when no header is found.
    /// </summary>
    private async Task<bool> ApplyMenuTextAsync(string text, bool showHeaderWarning = true)
    {
        var visibleText = MenuTextPresentation.GetMenuText(text);
        // Rules are fetched on every call. They are passed into the parser as supplemental rules
        // and then applied again by the rule engine.
        var rules = await _service.GetMenuRulesAsync();
        var parsed = MenuRuleEngine.Apply(MenuTextParser.Parse(visibleText, supplementalRules: rules), visibleText, rules);
        if (!HasRecognizableMenuHeader(parsed))
        {
            if (showHeaderWarning)
                _notifications.Show("未识别到日期、包厢、人数或餐标等表头信息，请检查菜单文本。", NotificationLevel.Warning);
            return false;
        }

        // Set for the whole update and reset in finally, so an exception cannot leave it set.
        _isApplyingParsedMenu = true;
        try
        {
            // Only fields that were recognized overwrite the editor; the rest keep their earlier
            // values. A per-person amount wins over a total only when IsPerPersonAmount is set.
            if (parsed.UseDate is not null) Editor.UseDate = parsed.UseDate;
            if (!string.IsNullOrWhiteSpace(parsed.MealPeriod)) Editor.MealPeriod = NormalizeMealPeriod(parsed.MealPeriod);
            if (!string.IsNullOrWhiteSpace(parsed.MenuNumber)) Editor.MenuNumber = parsed.MenuNumber.Trim();
            if (parsed.TableCount is { } tableCount) Editor.TableCount = tableCount;
            if (parsed.GuestCount is { } guestCount) Editor.GuestCount = guestCount;
            if (parsed.IsPerPersonAmount && parsed.PerPersonAmount is not null)
            {
                Editor.PriceMode = PriceMode.PerPerson;
                Editor.PricePerPerson = parsed.PerPersonAmount;
            }
            else if (parsed.Amount is not null)
            {
                Editor.PriceMode = PriceMode.Total;
                Editor.TotalPrice = parsed.Amount;
            }
            // Runs only after the mode and amount have both been set.
            RecalculateFromPriceMode();
            Editor.RawHeader = parsed.RawHeader;
            // With _isLoadingEditor set, the header-sync and manual-mark methods return early
            // while these display fields change.
            _isLoadingEditor = true;
            try
            {
                // Zero guests shows as empty text. The price is formatted as "0.##", so 88.50
                // becomes "88.5".
                EditorGuestCountText = Editor.GuestCount > 0 ? Editor.GuestCount.ToString() : string.Empty;
                EditorMealPrice = Editor.PriceMode == PriceMode.PerPerson ? Editor.PricePerPerson : Editor.TotalPrice;
                EditorMealPriceText = EditorMealPrice?.ToString("0.##") ?? string.Empty;
                OnPropertyChanged(nameof(Editor));
                OnPropertyChanged(nameof(EditorHeaderDisplay));
            }
            finally
            {
                _isLoadingEditor = false;
            }
            // A field the parse did not find shows "Warning" even if the editor already held a
            // value for it.
            SetHeaderStates(
                parsed.UseDate is not null,
                !string.IsNullOrWhiteSpace(parsed.MealPeriod),
                !string.IsNullOrWhiteSpace(parsed.MenuNumber),
                parsed.TableCount is not null,
                parsed.GuestCount is not null,
                parsed.Amount is not null || parsed.PerPersonAmount is not null);
            // Replaces all dishes, then normalizes their order, selects the first one and rebuilds
            // MenuText from them.
            Replace(EditorDishes, parsed.Dishes.Select(CloneDish));
            NormalizeDishOrder();
            SelectedDish = EditorDishes.FirstOrDefault();
            SetMenuTextFromEditorDishes();
        }
        finally
        {
            _isApplyingParsedMenu = false;
        }

        OnPropertyChanged(nameof(EditorMealPriceUnitLabel));
        OnPropertyChanged(nameof(EditorMealPriceHeaderLabel));
        // Awaited before returning true, so callers see the menu type already updated.
        await RefreshRecognizedMenuTypeAsync(text);
        return true;
    }

    private async Task RefreshRecognizedMenuTypeAsync(string text)
    {
        // Each call takes a new request number. If another call starts while this one awaits, this
        // result is dropped: if A gets 1 and B gets 2, a late result for A fails the check and is
        // ignored.
        var request = Interlocked.Increment(ref _menuTypeRecognitionRequest);
        var menuType = await _service.RecognizeMenuTypeAsync(MenuTextPresentation.GetMenuText(text));
        if (request != Volatile.Read(ref _menuTypeRecognitionRequest))
            return;

        RecognizedMenuType = menuType;
        Editor.MenuType = menuType;
        SelectedMenuType = menuType;
        OnPropertyChanged(nameof(SelectedMenuType));
        OnPropertyChanged(nameof(Editor));
    }
}

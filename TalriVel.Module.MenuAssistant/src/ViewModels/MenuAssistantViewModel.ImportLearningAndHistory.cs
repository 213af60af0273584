/*
 * Turns the selected import candidates into saved drafts, remembers header corrections as
 * format-learning entries, and records an import history. Each draft gets copied dishes with
 * renumbered order, derived price fields and a name that is unique among existing drafts. After
 * the drafts are saved, one history entry is written and all data is refreshed. Learning entries
 * and history live in observable collections and are persisted as JSON module settings, capped at
 * 200 and 50 items. Learning matches compare trimmed raw titles ordinally.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

/// <summary>导入页面自身的 MVVM 状态；不直接触碰按钮、滚动条等控件。</summary>
public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Keeps the first three items in the order the caller supplies them. The selection becomes the
    /// first of those, or null when the sequence is empty.
    /// </summary>
    private void UpdatePreviousMenus(System.Collections.Generic.IEnumerable<MenuRecord> menus)
    {
        // 宴会工单的“前餐”抽屉只展示最近 3 份历史餐次；不能把全库历史插入界面。
        Replace(PreviousContinuityMenus, menus.Take(3));
        SelectedPreviousMenu = PreviousContinuityMenus.FirstOrDefault();
    }
    /// <summary>用户勾选/取消确认后重算两组可见列表。</summary>
    private void NotifyBanquetCandidateGroups()
    {
        // Nothing is recomputed here; raising change notifications makes bindings re-read the
        // computed group properties.
        OnPropertyChanged(nameof(NormalImportCandidates));
        OnPropertyChanged(nameof(AbnormalImportCandidates));
    }

    private void RefreshDataSourceState()
    {
        // A null last sync time shows the not-yet-synced text instead of a timestamp.
        LastSyncDisplay = _dataSources.LastSyncAt?.ToString("yyyy-MM-dd HH:mm") ?? "尚未同步";
        DataSyncStatus = _dataSources.SyncStatus;
        // Only local mode overwrites the server status; other modes leave its current value
        // untouched.
        if (_dataSources.Mode == MenuDataSourceMode.Local) ServerConnectionStatus = "本地数据库";
    }

    /// <summary>
    /// Passing the source's own id means the copy keeps its identity: the continuity link and
    /// meal-plan ids are preserved. Any other id clears the continuity link and gives every meal
    /// plan a new id, and all meal plans point their MenuId at the given id.
    /// </summary>
    private static MenuRecord CloneMenu(MenuRecord source, Guid id, string name) => new()
    {
        Id = id, Name = name, MenuType = source.MenuType, CustomerName = source.CustomerName,
        CustomerId = source.CustomerId,
        Location = source.Location, GuestCount = source.GuestCount, PriceMode = source.PriceMode,
        TotalPrice = source.TotalPrice, PricePerPerson = source.PricePerPerson,
        ActualMealStandard = source.ActualMealStandard,
        MealCount = source.MealCount, UseDate = source.UseDate, UseTime = source.UseTime,
        Notes = source.Notes, IsTemplate = source.IsTemplate, IsUndatedPreplan = source.IsUndatedPreplan,
        ContinuityId = id == source.Id ? source.ContinuityId : null, ContinuityName = id == source.Id ? source.ContinuityName : string.Empty,
        MenuNumber = source.MenuNumber, TableCount = source.TableCount, MealPeriod = source.MealPeriod,
        RawHeader = source.RawHeader, RawMenuText = EffectiveMenuText(source), CustomerPreference = source.CustomerPreference,
        InternalNotes = source.InternalNotes,
        TeamName = source.TeamName, BookingPerson = source.BookingPerson, UnifiedNotes = source.UnifiedNotes,
        HasEscortMeal = source.HasEscortMeal, EscortLocation = source.EscortLocation, EscortGuestCount = source.EscortGuestCount,
        ShowMealStandardOnOutput = source.ShowMealStandardOnOutput, LastModifiedDeviceId = source.LastModifiedDeviceId,
        LibrarySourceMenuId = source.LibrarySourceMenuId,
        LibraryMealIndex = source.LibraryMealIndex,
        LibrarySetName = source.LibrarySetName,
        LibraryShowTeam = source.LibraryShowTeam,
        LibraryShowMealSequence = source.LibraryShowMealSequence,
        LibraryShowMealStandard = source.LibraryShowMealStandard,
        LibraryShowActualMealStandard = source.LibraryShowActualMealStandard,
        Dishes = [.. source.Dishes.Select(CloneDish)],
        MealPlans = [.. source.MealPlans.Select(x => new MenuMealPlan
        {
            Id = id == source.Id ? x.Id : Guid.NewGuid(), MenuId = id, MealIndex = x.MealIndex, MealPeriod = x.MealPeriod,
            RawMenuText = x.RawMenuText, UseDate = x.UseDate, GuestCount = x.GuestCount, TotalPrice = x.TotalPrice,
            EscortLocation = x.EscortLocation, EscortGuestCount = x.EscortGuestCount
        })],
    };

    /// <summary>
    /// Falls back to a header line plus dish names. Example: blank RawMenuText and RawHeader, Name
    /// "A", dishes B (order 2), C (order 1) and one blank name yield "A", "C", "B" on separate
    /// lines.
    /// </summary>
    private static string EffectiveMenuText(MenuRecord menu) =>
        !string.IsNullOrWhiteSpace(menu.RawMenuText)
            ? menu.RawMenuText
            : string.Join(Environment.NewLine, new[] { string.IsNullOrWhiteSpace(menu.RawHeader) ? menu.Name : menu.RawHeader }
                .Concat(menu.Dishes.Where(x => !string.IsNullOrWhiteSpace(x.DishName)).OrderBy(x => x.SortOrder).Select(x => x.DishName)));

    /// <summary>
    /// Only the listed fields are copied; anything else on the new dish keeps its default value.
    /// </summary>
    private static MenuDish CloneDish(MenuDish d) => new()
    {
        Category = d.Category, DishName = d.DishName, SortOrder = d.SortOrder, Quantity = d.Quantity,
        Unit = d.Unit, Notes = d.Notes, Annotation = d.Annotation
    };

    [RelayCommand]
    private async Task ConfirmEditableImportAsync()
    {
        // Candidates with no dishes are skipped even when checked.
        var selected = ImportCandidates.Where(x => x.IsSelected && x.DishCount > 0).ToList();
        if (selected.Count == 0) { _notifications.Show("没有选中可导入的菜单。", NotificationLevel.Warning); return; }
        // 预读现有草稿名称；新导入菜单与之重名时自动编号。
        var existing = await _service.GetDraftsAsync();
        // The set is shared across the whole loop, so two selected candidates with the same name
        // are also numbered apart.
        var names = existing.Select(x => x.Menu.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var success = 0;
        foreach (var c in selected)
        {
            // The index is taken after blank names are filtered out, so order numbers have no
            // gaps. For example, [X, blank, Y] gives X=1 and Y=2. This also rewrites SortOrder on
            // the candidate's own dish objects before they are cloned.
            var dishes = c.Dishes.Where(x => !string.IsNullOrWhiteSpace(x.DishName)).Select((x, i) =>
            {
                // 正文原始顺序必须先保留。
                x.SortOrder = i + 1;
                return CloneDish(x);
            }).ToList();
            // In Total mode, a price of 1200 with 10 guests gives PricePerPerson 120. In PerPerson
            // mode, 120 with 10 guests gives TotalPrice 1200. Without a positive guest count, the
            // derived side is null. A missing guest count is saved as 0 and a missing table count
            // as 1.
            await _service.SaveDraftAsync(new MenuRecord
            {
                Name = UniqueDraftName(c.Name, names), MenuType = c.MenuType,
                MenuNumber = c.Room, Location = c.Room, GuestCount = c.GuestCount ?? 0,
                TableCount = c.TableCount ?? 1, UseDate = c.UseDate, MealPeriod = c.MealPeriod,
                PriceMode = c.PriceMode, TotalPrice = c.PriceMode == PriceMode.Total ? c.MealPrice : c.GuestCount > 0 ? c.MealPrice * c.GuestCount : null,
                PricePerPerson = c.PriceMode == PriceMode.PerPerson ? c.MealPrice : c.GuestCount > 0 ? c.MealPrice / c.GuestCount : null,
                RawHeader = c.RawTitle, Dishes = dishes,
            });
            // Counts completed saves only; an exception from a save ends the loop before history
            // is written.
            ++success;
        }
        // The whole batch is recorded under the first selected candidate's file name and menu
        // type. The warning count is the number of candidates with non-blank warnings.
        await SaveImportHistoryAsync(selected[0].SourceFileName, selected[0].MenuType.ToString(), success, selected.Count(x => !string.IsNullOrWhiteSpace(x.Warnings)), selected.Any(x => x.WasCorrected));
        await RefreshAllAsync();
        _notifications.Show($"已导入 {success} 份菜单，源文件未被修改。", NotificationLevel.Success);
    }

    /// <summary>新草稿名与已有名称冲突时追加序号。</summary>
    private static string UniqueDraftName(string? proposed, System.Collections.Generic.ISet<string> names)
    {
        // A blank proposal falls back to a timestamped name.
        var baseName = string.IsNullOrWhiteSpace(proposed) ? $"导入菜单-{System.DateTime.Now:yyyyMMdd-HHmm}" : proposed.Trim();
        var candidate = baseName;
        // If "Lunch" and "Lunch 2" are already taken, the result is "Lunch 3".
        for (var i = 2; names.Contains(candidate); i++) candidate = $"{baseName} {i}";
        // The chosen name is added so later calls in the same batch treat it as taken.
        names.Add(candidate);
        return candidate;
    }

    /// <summary>读取保存为 JSON 的设置列表；内容损坏时返回空列表，不影响导入页面打开。</summary>
    private static System.Collections.Generic.IReadOnlyList<T> ReadSettingList<T>(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Array.Empty<T>();
        // JSON that parses to null also yields an empty list.
        try { return JsonSerializer.Deserialize<System.Collections.Generic.List<T>>(value) ?? []; }
        catch { return Array.Empty<T>(); }
    }

    /// <summary>打开导入列表时自动回忆用户以前确认过的清洗结果；当前识别仍可覆盖。</summary>
    private void ApplyKnownFormatLearning(System.Collections.Generic.IReadOnlyList<MenuImportCandidate> candidates)
    {
        foreach (var candidate in candidates)
        {
            // Only the first entry with an exactly equal trimmed title is used, and current values
            // are not overridden. The match flag is also reset to false when nothing matches.
            var match = FormatLearningEntries.FirstOrDefault(x => string.Equals(x.RawText.Trim(), candidate.RawTitle.Trim(), StringComparison.Ordinal));
            candidate.HasLearningMatch = match is not null;
            if (match is not null) candidate.ApplyLearning(match, overrideCurrent: false);
        }
    }

    /// <summary>手动重新应用一条已经保存的学习记录。</summary>
    [RelayCommand]
    private void ApplyFormatLearning(MenuImportCandidate? candidate)
    {
        if (candidate is null) return;
        var match = FormatLearningEntries.FirstOrDefault(x => string.Equals(x.RawText.Trim(), candidate.RawTitle.Trim(), StringComparison.Ordinal));
        // On no match, the candidate stays unchanged and only the validation message is set.
        if (match is null) { FormatLearningValidation = "当前菜单没有找到完全匹配的格式学习记录。"; return; }
        candidate.ApplyLearning(match, overrideCurrent: true);
        candidate.HasLearningMatch = true;
        FormatLearningValidation = $"已应用学习记录：{candidate.RawTitle}；固定解析结果未被覆盖，仅补充缺失字段。";
        // Same notifications as NotifyBanquetCandidateGroups, so the normal and abnormal lists
        // regroup.
        OnPropertyChanged(nameof(NormalImportCandidates));
        OnPropertyChanged(nameof(AbnormalImportCandidates));
    }

    /// <summary>批量回读所有可匹配学习记录。</summary>
    [RelayCommand]
    private void ApplyAllFormatLearning()
    {
        var matched = 0;
        foreach (var candidate in ImportCandidates)
        {
            var match = FormatLearningEntries.FirstOrDefault(x => string.Equals(x.RawText.Trim(), candidate.RawTitle.Trim(), StringComparison.Ordinal));
            if (match is null) continue;
            candidate.ApplyLearning(match, overrideCurrent: true);
            candidate.HasLearningMatch = true;
            matched++;
        }
        // One summary message reports how many candidates matched.
        FormatLearningValidation = matched == 0 ? "当前导入没有可应用的格式学习记录。" : $"已应用 {matched} 条格式学习记录；固定解析结果未被覆盖。";
        OnPropertyChanged(nameof(NormalImportCandidates)); OnPropertyChanged(nameof(AbnormalImportCandidates));
    }

    private async Task SaveFormatLearningAsync(MenuImportCandidate candidate)
    {
        var corrected = MenuDocumentCorrectionService.BuildCorrectedHeader(candidate);
        // Each save creates a fresh entry stamped with the current time and a count of 1.
        var entry = new MenuFormatLearningEntry(candidate.RawTitle, corrected, candidate.SourceKind, candidate.MenuType.ToString(), DateTime.Now, 1);
        // An older entry with the same untrimmed raw title is dropped and the new one is appended
        // last. TakeLast keeps the 200 most recent entries.
        var latest = FormatLearningEntries.Where(x => !string.Equals(x.RawText, entry.RawText, StringComparison.Ordinal)).Concat([entry]).TakeLast(200).ToList();
        Replace(FormatLearningEntries, latest);
        await _service.SetModuleSettingAsync(FormatLearningSettingKey, JsonSerializer.Serialize(latest));
    }

    private async Task SaveImportHistoryAsync(string fileName, string menuType, int success, int warnings, bool corrected)
    {
        // Entries for the same file name imported within the last two seconds are removed before
        // the new one is appended, so an immediate repeat does not create a duplicate. Only the
        // last 50 entries are kept.
        var latest = ImportHistory.Where(x => !(string.Equals(x.FileName, Path.GetFileName(fileName), StringComparison.Ordinal) && (DateTime.Now - x.ImportedAt).TotalSeconds <= 2)).Concat([new MenuImportHistoryEntry(Path.GetFileName(fileName), DateTime.Now, menuType, success, warnings, corrected)]).TakeLast(50).ToList();
        Replace(ImportHistory, latest);
        await _service.SetModuleSettingAsync(ImportHistorySettingKey, JsonSerializer.Serialize(latest));
    }

    private static void Replace<T>(ObservableCollection<T> target, System.Collections.Generic.IEnumerable<T> values)
    {
        // Contents are replaced in place so bound views keep the same collection instance and see
        // the clear and add notifications.
        target.Clear();
        foreach (var value in values) target.Add(value);
    }
}

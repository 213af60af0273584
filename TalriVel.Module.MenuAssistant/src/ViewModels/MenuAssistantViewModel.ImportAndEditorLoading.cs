/*
 * Imports menus from files and loads menus into the editor. Word files are read into
 * ImportCandidates. Other files are read as sheets and passed to
 * BuildEditableImportCandidatesAsync. Previewing the selected sheet first tries a flat dish
 * preview, and if that throws InvalidOperationException it recognizes banquet menus instead.
 * Confirmed imports become new drafts, followed by RefreshAllAsync. Loading the editor clones the
 * menu, matches the customer, then fills dishes, text and multi-meal editors in that order, and
 * the resulting state can be fingerprinted as a version baseline.
 */
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using File = System.IO.File;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    [RelayCommand]
    private async Task ReimportSourceAsync(string? filePath)
    {
        // A null, blank or missing path returns with no notification.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        var extension = Path.GetExtension(filePath);
        // The extension check ignores case, and any other extension, including none, goes to the
        // sheet reader branch.
        if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            var recognized = new WordMenuImportService().Read(filePath)
                .Select(candidate => MenuImportCandidate.From(candidate.Menu, filePath, "Word", candidate.RawText, candidate.PageNumber))
                .ToList();
            ApplyKnownFormatLearning(recognized);
            Replace(ImportCandidates, recognized);
            // A candidate counts as a success when Warnings is blank and as an exception
            // otherwise, so 5 pages with one warned page report 成功 4 and 异常 1.
            ImportSummary = $"重新识别完成：{recognized.Count} 页；成功 {recognized.Count(x => string.IsNullOrWhiteSpace(x.Warnings))}；异常 {recognized.Count(x => !string.IsNullOrWhiteSpace(x.Warnings))}。";
        }
        else
        {
            Replace(ImportSheets, _excelImport.Read(filePath));
            // The first sheet becomes the selection, or null when the reader returned no sheets.
            SelectedImportSheet = ImportSheets.FirstOrDefault();
            await BuildEditableImportCandidatesAsync(filePath);
        }

        // This runs after both branches so the banquet group bindings refresh whichever import
        // path ran.
        NotifyBanquetCandidateGroups();
    }

    [RelayCommand]
    private async Task PreviewImportAsync()
    {
        if (SelectedImportSheet is null)
        {
            return;
        }

        try
        {
            // Dish names from menus fetched with both flag values, plus every catalog name under
            // an empty filter, are passed to Preview as the existing names behind DuplicateCount.
            var knownMenus = await _service.GetMenusAsync(false);
            var existing = knownMenus
                .Concat(await _service.GetMenusAsync(true))
                .SelectMany(x => x.Dishes.Select(d => d.DishName));
            var catalog = await _service.GetDishCatalogAsync("");
            var preview = _excelImport.Preview(SelectedImportSheet, existing.Concat(catalog.Select(x => x.Name)));
            Replace(ImportPreviewRows, preview.Rows);
            // Clearing banquet candidates here, and preview rows in the catch branch, leaves only
            // one kind of preview filled at a time.
            BanquetCandidates.Clear();
            NotifyBanquetCandidateGroups();
            ImportSummary = $"读取 {preview.Rows.Count} 行；有效 {preview.ValidCount}；重复 {preview.DuplicateCount}；已选 {preview.Rows.Count(x => x.IsSelected)}";
        }
        catch (InvalidOperationException)
        {
            // Any InvalidOperationException in the try block reaches this fallback, not only one
            // thrown by Preview, so the sheet is then treated as banquet menus.
            var candidates = BanquetMenuRecognitionService.Recognize(SelectedImportSheet, message =>
                _logger.Log(AppLogLevel.Information, "MenuAssistant", "BanquetRecognition", message));
            Replace(BanquetCandidates, candidates);
            NotifyBanquetCandidateGroups();
            ImportPreviewRows.Clear();
            ImportSummary = $"识别菜单 {candidates.Count} 份；有效 {candidates.Count(x => x.Status == BanquetMenuStatus.Valid)}；菜品 {candidates.Sum(x => x.Dishes.Count)} 道；准备导入 {candidates.Count(x => x.IsSelected)} 份";
        }
    }

    [RelayCommand]
    private async Task ConfirmImportAsync()
    {
        // Only rows that are both selected and Importable are taken, and selected rows with any
        // other status are ignored.
        var dishes = ImportPreviewRows.Where(x => x.IsSelected && x.Status == ImportRowStatus.Importable)
            .Select(x => x.Dish)
            .ToList();
        if (dishes.Count == 0)
        {
            _notifications.Show("没有可导入的有效菜品", NotificationLevel.Warning);
            return;
        }

        if (!_dialogs.Confirm("确认导入", "将创建一份新的菜单草稿，原 Excel 文件不会被修改。是否继续？"))
        {
            return;
        }

        // The name stamps the local time in yyyyMMdd-HHmm form, to the minute.
        var draft = new MenuRecord { Name = $"导入菜单-{DateTime.Now:yyyyMMdd-HHmm}", Dishes = dishes };
        try
        {
            await _service.SaveDraftAsync(draft);
            await RefreshAllAsync();
            _notifications.Show($"已导入 {dishes.Count} 道菜品为新草稿", NotificationLevel.Success);
            // Preview rows are cleared only after the save and refresh succeed, and they stay in
            // place when the catch runs.
            ImportPreviewRows.Clear();
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "ExcelImportSave", ex.Message, ex);
            _notifications.Show("导入保存失败，未写入任何数据", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task ConfirmBanquetImportAsync()
    {
        // Every status except Invalid passes, so a selected candidate that is not Valid is still
        // imported.
        var selected = BanquetCandidates
            .Where(x => x.IsSelected && x.Status != BanquetMenuStatus.Invalid)
            .ToList();
        if (selected.Count == 0)
        {
            _notifications.Show("没有选中可导入的菜单", NotificationLevel.Warning);
            return;
        }

        if (!_dialogs.Confirm("确认批量导入", $"将创建 {selected.Count} 份独立菜单草稿，是否继续？"))
        {
            return;
        }

        // Existing draft names are fetched once before the loop and compared without regard to
        // case.
        var existing = (await _service.GetDraftsAsync()).Select(x => x.Menu.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ok = 0;
        var failed = 0;
        foreach (var candidate in selected)
        {
            // Each save has its own try, so one failed candidate is counted and logged while the
            // loop goes on to the rest.
            try
            {
                var name = UniqueDraftName(candidate.DraftName, existing);
                var notes = $"原始标题：{candidate.RawTitle}\n编号：{candidate.MenuNumber}\n桌数：{candidate.TableCount}\n日期：{candidate.DateText}\n餐别：{candidate.MealType}";
                await _service.SaveDraftAsync(new MenuRecord
                {
                    Name = name,
                    GuestCount = candidate.GuestCount ?? 0,
                    TotalPrice = candidate.Amount,
                    Notes = notes,
                    Dishes = candidate.Dishes.Select(CloneDish).ToList()
                });
                ok++;
            }
            catch (Exception ex)
            {
                failed++;
                _logger.Log(AppLogLevel.Error, "MenuAssistant", "BanquetImportSave", ex.Message, ex);
            }
        }

        // The refresh runs once after the loop, even when every save failed.
        await RefreshAllAsync();
        // The dish total sums all selected candidates, failed ones included, and the level drops
        // to Warning when any save failed.
        _notifications.Show($"批量导入完成：成功 {ok} 份，失败 {failed} 份，菜品 {selected.Sum(x => x.Dishes.Count)} 道", failed == 0 ? NotificationLevel.Success : NotificationLevel.Warning);
    }

    [RelayCommand]
    private void SelectAllImportRows()
    {
        // Only Importable rows are selected, while clearing touches every row.
        foreach (var row in ImportPreviewRows.Where(x => x.Status == ImportRowStatus.Importable))
        {
            row.IsSelected = true;
        }
    }

    [RelayCommand]
    private void ClearImportSelection()
    {
        foreach (var row in ImportPreviewRows)
        {
            row.IsSelected = false;
        }
    }

    [RelayCommand]
    private void SelectAllBanquetMenus()
    {
        // Only Valid candidates are selected, although the banquet confirm also accepts other
        // statuses that are not Invalid.
        foreach (var candidate in BanquetCandidates.Where(x => x.Status == BanquetMenuStatus.Valid))
        {
            candidate.IsSelected = true;
        }
    }

    [RelayCommand]
    private void ClearBanquetSelection()
    {
        foreach (var candidate in BanquetCandidates)
        {
            candidate.IsSelected = false;
        }
    }

    [RelayCommand]
    private void ClearImportPreview()
    {
        ImportSheets.Clear();
        ImportPreviewRows.Clear();
        BanquetCandidates.Clear();
        NotifyBanquetCandidateGroups();
        SelectedImportSheet = null;
        ImportSummary = string.Empty;
    }

    [RelayCommand]
    private async Task BackupAsync()
    {
        await _service.BackupAsync();
        _notifications.Show("菜单数据已备份", NotificationLevel.Success);
    }

    private void RecalculateFromPriceMode()
    {
        // A zero or negative guest count leaves both prices unchanged, which also keeps the
        // division below from dividing by zero.
        if (Editor.GuestCount <= 0)
        {
            return;
        }

        if (Editor.PriceMode == PriceMode.PerPerson && Editor.PricePerPerson.HasValue)
        {
            // For example, 10 guests at 88 per person gives a total of 880.
            Editor.TotalPrice = Editor.GuestCount * Editor.PricePerPerson;
        }
        else if (Editor.PriceMode == PriceMode.Total && Editor.TotalPrice.HasValue)
        {
            // For example, a total of 1000 over 3 guests gives 333.33.
            Editor.PricePerPerson = decimal.Round(Editor.TotalPrice.Value / Editor.GuestCount, 2);
        }
    }

    private void PrepareEditorForDraftSave()
    {
        // In multi-meal mode the top-level dishes are emptied. Otherwise each EditorDishes item
        // has its SortOrder rewritten in place to its list index.
        Editor.Dishes = IsMultiMealMode ? [] : EditorDishes.Select((dish, index) =>
        {
            dish.SortOrder = index;
            return dish;
        }).ToList();
        if (IsMultiMealMode && MultiMealEditors.Count > 0)
        {
            Editor.MealPlans = MultiMealEditors.ToList();
            // The menu's raw text is taken from the first meal plan.
            Editor.RawMenuText = Editor.MealPlans[0].RawMenuText;
            return;
        }

        Editor.RawMenuText = MenuTextPresentation.Build(MenuText, Editor.InternalNotes);
        // A single-meal save clears any meal plans the editor still holds.
        Editor.MealPlans.Clear();
    }

    private string CurrentEditorFingerprint()
    {
        var clone = CloneMenu(Editor, Editor.Id, Editor.Name);
        // The raw text is chosen in the same way as in PrepareEditorForDraftSave.
        clone.RawMenuText = IsMultiMealMode && MultiMealEditors.Count > 0
            ? MultiMealEditors[0].RawMenuText
            : MenuTextPresentation.Build(MenuText, Editor.InternalNotes);
        // Meal plans come from MultiMealEditors whatever the mode, but dishes count only outside
        // multi-meal mode.
        clone.MealPlans = MultiMealEditors.Select(CloneMealPlan).ToList();
        var dishes = IsMultiMealMode ? new ObservableCollection<MenuDish>() : EditorDishes;
        return MenuDraftContentFingerprint.Create(clone, dishes);
    }

    private void ClearEditorVersionBaseline()
    {
        // All four baseline fields are reset together, with the server version set to 0.
        _editorLoadedFingerprint = null;
        _lastDraftFingerprint = null;
        _editorEntityType = null;
        _editorServerVersion = 0;
    }

    private async Task SetEditorVersionBaselineAsync(string entityType)
    {
        // The fingerprint reflects the editor's current state, so this must run after the editor
        // is loaded. The last-draft fingerprint starts out equal to it.
        _editorLoadedFingerprint = CurrentEditorFingerprint();
        _lastDraftFingerprint = _editorLoadedFingerprint;
        _editorEntityType = entityType;
        // The server version is awaited only after both fingerprints and the entity type are set.
        _editorServerVersion = await _menuSync.GetEntityServerVersionAsync(entityType, Editor.Id);
    }

    private void LoadMenuEditor(MenuRecord menu)
    {
        PrepareSchedulingModeForIncoming(menu);

        // Per-menu input state from the previous load is reset before the new menu is cloned.
        _isMultiMealMenuTypeManuallySelected = false;
        _multiMealTableCountInputText = null;
        PastedMenuReferenceText = string.Empty;
        Editor = CloneMenu(menu, menu.Id, menu.Name);
        // For a multi-meal menu with blank UnifiedNotes, Notes is moved into UnifiedNotes and then
        // emptied.
        if (IsMultiMealMenu(Editor) && string.IsNullOrWhiteSpace(Editor.UnifiedNotes) && !string.IsNullOrWhiteSpace(Editor.Notes))
        {
            Editor.UnifiedNotes = Editor.Notes;
            Editor.Notes = string.Empty;
        }

        // _isLoadingEditor is true only while SelectedCustomer is assigned. The customer is
        // matched by Id when CustomerId is set, otherwise by name ignoring case, and is null when
        // nothing matches.
        _isLoadingEditor = true;
        SelectedCustomer = Editor.CustomerId.HasValue
            ? Customers.FirstOrDefault(x => x.Id == Editor.CustomerId)
            : Customers.FirstOrDefault(x => x.Name.Equals(Editor.CustomerName, StringComparison.OrdinalIgnoreCase));
        _isLoadingEditor = false;
        // EditorDishes must be filled before LoadEditorText, which builds MenuText from it.
        Replace(EditorDishes, Editor.Dishes);
        EnsureDishSlots();
        RecognizedMenuType = Editor.MenuType;
        LoadEditorText();
        LoadMultiMealEditors();
        SaveActiveSchedulingState();
    }

    private void LoadEditorText()
    {
        // Blank dish names are skipped, and the rest are joined one per line in SortOrder order.
        MenuText = string.Join(Environment.NewLine, EditorDishes
            .Where(dish => !string.IsNullOrWhiteSpace(dish.DishName))
            .OrderBy(dish => dish.SortOrder)
            .Select(dish => dish.DishName));
        RefreshEditorDiagnostics();
    }

    private static string NormalizeFormalMenuText(string text, MenuRecord menu)
    {
        var content = MenuTextPresentation.GetMenuText(text);
        var parsed = MenuTextParser.Parse(content);
        // When the parser finds a header, the text is rebuilt in formal form from the parsed dish
        // names. Otherwise editor numbers are removed and the text is trimmed.
        if (!string.IsNullOrWhiteSpace(parsed.RawHeader))
        {
            return MenuTextPresentation.BuildFormalText(menu, parsed.Dishes.Select(dish => dish.DishName));
        }
        return MenuTextPresentation.RemoveEditorNumbers(content).Trim();
    }

    [RelayCommand]
    private void SelectLibraryMenu(MenuRecord? menu)
    {
        if (menu is null)
        {
            return;
        }
        // Without Ctrl, every menu is deselected before the toggle, so a plain click always leaves
        // just this menu selected. A Ctrl-click flips only this menu.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            foreach (var item in MenuLibraryRecords)
            {
                item.IsSelected = false;
            }
        }

        menu.IsSelected = !menu.IsSelected;
        RefreshVisibleMenuLibrary();
    }
}

/*
 * Runs the menu assistant's commands for library teams, the recycle bin, teams, the dish catalog
 * and customers. Most commands check their argument, call a service, reload the affected
 * collections and show a notification. Library team commands first get one representative menu
 * through GetLibraryTeamSource. Print and export work on a clone that carries the group's display
 * switches, not on the listed menu. Dish and customer saves follow one sequence: register the edit
 * base version when known, save, reload the sync center, then either open a conflict comparison or
 * close the editor.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;
using TalriVel.UI.Controls;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    /// <summary>
    /// Reads one dashboard snapshot and copies its fields and lists into the bound properties. Save
    /// commands call this right after saving, so BusinessSyncConflicts reflects the server's answer
    /// before they look for conflicts. Business conflicts and categories may be null and become
    /// empty lists; logs and conflicts are passed as they are.
    /// </summary>
    private async Task RefreshSyncCenterAsync()
    {
        var dashboard = await _menuSync.GetSyncDashboardAsync();
        PendingSyncCount = dashboard.PendingCount;
        SyncDeviceName = dashboard.DeviceName;
        DataSyncStatus = dashboard.Status;
        // A null last-sync time shows a fixed not-yet-synced text in place of a timestamp.
        LastSyncDisplay = dashboard.LastSyncAt?.ToString("yyyy-MM-dd HH:mm") ?? "尚未同步";
        Replace(SyncLogs, dashboard.Logs);
        Replace(SyncConflicts, dashboard.Conflicts);
        Replace(BusinessSyncConflicts, dashboard.BusinessConflicts ?? []);
        Replace(BusinessSyncCategories, dashboard.Categories ?? []);
    }
    /// <summary>
    /// Builds the item's text form and puts it on the clipboard. Clipboard failures are logged and
    /// reported to the user, not thrown.
    /// </summary>
    [RelayCommand]
    private void CopyRecycleBinItem(RecycleBinItem item)
    {
        if (item == null) return;
        try
        {
            Clipboard.SetText(MenuClipboardText.Build(item));
            _notifications.Show("菜单内容已复制，可直接 Ctrl+V 粘贴", NotificationLevel.Success);
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "RecycleClipboardCopy", ex.Message, ex);
            _notifications.Show("复制失败，请关闭占用剪贴板的程序后重试", NotificationLevel.Error);
        }
    }

    [RelayCommand] private async Task PermanentlyDeleteRecycleBinItemAsync(RecycleBinItem item)
    {
        // Confirmation is asked only for a non-null item; cancelling returns before any deletion
        // or refresh.
        if (item is null || !_dialogs.Confirm("永久删除", $"将永久删除回收站中的“{item.Name}”，此操作不可撤销。是否继续？")) return;
        await _service.DeleteRecycleBinItemAsync(item.Id);
        await RefreshAllAsync();
    }

    [RelayCommand] private async Task RestoreRecycleBinItemAsync(RecycleBinItem item)
    {
        if (item is null) return;
        await _service.RestoreRecycleBinItemAsync(item.Id);
        await RefreshAllAsync();
        // The name comes from the item passed in, so it is still available after the collections
        // are reloaded.
        _notifications.Show($"已从回收站恢复“{item.Name}”", NotificationLevel.Success);
    }

    [RelayCommand] private async Task ClearRecycleBinAsync()
    {
        if (!_dialogs.Confirm("清空回收站", "将永久删除回收站中的全部菜单和草稿，此操作不可撤销。是否继续？")) return;
        await _service.ClearRecycleBinAsync();
        await RefreshAllAsync();
    }

    /// <summary>
    /// Builds the query from the current search fields, passing null as the seventh argument.
    /// SearchResults is then replaced with whatever the service returns; the fields are not
    /// validated here.
    /// </summary>
    [RelayCommand] private async Task SearchAsync() => Replace(SearchResults, await _service.SearchAsync(new MenuSearchQuery(SearchType, SearchKeyword, SearchGuests, SearchTotal, SearchPerPerson, SearchMeals, null, SearchDish, SearchLocation, SearchDateScope)));
    [RelayCommand] private async Task CopyTeamAsync(TeamMenuGroup? team)
    {
        if (team is null) return;
        // The copy uses the value of TeamCopyStartDate at the moment the command runs.
        await _service.CopyTeamAsync(team.Id, TeamCopyStartDate);
        await RefreshAllAsync();
        _notifications.Show("团队整套菜单已复制", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task EditLibraryTeamAsync(MenuLibraryDateGroup? group)
    {
        // A group for which GetLibraryTeamSource yields no menu ends the command.
        if (GetLibraryTeamSource(group) is not { } menu) return;
        // A sync runs before the source is resolved, so the lookups below see current data.
        await RunSyncAsync(true, false);
        var source = ResolveLibrarySourceMenu(menu);
        var collection = source.IsTemplate ? Templates : Records;
        // Prefers the instance now held in Templates or Records with the same Id. If neither list
        // holds it, the resolved source is used.
        var current = collection.FirstOrDefault(item => item.Id == source.Id) ?? source;
        // Single-meal menus open the details editor; multi-meal menus open the full editor.
        if (!IsMultiMealMenu(current))
        {
            await EditMenuDetailsAsync(current);
            return;
        }
        await OpenFullMenuEditorAsync(current);
    }

    [RelayCommand]
    private async Task CopyLibraryTeamAsync(MenuLibraryDateGroup? group)
    {
        if (GetLibraryTeamSource(group) is { } menu)
            await CopyMenuAsync(menu);
    }

    [RelayCommand]
    private async Task PrintLibraryTeamAsync(MenuLibraryDateGroup? group)
    {
        // The group must also be non-null, because the clone takes its display switches from it.
        if (GetLibraryTeamSource(group) is { } menu && group is not null)
            await PrintMenuAsync(CloneLibraryOutputMenu(menu, group));
    }

    [RelayCommand]
    private void ExportLibraryTeam(MenuLibraryDateGroup? group)
    {
        if (GetLibraryTeamSource(group) is { } menu && group is not null)
            ExportLibraryMenus([CloneLibraryOutputMenu(menu, group)], true);
    }

    [RelayCommand]
    private void ExportLibraryTeamImage(MenuLibraryDateGroup? group)
    {
        if (GetLibraryTeamSource(group) is not { } collectionMenu || group is null) return;

        var menu = CloneLibraryOutputMenu(collectionMenu, group);
        var content = MenuExportService.Build(menu, new MenuExportOptions { Title = menu.Name });
        var columns = content.MenuBody.Split('\u001E');
        if (columns.Length == 0) return;

        var save = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG 图片|*.png",
            FileName = $"{(string.IsNullOrWhiteSpace(group.TeamName) ? "菜单" : group.TeamName)}.png"
        };
        // Cancelling the save dialog exits before anything is rendered.
        if (save.ShowDialog() != true) return;

        try
        {
            // Each column gets 320 pixels, with a minimum total of 640. One or two columns give
            // 640; three give 960.
            var width = Math.Max(640, columns.Length * 320);
            // Lines are counted after carriage returns are removed, and the tallest column sets
            // the height.
            var maxLines = columns.Max(column => column.Replace("\r", string.Empty).Split('\n').Length);
            // Allows 30 pixels per line plus 28 pixels of margin, with a minimum of 420. For
            // example, 20 lines give 628, while 10 lines give 420 instead of 328.
            var height = Math.Max(420, maxLines * 30 + 28);
            var visual = new System.Windows.Media.DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, width, height));
                for (var index = 0; index < columns.Length; index++)
                {
                    // Columns sit side by side at multiples of 320, each framed by a one-pixel
                    // gray border.
                    var x = index * 320;
                    context.DrawRectangle(System.Windows.Media.Brushes.White, new System.Windows.Media.Pen(System.Windows.Media.Brushes.Gray, 1), new Rect(x, 0, 320, height));
                    // Text wraps at 292 pixels, which leaves 14 pixels on each side of the
                    // 320-pixel column. Its height is capped at the image height minus the
                    // 14-pixel top and bottom margins, so wrapped text taller than the line-based
                    // estimate gets trimmed.
                    var text = new System.Windows.Media.FormattedText(
                        columns[index],
                        System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
                        FlowDirection.LeftToRight,
                        new System.Windows.Media.Typeface("Microsoft YaHei"),
                        17,
                        System.Windows.Media.Brushes.Black,
                        1)
                    {
                        MaxTextWidth = 292,
                        MaxTextHeight = height - 28,
                        TextAlignment = TextAlignment.Center
                    };
                    context.DrawText(text, new Point(x + 14, 14));
                }
            }

            // Renders at 96 DPI, so image pixels equal the device-independent units used for the
            // layout.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // File.Create overwrites an existing file. Write errors land in the catch below
            // together with rendering errors.
            using var stream = File.Create(save.FileName);
            encoder.Save(stream);
            _notifications.Show("整套团队菜单图片已导出", NotificationLevel.Success);
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "ExportTeamImage", ex.Message, ex);
            _notifications.Show("图片导出失败", NotificationLevel.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteLibraryTeamAsync(MenuLibraryDateGroup? group)
    {
        if (GetLibraryTeamSource(group) is { } menu)
            await DeleteMenuAsync(menu);
    }

    /// <summary>
    /// The four toggle commands differ only in which group switch they set;
    /// ApplyLibraryDisplayOption does the rest.
    /// </summary>
    [RelayCommand] private void ToggleLibraryTeamDisplay(MenuLibraryDisplayToggleRequest? request) =>
        ApplyLibraryDisplayOption(request, (group, value) => group.ShowTeamOnOutput = value);

    [RelayCommand] private void ToggleLibraryMealSequenceDisplay(MenuLibraryDisplayToggleRequest? request) =>
        ApplyLibraryDisplayOption(request, (group, value) => group.ShowMealSequenceOnOutput = value);

    [RelayCommand] private void ToggleLibraryMealStandardDisplay(MenuLibraryDisplayToggleRequest? request) =>
        ApplyLibraryDisplayOption(request, (group, value) => group.ShowMealStandardOnOutput = value);

    [RelayCommand] private void ToggleLibraryActualMealStandardDisplay(MenuLibraryDisplayToggleRequest? request) =>
        ApplyLibraryDisplayOption(request, (group, value) => group.ShowActualMealStandardOnOutput = value);

    private static void ApplyLibraryDisplayOption(
        MenuLibraryDisplayToggleRequest? request,
        Action<MenuLibraryDateGroup, bool> update)
    {
        // Requests without a date-group target are ignored.
        if (request?.Target is not MenuLibraryDateGroup group)
            return;
        update(group, request.IsChecked);
        // After one switch changes, all four switches are pushed to every menu in every meal of
        // the group, so the menus always match the group.
        ApplyLibraryDisplayOptions(group);
    }

    private static void ApplyLibraryDisplayOptions(MenuLibraryDateGroup group)
    {
        foreach (var menu in group.Meals.SelectMany(x => x.Menus))
        {
            menu.LibraryShowTeam = group.ShowTeamOnOutput;
            menu.LibraryShowMealSequence = group.ShowMealSequenceOnOutput;
            menu.LibraryShowMealStandard = group.ShowMealStandardOnOutput;
            menu.LibraryShowActualMealStandard = group.ShowActualMealStandardOnOutput;
        }
    }

    /// <summary>
    /// The clone keeps the original Id and name. It copies the library source id, meal index and
    /// set name explicitly, and takes the four display switches from the group rather than from the
    /// menu.
    /// </summary>
    private static MenuRecord CloneLibraryOutputMenu(MenuRecord menu, MenuLibraryDateGroup group)
    {
        var clone = CloneMenu(menu, menu.Id, menu.Name);
        clone.LibrarySourceMenuId = menu.LibrarySourceMenuId;
        clone.LibraryMealIndex = menu.LibraryMealIndex;
        clone.LibrarySetName = menu.LibrarySetName;
        clone.LibraryShowTeam = group.ShowTeamOnOutput;
        clone.LibraryShowMealSequence = group.ShowMealSequenceOnOutput;
        clone.LibraryShowMealStandard = group.ShowMealStandardOnOutput;
        clone.LibraryShowActualMealStandard = group.ShowActualMealStandardOnOutput;
        return clone;
    }

    [RelayCommand]
    private async Task CopyPreviousMealAsync(TeamMeal? meal)
    {
        if (meal is null) return;
        // Finds the team that owns the meal by meal Id; a meal that belongs to no loaded team does
        // nothing.
        var team = Teams.FirstOrDefault(t => t.Meals.Any(m => m.Id == meal.Id));
        if (team is null) return;
        try
        {
            await _service.CopyPreviousMealDishesAsync(team.Id, meal.MealIndex);
            await RefreshAllAsync();
            _notifications.Show("已复制上一餐菜品", NotificationLevel.Success);
        }
        catch (InvalidOperationException ex)
        {
            // Service rejections arrive as InvalidOperationException, and their message is shown
            // as a warning. Other exceptions propagate.
            _notifications.Show(ex.Message, NotificationLevel.Warning);
        }
    }

    [RelayCommand]
    private async Task SaveTeamAsync()
    {
        // A team needs a non-blank name and at least one meal; otherwise nothing is saved.
        if (string.IsNullOrWhiteSpace(TeamEditor.TeamName) || TeamEditor.TotalMealCount < 1)
        {
            _notifications.Show("请填写团队名称和至少 1 餐", NotificationLevel.Warning);
            return;
        }
        await _service.SaveTeamAsync(TeamEditor);
        // A fresh team replaces the editor, so the next entry starts empty. Only Teams is
        // reloaded, not every collection.
        TeamEditor = new TeamMenuGroup();
        Replace(Teams, await _service.GetTeamsAsync());
        _notifications.Show("团队菜单已保存", NotificationLevel.Success);
    }

    [RelayCommand] private void OpenDishEditor()
    {
        // Leaves any earlier edit presence without awaiting it, then opens an empty editor for a
        // new dish.
        _ = LeaveEditorPresenceAsync();
        CatalogEditor = new DishCatalogItem();
        IsDishEditorOpen = true;
    }

    [RelayCommand]
    private async Task EditCatalogAsync(DishCatalogItem? dish)
    {
        if (dish is null) return;
        // The editor works on a copy, so the listed dish stays unchanged until a save and reload.
        CatalogEditor = new DishCatalogItem { Id = dish.Id, Name = dish.Name, Category = dish.Category, MainIngredients = dish.MainIngredients, Unit = dish.Unit, Notes = dish.Notes, IsEnabled = dish.IsEnabled };
        IsDishEditorOpen = true;
        // Presence for the dish begins after the editor is already open.
        await BeginFormalEntityEditAsync("dishes", dish.Id, dish.Name);
    }

    [RelayCommand] private async Task CloseDishEditorAsync()
    {
        IsDishEditorOpen = false;
        await LeaveEditorPresenceAsync();
    }

    [RelayCommand]
    private async Task SaveCatalogAsync()
    {
        if (string.IsNullOrWhiteSpace(CatalogEditor.Name)) return;
        try
        {
            // The stored server version is registered as the edit base only when this editor is
            // active for this dish and a version above zero is known.
            if (IsActiveEditor("dishes", CatalogEditor.Id) && _editorServerVersion > 0)
                await _menuSync.UseEntityEditBaseVersionAsync("dishes", CatalogEditor.Id, _editorServerVersion);
            await _service.SaveDishAsync(CatalogEditor);
            await RefreshSyncCenterAsync();
            // If a conflict for this dish appears after saving, the editor and presence stay open
            // and the comparison view opens instead of finishing.
            var conflict = BusinessSyncConflicts.FirstOrDefault(item => item.Category == "dishes" && item.ClientId == CatalogEditor.Id);
            if (conflict is not null)
            {
                SelectedBusinessSyncConflict = conflict;
                IsBusinessSyncConflictComparisonOpen = true;
                _notifications.Show("菜品资料已被其他设备更新，请处理字段差异。", NotificationLevel.Warning);
                return;
            }
            // Presence is left before the editor is cleared and closed, then the catalog and
            // data-source state are refreshed.
            await LeaveEditorPresenceAsync();
            CatalogEditor = new DishCatalogItem();
            IsDishEditorOpen = false;
            await RefreshCatalogAsync();
            RefreshDataSourceState();
            _notifications.Show("菜品已保存", NotificationLevel.Success);
        }
        catch (MenuCloudException ex)
        {
            // Cloud errors refresh the data-source state and show the exception's user message.
            // The editor stays open with its input.
            RefreshDataSourceState();
            _notifications.Show(ex.UserMessage, NotificationLevel.Error);
        }
    }
    [RelayCommand]
    private async Task DeleteCatalogAsync(DishCatalogItem? dish)
    {
        if (dish is null || !_dialogs.Confirm("删除菜品资料", $"确认删除“{dish.Name}”吗？已有菜单中的菜名不会被删除。")) return;
        // The same base-version rule as saving applies before a deletion.
        if (IsActiveEditor("dishes", dish.Id) && _editorServerVersion > 0)
            await _menuSync.UseEntityEditBaseVersionAsync("dishes", dish.Id, _editorServerVersion);
        await _service.DeleteDishAsync(dish.Id);
        await LeaveEditorPresenceAsync();
        IsDishEditorOpen = false;
        CatalogEditor = new DishCatalogItem();
        await RefreshCatalogAsync();
        await RefreshSyncCenterAsync();
    }

    [RelayCommand] private void OpenCustomerEditor()
    {
        _ = LeaveEditorPresenceAsync();
        CustomerEditor = new CustomerPreference();
        IsCustomerEditorOpen = true;
    }

    [RelayCommand] private async Task CloseCustomerEditorAsync()
    {
        IsCustomerEditorOpen = false;
        await LeaveEditorPresenceAsync();
    }

    [RelayCommand] private async Task SaveCustomerAsync()
    {
        if (string.IsNullOrWhiteSpace(CustomerEditor.Name)) return;
        // Follows the dish save sequence, but without a catch for cloud errors, which propagate to
        // the caller.
        if (IsActiveEditor("customers", CustomerEditor.Id) && _editorServerVersion > 0)
            await _menuSync.UseEntityEditBaseVersionAsync("customers", CustomerEditor.Id, _editorServerVersion);
        await _service.SaveCustomerAsync(CustomerEditor, false);
        await RefreshSyncCenterAsync();
        var conflict = BusinessSyncConflicts.FirstOrDefault(item => item.Category == "customers" && item.ClientId == CustomerEditor.Id);
        if (conflict is not null)
        {
            SelectedBusinessSyncConflict = conflict;
            IsBusinessSyncConflictComparisonOpen = true;
            _notifications.Show("顾客资料已被其他设备更新，请处理字段差异。", NotificationLevel.Warning);
            return;
        }
        await LeaveEditorPresenceAsync();
        CustomerEditor = new CustomerPreference();
        IsCustomerEditorOpen = false;
        // Reloads customers with the current search keyword, so the list keeps its filter.
        Replace(Customers, await _service.GetCustomersAsync(CustomerSearchKeyword));
        _notifications.Show("顾客资料已保存", NotificationLevel.Success);
    }

    [RelayCommand] private async Task SearchCustomersAsync()
    {
        // The keyword is captured before the await. Results are applied only if the keyword is
        // still the same, so an older, slower search cannot overwrite a newer one.
        var keyword = CustomerSearchKeyword;
        var results = await _service.GetCustomersAsync(keyword);
        if (string.Equals(keyword, CustomerSearchKeyword, StringComparison.Ordinal))
            Replace(Customers, results);
    }
    /// <summary>
    /// Edits a copy, including UpdatedAt, and opens the editor before presence for the customer
    /// begins.
    /// </summary>
    [RelayCommand] private async Task EditCustomerAsync(CustomerPreference? customer) { if (customer is not null) { CustomerEditor = new CustomerPreference { Id = customer.Id, Name = customer.Name, Preference = customer.Preference, Notes = customer.Notes, UpdatedAt = customer.UpdatedAt }; IsCustomerEditorOpen = true; await BeginFormalEntityEditAsync("customers", customer.Id, customer.Name); } }
    /// <summary>
    /// After deletion, reruns the current search to reload Customers, then clears the editor.
    /// </summary>
    [RelayCommand] private async Task DeleteCustomerAsync(CustomerPreference? customer) { if (customer is null || !_dialogs.Confirm("删除顾客资料", $"将删除“{customer.Name}”的顾客喜好资料，是否继续？")) return; await _service.DeleteCustomerAsync(customer.Id); await SearchCustomersAsync(); CustomerEditor = new CustomerPreference(); }
    /// <summary>
    /// Rule edits start presence under "menu-type-rules", with the rule's Keywords as the label
    /// shown in place of a name.
    /// </summary>
    [RelayCommand] private async Task EditMenuTypeRuleAsync(MenuTypeRule? rule) { if (rule is not null) { MenuTypeRuleEditor = new MenuTypeRule { Id = rule.Id, MenuType = rule.MenuType, Keywords = rule.Keywords, IsEnabled = rule.IsEnabled, Priority = rule.Priority }; await BeginFormalEntityEditAsync("menu-type-rules", rule.Id, rule.Keywords); } }
}

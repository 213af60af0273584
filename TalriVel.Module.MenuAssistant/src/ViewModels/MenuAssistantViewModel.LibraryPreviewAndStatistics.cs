/*
 * Backs the menu library, preview and statistics commands of the menu assistant view model.
 * Library commands set IsSelected on MenuLibraryRecords and then call RefreshVisibleMenuLibrary.
 * Preview commands work on a copy held in PreviewMenu. Menus whose IsMultiMealMenu check passes
 * are sent to the full editor. Statistics are written as tab-separated text for a print page and
 * parsed back from it into a FlowDocument table, so the text writer and the parser must keep the
 * same line layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    [RelayCommand]
    private void SelectLibraryDate(MenuLibraryDateGroup? group)
    {
        if (group is null) return;
        // A team group selects the records that appear in any of its meals. Other groups select by
        // calendar date only, so a 09:00 and a 18:00 record on the same day both match. Two null
        // dates also compare equal, so a group with no date selects the undated records.
        if (group.IsTeamGroup)
        {
            var teamMenus = group.Meals.SelectMany(meal => meal.Menus).ToHashSet();
            foreach (var item in MenuLibraryRecords)
                item.IsSelected = teamMenus.Contains(item);
        }
        else
        {
            foreach (var item in MenuLibraryRecords)
                item.IsSelected = item.UseDate?.Date == group.UseDate?.Date;
        }
        RefreshVisibleMenuLibrary();
    }

    [RelayCommand]
    private void SelectLibraryMeal(MenuLibraryMealGroup? group)
    {
        if (group is null) return;
        // Records are matched by Id rather than by instance, so equal Ids are selected even when
        // the library holds a different object.
        var selectedIds = group.Menus.Select(x => x.Id).ToHashSet();
        foreach (var item in MenuLibraryRecords)
            item.IsSelected = selectedIds.Contains(item.Id);
        RefreshVisibleMenuLibrary();
    }

    [RelayCommand]
    private void OpenMenuPreview(MenuRecord? menu)
    {
        if (menu is null) return;
        var sourceMenu = ResolveLibrarySourceMenu(menu);
        // The preview shows a clone, so edits made in the preview do not touch the library
        // instance until SavePreviewMenuAsync stores them.
        PreviewMenu = CloneMenu(sourceMenu, sourceMenu.Id, sourceMenu.Name);
        IsMenuPreviewEditing = false;
        ShowPreviewDishAnnotations = false;
        IsMenuPreviewOpen = true;
    }

    [RelayCommand]
    private async Task EditMenuDetailsAsync(MenuRecord? menu)
    {
        if (menu is null) return;
        // Syncs before resolving so the editor opens on current data. Among the loaded Templates
        // or Records, the instance with the same Id is preferred, and the resolved menu is the
        // fallback.
        await RunSyncAsync(isAutomatic: true, notify: false);
        var sourceMenu = ResolveLibrarySourceMenu(menu);
        var editableMenu = (sourceMenu.IsTemplate ? Templates : Records).FirstOrDefault(item => item.Id == sourceMenu.Id) ?? sourceMenu;
        if (IsMultiMealMenu(editableMenu))
        {
            await OpenFullMenuEditorAsync(editableMenu);
            return;
        }
        // OpenMenuPreview sets PreviewMenu to a clone, so editing mode then applies to that clone
        // and not to editableMenu.
        OpenMenuPreview(editableMenu);
        await EditPreviewMenuAsync(PreviewMenu);
    }

    [RelayCommand]
    private void CloseMenuPreview()
    {
        IsMenuPreviewOpen = false;
        IsMenuPreviewEditing = false;
        ShowPreviewDishAnnotations = false;
        PreviewMenu = null;
    }

    [RelayCommand]
    private async Task EditPreviewMenuAsync(MenuRecord? menu)
    {
        if (menu is null) return;
        IsMenuPreviewEditing = true;
        await _service.RecordActionAsync(menu.Id, MenuRecentActionType.Edited);
    }

    [RelayCommand]
    private async Task SavePreviewMenuAsync(MenuRecord? menu)
    {
        // A blank name ends the save silently, while an empty body gives a warning below. A
        // multi-meal menu is moved to the full editor instead, so its meals are not reduced to a
        // single text.
        if (menu is null || string.IsNullOrWhiteSpace(menu.Name)) return;
        if (IsMultiMealMenu(menu))
        {
            CloseMenuPreview();
            await OpenFullMenuEditorAsync(menu);
            _notifications.Show("多餐菜单已切换到完整编辑，避免丢失餐次数据", NotificationLevel.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(menu.RawMenuText)) { _notifications.Show("菜单正文不能为空", NotificationLevel.Warning); return; }
        // Once a date is assigned, the menu is no longer treated as an undated preplan.
        if (menu.IsUndatedPreplan && menu.UseDate is not null) menu.IsUndatedPreplan = false;
        // Metadata is read from the text as the user typed it, before the text is normalized and
        // rebuilt with that metadata.
        MenuTextPresentation.ApplyTextMetadata(menu, menu.RawMenuText);
        menu.MealPeriod = NormalizeMealPeriod(menu.MealPeriod);
        menu.RawMenuText = MenuTextPresentation.Build(menu, NormalizeFormalMenuText(menu.RawMenuText, menu));
        await _service.SaveMenuAsync(menu);
        await _service.RecordActionAsync(menu.Id, MenuRecentActionType.Edited);
        await RefreshAllAsync();
        IsMenuPreviewEditing = false;
        // Keeps the preview on the saved instance after RefreshAllAsync, with editing turned off.
        PreviewMenu = menu;
        _notifications.Show("菜单详情已保存", NotificationLevel.Success);
    }

    [RelayCommand]
    private async Task PrintSelectedLibraryMenusAsync()
    {
        var selected = MenuLibraryRecords.Where(x => x.IsSelected).ToList();
        if (selected.Count == 0) { _notifications.Show("请先选择要打印的菜单", NotificationLevel.Information); return; }
        // Every selected menu adds its own pages without annotations, in selection order.
        var pages = selected.SelectMany(menu => BuildPrintPages(menu, includeAnnotations: false)).ToList();
        OpenPrintPreview(pages);
        // Several library rows can share one source menu, so each source Id records a single
        // Printed action.
        foreach (var id in selected.Select(GetLibrarySourceMenuId).Distinct())
            await _service.RecordActionAsync(id, MenuRecentActionType.Printed);
    }

    [RelayCommand]
    private void TogglePreviewDishAnnotations()
    {
        ShowPreviewDishAnnotations = !ShowPreviewDishAnnotations;
    }

    [RelayCommand]
    private void ShowSelectedMenuStatistics()
    {
        var selectedMenus = MenuLibraryRecords.Where(x => x.IsSelected).ToList();
        if (selectedMenus.Count == 0) { _notifications.Show("请先选择要统计的菜单", NotificationLevel.Information); return; }
        var result = MenuSelectionStatisticsService.Build(selectedMenus);
        // The window passes back the rows in its current sort order, so the printout follows the
        // order the user chose.
        var window = new TalriVel.Module.MenuAssistant.Views.MenuStatisticsWindow(result, sortedRows =>
        {
            OpenPrintPreview([new WorkspacePrintPage("菜品统计", BuildStatisticsPrintText(result, sortedRows), "menu-statistics")]);
        });
        // An owner is set only when a main window exists. ShowDialog blocks until the window
        // closes.
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner is not null) window.Owner = owner;
        window.ShowDialog();
    }

    private static string BuildStatisticsPrintText(
        MenuSelectionStatisticsResult result,
        IReadOnlyList<MenuSelectionStatisticsRow> sortedRows)
    {
        // The total adds up every row, not only the sorted rows passed in. Whole numbers are shown
        // with no decimals, and other values are rounded to two places, for example 3.456 becomes
        // 3.46.
        var totalQuantity = result.Rows.Sum(row => row.Quantity);
        var total = totalQuantity == decimal.Truncate(totalQuantity) ? totalQuantity.ToString("0") : totalQuantity.ToString("0.##");
        // The layout is a summary line, a blank line, then a header. ParseStatisticsPrintContent
        // skips exactly these three lines, so adding a line here would shift every parsed row.
        var lines = new List<string>
        {
            $"已选菜单：{result.MenuCount}张    菜品种类：{result.Rows.Count}种    总数量：{total}",
            string.Empty,
            "菜名\t数量\t包厢/人数"
        };
        lines.AddRange(sortedRows.Select(row => $"{row.Name}\t{row.QuantityDisplay}\t{row.SourceDisplay}"));
        return string.Join(Environment.NewLine, lines);
    }

    private static bool IsStatisticsPage(WorkspacePrintPage page)
        => page is not null && page.SourceId?.Contains("statistics", StringComparison.OrdinalIgnoreCase) == true;

    private static (string MenuName, IReadOnlyList<StatisticsPrintPreviewRow> Rows) ParseStatisticsPrintContent(string content)
    {
        // Carriage returns are removed so both CRLF and LF text split cleanly. The first line, the
        // summary, becomes the menu name.
        var lines = (content ?? string.Empty).Replace("\r", string.Empty).Split('\n');
        var menuName = lines.FirstOrDefault() ?? string.Empty;
        // Lines with fewer than three tab-separated fields are dropped. Any fields after the
        // second are joined with spaces, so a source value that itself contains a tab stays in the
        // third column.
        var rows = lines.Skip(3)
            .Select(line => line.Split('\t'))
            .Where(parts => parts.Length >= 3)
            .Select(parts => new StatisticsPrintPreviewRow(parts[0], parts[1], string.Join(" ", parts.Skip(2))))
            .ToList();
        return (menuName, rows);
    }

    private System.Windows.Documents.FlowDocument BuildStatisticsPrintDocument(WorkspacePrintPage page, double pageWidth, double pageHeight)
    {
        var (menuName, rows) = ParseStatisticsPrintContent(page.Content);
        // Body text is capped at 13 points and the title at 18 points, whatever PrintFontSize is.
        // A single infinite column keeps the table at full page width.
        var document = new System.Windows.Documents.FlowDocument
        {
            PagePadding = new Thickness(36),
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
            FontSize = Math.Min(PrintFontSize, 13),
            TextAlignment = TextAlignment.Left
        };

        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(page.Title))
        {
            FontSize = Math.Min(PrintFontSize + 4, 18),
            FontWeight = System.Windows.FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });
        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(menuName))
        {
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var table = new System.Windows.Documents.Table
        {
            CellSpacing = 0,
        };
        // Star widths of 0.48, 0.14 and 0.38 add up to 1, so they are proportions of the usable
        // width.
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(0.48, GridUnitType.Star) });
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(0.14, GridUnitType.Star) });
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(0.38, GridUnitType.Star) });

        var rowGroup = new System.Windows.Documents.TableRowGroup();
        rowGroup.Rows.Add(CreateStatisticsPrintRow("菜名", "数量", "包厢/人数", isHeader: true));
        foreach (var row in rows)
            rowGroup.Rows.Add(CreateStatisticsPrintRow(row.Name, row.Quantity, row.Source, isHeader: false));
        table.RowGroups.Add(rowGroup);
        document.Blocks.Add(table);
        return document;
    }

    private static double MeasureLongestPrintLine(IReadOnlyList<string> lines, System.Windows.Media.FontFamily fontFamily, double fontSize, int roomIndex)
    {
        // lineIndex counts only the non-blank lines left after filtering, so roomIndex must use
        // that same numbering. The line at roomIndex is measured bold and 2 points larger.
        var widths = lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select((line, lineIndex) =>
        {
            var isRoom = lineIndex == roomIndex;
            var typeface = new System.Windows.Media.Typeface(fontFamily, System.Windows.FontStyles.Normal, isRoom ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
            var formatted = new System.Windows.Media.FormattedText(line, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, typeface, isRoom ? fontSize + 2 : fontSize, System.Windows.Media.Brushes.Black, 1);
            return formatted.WidthIncludingTrailingWhitespace;
        });
        // The result is never below 40. No lines, or only short lines, give 40.
        return Math.Max(40, widths.DefaultIfEmpty(40).Max());
    }

    private static System.Windows.Documents.TableRow CreateStatisticsPrintRow(string name, string quantity, string source, bool isHeader)
    {
        // The header is told apart only by bold weight. All three cells share the same border and
        // padding.
        var row = new System.Windows.Documents.TableRow { FontWeight = isHeader ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal };
        foreach (var value in new[] { name, quantity, source })
        {
            row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(value))
            {
                Margin = new Thickness(2)
            })
            {
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4)
            });
        }
        return row;
    }

    private void UpdateMenuLibrary(IReadOnlyList<MenuRecord> menus)
    {
        // Stores the full source list first, because the visible list is rebuilt from it.
        _librarySource = menus;
        RefreshVisibleMenuLibrary();
    }

    private void UpdateRecycleBinGroups(IReadOnlyList<RecycleBinItem> items)
    {
        // Items are grouped by calendar day, newest day first, and within each day by meal period
        // in ascending order.
        var groups = items.GroupBy(x => x.DisplayDate.Date).OrderByDescending(x => x.Key)
            .Select(date => new RecycleBinDateGroup(date.Key, date.GroupBy(x => x.MealPeriod).OrderBy(x => x.Key)
                .Select(meal => new RecycleBinMealGroup(meal.Key, meal.ToList())).ToList())).ToList();
        Replace(RecycleBinGroups, groups);
    }
}

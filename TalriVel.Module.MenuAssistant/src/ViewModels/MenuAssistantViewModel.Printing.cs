/*
 * Prepares menus and other content for printing, along with a few menu-type-rule commands.
 * BuildPrintPages turns a menu into WorkspacePrintPage items. OpenPrintPreview stores these in
 * _rawPrintPages, and RefreshPrintPreviewPagination splits them into PrintPreviewPages: ordinary
 * pages by estimated wrapped line counts, statistics pages by 20 rows. BuildPrintDocument renders
 * a menu or plain text into a FlowDocument. With AutoFitPrintToA4 on, it shrinks the margin, then
 * the line spacing, then the font size until the page count drops to one or every minimum is
 * reached. Printer names are read on a worker thread and applied through the dispatcher. The
 * return tab and navigation key are captured before the preview opens so ReturnFromPrint can go
 * back.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Printing;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Media;
using TalriVel.Core;
using TalriVel.Module.MenuAssistant.Models;
using TalriVel.Module.MenuAssistant.Services;

namespace TalriVel.Module.MenuAssistant.ViewModels;

public sealed partial class MenuAssistantViewModel : ObservableObject
{
    #region Menu Type Rule Commands
    /// <summary>
    /// Saves the rule in the editor, but when a sync conflict for this rule shows up afterwards, it
    /// opens the comparison and keeps the editor contents instead of resetting them.
    /// </summary>
    [RelayCommand]
    private async Task SaveMenuTypeRuleAsync()
    {
        // A rule with blank keywords is silently not saved.
        if (string.IsNullOrWhiteSpace(MenuTypeRuleEditor.Keywords)) { return; }
        // When this rule is the active shared editor and a server version was loaded, that version
        // is registered as the edit's base version before the save.
        if (IsActiveEditor("menu-type-rules", MenuTypeRuleEditor.Id) && _editorServerVersion > 0)
        {
            await _menuSync.UseEntityEditBaseVersionAsync("menu-type-rules", MenuTypeRuleEditor.Id, _editorServerVersion);
        }
        await _service.SaveMenuTypeRuleAsync(MenuTypeRuleEditor);
        // The refresh must come before the conflict lookup, because BusinessSyncConflicts is read
        // straight afterwards.
        await RefreshSyncCenterAsync();
        var conflict = BusinessSyncConflicts.FirstOrDefault(item => item.Category == "menu-type-rules" && item.ClientId == MenuTypeRuleEditor.Id);
        if (conflict is not null)
        {
            SelectedBusinessSyncConflict = conflict;
            IsBusinessSyncConflictComparisonOpen = true;
            _notifications.Show("菜单类型规则已被其他设备更新，请处理字段差异。", NotificationLevel.Warning);
            return;
        }
        // Presence is left, the editor cleared and the list reloaded only when no conflict was
        // found.
        await LeaveEditorPresenceAsync();
        MenuTypeRuleEditor = new MenuTypeRule();
        Replace(MenuTypeRules, await _service.GetMenuTypeRulesAsync());
    }

    [RelayCommand]
    private async Task DeleteMenuTypeRuleAsync(MenuTypeRule? rule)
    {
        // A null rule or a declined confirmation returns without deleting anything.
        if (rule is null || !_dialogs.Confirm("删除菜单类型规则", "将删除所选识别规则，是否继续？")) { return; }
        await _service.DeleteMenuTypeRuleAsync(rule.Id);
        Replace(MenuTypeRules, await _service.GetMenuTypeRulesAsync());
    }

    [RelayCommand]
    private async Task PrintTodayAsync()
    {
        // Takes the first record whose UseDate falls on today's date; records without a UseDate
        // never match.
        var menu = Records.FirstOrDefault(x => x.UseDate?.Date == DateTime.Today);
        if (menu is null)
        {
            _notifications.Show("今天没有可打印的菜单", NotificationLevel.Information);
            return;
        }

        await PrintMenuAsync(menu);
    }

    [RelayCommand]
    private async Task PrintMenuAsync(MenuRecord? menu)
    {
        if (menu is null) { return; }
        // Annotations are included only when this exact instance is the previewed menu and
        // annotations are shown there; ReferenceEquals means an equal copy does not count.
        OpenPrintPreview(BuildPrintPages(menu, ReferenceEquals(menu, PreviewMenu) && ShowPreviewDishAnnotations));
        // The print action is recorded against the library source id after the preview has opened.
        await _service.RecordActionAsync(GetLibrarySourceMenuId(menu), MenuRecentActionType.Printed);
    }

    [RelayCommand]
    private void SetPrintCopies1()
    {
        // Each preset clears CustomPrintCopiesText so a stale custom value does not sit beside the
        // preset count.
        PrintCopies = 1;
        CustomPrintCopiesText = string.Empty;
    }

    [RelayCommand]
    private void SetPrintCopies3()
    {
        PrintCopies = 3;
        CustomPrintCopiesText = string.Empty;
    }

    [RelayCommand]
    private void SetPrintCopies6()
    {
        PrintCopies = 6;
        CustomPrintCopiesText = string.Empty;
    }

    [RelayCommand]
    private void SetPrintPreviewZoom50() => PrintPreviewZoomPercent = 50;

    [RelayCommand]
    private void SetPrintPreviewZoom100() => PrintPreviewZoomPercent = 100;

    private void LoadPrinters()
    {
        // Not awaited; LoadPrintersAsync catches and logs its own exceptions.
        _ = LoadPrintersAsync();
    }

    private async Task LoadPrintersAsync()
    {
        try
        {
            // The print server query runs on the thread pool, and the server is disposed inside
            // that work.
            var result = await Task.Run(() =>
            {
                using var server = new LocalPrintServer();
                var names = server.GetPrintQueues()
                    .Select(queue => queue.Name)
                    .OrderBy(name => name)
                    .ToList();
                // Uses the default queue, else the first name alphabetically, else an empty string
                // when no printers exist.
                var selected = server.DefaultPrintQueue?.Name ?? names.FirstOrDefault() ?? string.Empty;
                return (names, selected);
            });

            var dispatcher = Application.Current?.Dispatcher;
            // With no application dispatcher, or when already on the UI thread, the list is
            // applied directly.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                ApplyPrinterList(result.names, result.selected);
                return;
            }

            await dispatcher.InvokeAsync(() => ApplyPrinterList(result.names, result.selected));
        }
        catch (Exception ex)
        {
            _logger.Log(AppLogLevel.Error, "MenuAssistant", "LoadPrinters", "读取打印机列表失败", ex);
        }
    }

    private void ApplyPrinterList(List<string> names, string selected)
    {
        Replace(AvailablePrinters, names);
        // A printer already chosen is kept while it is still installed.
        if (string.IsNullOrWhiteSpace(SelectedPrinterName) || !names.Contains(SelectedPrinterName))
            SelectedPrinterName = selected;
    }

    /// <summary>
    /// Forces synchronous pagination, using the document's own page size when both dimensions are
    /// finite, and returns the resulting page count.
    /// </summary>
    private static int GetPageCount(FlowDocument document)
    {
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        if (double.IsFinite(document.PageWidth) && double.IsFinite(document.PageHeight))
            paginator.PageSize = new Size(document.PageWidth, document.PageHeight);
        paginator.ComputePageCount();
        return paginator.PageCount;
    }

    /// <summary>
    /// Menu variant: starts at a 48 margin with the user's font size and spacing, and rebuilds the
    /// whole document on every shrinking step.
    /// </summary>
    private FlowDocument BuildPrintDocument(MenuRecord menu, double pageWidth, double pageHeight)
    {
        var pageMargin = 48.0;
        var fontSize = PrintFontSize;
        var lineSpacing = PrintLineSpacing;
        var document = CreatePrintDocument(menu, pageWidth, pageHeight, pageMargin, fontSize, lineSpacing);
        if (!AutoFitPrintToA4) { return document; }

        // The margin drops by 4 per pass and is clamped at the minimum: 48, 44, 40, 36, 32, then
        // the minimum.
        while (GetPageCount(document) > 1 && pageMargin > 28.346456692913385)
        {
            pageMargin = Math.Max(28.346456692913385, pageMargin - 4);
            document = CreatePrintDocument(menu, pageWidth, pageHeight, pageMargin, fontSize, lineSpacing);
        }

        while (GetPageCount(document) > 1 && lineSpacing > 0.75)
        {
            // Rounding to two decimals keeps repeated 0.05 steps from drifting, so spacing 1.0
            // goes 0.95, 0.9, 0.85, 0.8, 0.75 and stops exactly at the floor.
            lineSpacing = Math.Max(0.75, Math.Round(lineSpacing - 0.05, 2));
            document = CreatePrintDocument(menu, pageWidth, pageHeight, pageMargin, fontSize, lineSpacing);
        }

        // The font shrinks one point per pass down to 8. If the font already starts at 8 or below,
        // this loop is skipped and the document may stay longer than one page.
        while (GetPageCount(document) > 1 && fontSize > 8)
        {
            fontSize -= 1;
            document = CreatePrintDocument(menu, pageWidth, pageHeight, pageMargin, fontSize, lineSpacing);
        }

        return document;
    }

    /// <summary>
    /// Text variant: scales the margin, its step, the font size and the font floor by the page's
    /// size relative to 630 by 891, but not the minimum margin. Example: a 945 by 1336.5 page gives
    /// scale 1.5, margin 72, font 12 becomes 18, and the floor becomes 12.
    /// </summary>
    private FlowDocument BuildPrintDocument(string content, double pageWidth, double pageHeight)
    {
        var scale = Math.Min(pageWidth / 630.0, pageHeight / 891.0);
        // A zero, negative or non-finite page size falls back to scale 1.
        if (!double.IsFinite(scale) || scale <= 0) { scale = 1; }
        var pageMargin = 48.0 * scale;
        var minimumPageMargin = 28.346456692913385;
        var fontSize = PrintFontSize * scale;
        var minimumFontSize = 8.0 * scale;
        var lineSpacing = PrintLineSpacing;
        var document = CreatePrintDocument(content, pageWidth, pageHeight, pageMargin, fontSize, lineSpacing);
        if (!AutoFitPrintToA4) { return document; }

        while (GetPageCount(document) > 1 && pageMargin > minimumPageMargin)
        {
            pageMargin = Math.Max(minimumPageMargin, pageMargin - 4 * scale);
            document = CreatePrintDocument(content, pageWidth, pageHeight, pageMargin, fontSize, lineSpacing);
        }

        while (GetPageCount(document) > 1 && lineSpacing > 0.75)
        {
            lineSpacing = Math.Max(0.75, Math.Round(lineSpacing - 0.05, 2));
            document = CreatePrintDocument(content, pageWidth, pageHeight, pageMargin, fontSize, lineSpacing);
        }

        while (GetPageCount(document) > 1 && fontSize > minimumFontSize)
        {
            // The font steps down by one scaled unit, so at scale 1.5 it goes 18, 16.5, 15 and so
            // on.
            fontSize -= scale;
            document = CreatePrintDocument(content, pageWidth, pageHeight, pageMargin, fontSize, lineSpacing);
        }

        return document;
    }

    /// <summary>
    /// Builds one centered paragraph per line. The last line of a detected header gets a gray
    /// bottom rule and is inset from both sides so the rule spans only the width of the longest
    /// line.
    /// </summary>
    private static FlowDocument CreatePrintDocument(string content, double pageWidth, double pageHeight, double pageMargin, double fontSize, double lineSpacing)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(pageMargin),
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = fontSize,
            TextAlignment = TextAlignment.Center
        };

        // CRLF and lone CR are normalized to LF so that each line break yields exactly one
        // paragraph; null content becomes a single empty line.
        var lines = (content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        var headerEndIndex = GetPrintHeaderEndIndex(lines);
        var longestLineWidth = MeasureLongestPrintLine(lines, document.FontFamily, fontSize, headerEndIndex >= 1 ? 1 : -1);
        var availableWidth = Math.Max(0, pageWidth - pageMargin * 2);
        // Each side gets half of the width left over after the longest line. For example,
        // available 534 and longest 300 give 117 per side; a line wider than the available width
        // gives 0.
        var horizontalMargin = Math.Max(0, (availableWidth - Math.Min(availableWidth, longestLineWidth)) / 2);
        for (var index = 0; index < lines.Count; index++)
        {
            var isMealHeading = headerEndIndex >= 0 && index <= headerEndIndex && index == 1 && headerEndIndex >= 2;
            // Empty lines become paragraphs without a run, so blank lines still occupy a row.
            document.Blocks.Add(new Paragraph(string.IsNullOrEmpty(lines[index]) ? null : new Run(lines[index]))
            {
                Margin = index == headerEndIndex ? new Thickness(horizontalMargin, 0, horizontalMargin, 6) : new Thickness(0),
                LineHeight = fontSize * 1.25 * lineSpacing,
                TextAlignment = TextAlignment.Center,
                FontWeight = isMealHeading ? FontWeights.Bold : FontWeights.Normal,
                FontSize = isMealHeading ? fontSize + 2 : fontSize,
                BorderBrush = index == headerEndIndex ? Brushes.Gray : null,
                BorderThickness = index == headerEndIndex ? new Thickness(0, 0, 0, 1) : new Thickness(0),
                Padding = index == headerEndIndex ? new Thickness(0, 0, 0, 6) : new Thickness(0)
            });
        }

        return document;
    }

    private static int GetPrintHeaderEndIndex(IReadOnlyList<string> lines)
    {
        var headerEnd = -1;
        var headerScanEnd = Math.Min(5, lines.Count);
        for (var index = 0; index < headerScanEnd; index++)
        {
            var line = lines[index].Trim();
            if (string.IsNullOrWhiteSpace(line)) { continue; }
            if (!IsPrintHeaderLine(line) && !(index == 1 && headerEnd == 0)) { break; }
            headerEnd = index;
        }

        return headerEnd;
    }

    /// <summary>
    /// A line counts as header when it holds a month/day date, is a bare number of three or more
    /// digits, has a count followed by a guest or table unit, has a yuan amount, or contains a
    /// meal-period word.
    /// </summary>
    private static bool IsPrintHeaderLine(string line)
    {
        return Regex.IsMatch(line, @"\d{1,2}\s*(?:月|[./-])\s*\d{1,2}") ||
               Regex.IsMatch(line, @"^\s*\d{3,}\s*$") ||
               Regex.IsMatch(line, @"\d+\s*(?:位|人|桌)") ||
               Regex.IsMatch(line, @"[\d,]+(?:\.\d+)?\s*元") ||
               line.Contains("早餐", StringComparison.Ordinal) ||
               line.Contains("中餐", StringComparison.Ordinal) ||
               line.Contains("午餐", StringComparison.Ordinal) ||
               line.Contains("晚餐", StringComparison.Ordinal) ||
               line.Contains("夜宵", StringComparison.Ordinal);
    }

    private static FlowDocument CreatePrintDocument(MenuRecord menu, double pageWidth, double pageHeight, double pageMargin, double fontSize, double lineSpacing)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(pageMargin),
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            ColumnWidth = double.PositiveInfinity,
            FontSize = fontSize,
            TextAlignment = TextAlignment.Center
        };

        var lines = MenuTextPresentation.RemoveEditorNumbers(MenuTextPresentation.BuildDisplayText(menu))
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .ToList();
        var locationHeading = !string.IsNullOrWhiteSpace(menu.MenuNumber) ? menu.MenuNumber.Trim() : menu.Location.Trim();
        var mealHeadingIndex = lines.Count >= 3 && Regex.IsMatch(lines[0], @"\d{1,2}月\d{1,2}日") && !string.IsNullOrWhiteSpace(lines[1]) && Regex.IsMatch(lines[2], @"\d+\s*位")
            ? 1
            : -1;
        var headerEndIndex = mealHeadingIndex < 0
            ? -1
            : lines.Count > 3 && Regex.IsMatch(lines[3].Trim(), @"^\d+\s*桌$") ? 3 : 2;
        var longestLineWidth = MeasureLongestPrintLine(lines, document.FontFamily, fontSize, mealHeadingIndex);
        var availableWidth = Math.Max(0, pageWidth - pageMargin * 2);
        var horizontalMargin = Math.Max(0, (availableWidth - Math.Min(availableWidth, longestLineWidth)) / 2);
        for (var index = 0; index < lines.Count; index++)
        {
            var lineText = lines[index];
            var isMealHeading = index == mealHeadingIndex || (index == 1 && !string.IsNullOrWhiteSpace(locationHeading) && lineText.Trim() == locationHeading);
            document.Blocks.Add(new Paragraph(string.IsNullOrEmpty(lineText) ? null : new Run(lineText))
            {
                Margin = index == headerEndIndex ? new Thickness(horizontalMargin, 0, horizontalMargin, 6) : new Thickness(0),
                LineHeight = fontSize * 1.25 * lineSpacing,
                TextAlignment = TextAlignment.Center,
                FontWeight = isMealHeading ? FontWeights.Bold : FontWeights.Normal,
                FontSize = isMealHeading ? fontSize + 2 : fontSize,
                BorderBrush = index == headerEndIndex ? Brushes.Gray : null,
                BorderThickness = index == headerEndIndex ? new Thickness(0, 0, 0, 1) : new Thickness(0),
                Padding = index == headerEndIndex ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 0, 0)
            });
        }

        return document;
    }

    /// <summary>
    /// A multi-meal menu with plans yields one page per plan in MealIndex order, each keyed by the
    /// plan id. A multi-meal library card yields a single combined page. Any other menu yields one
    /// page, optionally with an annotation appendix.
    /// </summary>
    private IReadOnlyList<WorkspacePrintPage> BuildPrintPages(MenuRecord menu, bool includeAnnotations = false)
    {
        if (menu.MealCount > 1 && menu.MealPlans.Count > 0)
        {
            return menu.MealPlans
                .OrderBy(x => x.MealIndex)
                .Select(x => new WorkspacePrintPage(
                    $"{menu.Name} 第{x.MealIndex}餐 {x.MealPeriod}",
                    MenuTextPresentation.RemoveEditorNumbers(MenuTextPresentation.BuildMultiMealDisplayText(menu, x)),
                    x.Id.ToString()))
                .ToList();
        }

        if (menu.IsMultiMealLibraryCard)
        {
            return
            [
                new WorkspacePrintPage(menu.Name, MenuTextPresentation.RemoveEditorNumbers(MenuTextPresentation.BuildMultiMealDisplayText(menu)), menu.Id.ToString())
            ];
        }

        var computerText = MenuTextPresentation.RemoveEditorNumbers(MenuTextPresentation.BuildDisplayText(menu));
        // The appendix is a blank line, a heading, then one name-and-annotation line per annotated
        // dish, ordered by SortOrder.
        if (includeAnnotations && menu.HasDishAnnotation)
        {
            computerText = computerText.TrimEnd()
                + Environment.NewLine + Environment.NewLine
                + "菜品标注" + Environment.NewLine
                + string.Join(Environment.NewLine, menu.Dishes
                    .Where(dish => !string.IsNullOrWhiteSpace(dish.Annotation))
                    .OrderBy(dish => dish.SortOrder)
                    .Select(dish => dish.DishName + "    " + dish.Annotation));
        }

        return
        [
            new WorkspacePrintPage(menu.Name, computerText, menu.Id.ToString())
        ];
    }

    /// <summary>
    /// With auto-fit on, the text stays one page because the document shrinks to fit. Otherwise
    /// lines per page are estimated as 760 divided by font size times spacing, with floors of 8 and
    /// 0.75 and at least 12 lines; for example, font 14 and spacing 1.5 give 760 / 21, which is 36.
    /// </summary>
    private IReadOnlyList<WorkspacePrintPage> PaginatePrintPage(string title, string text, string sourceId)
    {
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        if (AutoFitPrintToA4)
        {
            return [new WorkspacePrintPage(title, normalized, sourceId)];
        }
        var linesPerPage = Math.Max(12, (int)Math.Floor(760 / Math.Max(8, PrintFontSize * Math.Max(0.75, PrintLineSpacing))));
        var wrapped = normalized.Split('\n')
            .SelectMany(line => line.Length <= 26
                ? [line]
                : Enumerable.Range(0, (line.Length + 25) / 26)
                    .Select(i => line.Substring(i * 26, Math.Min(26, line.Length - i * 26))))
            .ToList();
        // Text that fits is kept unwrapped. Split pages are joined from the wrapped chunks and get
        // a page-number suffix on the title and ":n" on the source id.
        if (wrapped.Count <= linesPerPage) { return [new WorkspacePrintPage(title, normalized, sourceId)]; }
        var result = new List<WorkspacePrintPage>();
        for (var offset = 0; offset < wrapped.Count; offset += linesPerPage)
        {
            var pageText = string.Join(Environment.NewLine, wrapped.Skip(offset).Take(linesPerPage));
            var pageNumber = result.Count + 1;
            result.Add(new WorkspacePrintPage($"{title}（第{pageNumber}页）", pageText, $"{sourceId}:{pageNumber}"));
        }
        return result;
    }

    private void OnWorkspacePrintRequested(object? sender, WorkspacePrintRequestedEventArgs e)
    {
        OpenPrintPreview(e.Pages);
    }

    /// <summary>
    /// Return state must be captured before the tab switch, because capturing is skipped once tab 8
    /// is selected. The page index is reset after the refresh.
    /// </summary>
    private void OpenPrintPreview(IEnumerable<WorkspacePrintPage> pages)
    {
        CapturePrintReturnState();
        _rawPrintPages = pages.ToList();
        RefreshPrintPreviewPagination();
        PrintPreviewPageIndex = 0;
        SelectedTabIndex = 8;
    }

    private void CapturePrintReturnState()
    {
        // Reopening while already on tab 8 keeps the earlier return target instead of pointing the
        // return at the preview itself.
        if (SelectedTabIndex == 8) { return; }
        _printReturnTabIndex = SelectedTabIndex;
        // When the current item is the Print entry, the last non-print key is used instead.
        _printReturnNavigationKey = SelectedNavigationItem?.Key == "Print"
            ? _lastNonPrintNavigationKey
            : SelectedNavigationItem?.Key ?? _lastNonPrintNavigationKey;
    }

    [RelayCommand]
    private void ReturnFromPrint()
    {
        // Navigating by item is preferred; the stored tab index is used only when the key matches
        // no item.
        var returnItem = NavigationItems.FirstOrDefault(item => item.Key == _printReturnNavigationKey);
        if (returnItem is not null)
        {
            SelectedNavigationItem = returnItem;
            return;
        }
        SelectedTabIndex = _printReturnTabIndex;
    }

    private void RefreshPrintPreviewPagination()
    {
        // Pages without a SourceId use their title as the base id for split pages.
        Replace(PrintPreviewPages, _rawPrintPages.SelectMany(page => IsStatisticsPage(page)
            ? PaginateStatisticsPrintPage(page)
            : PaginatePrintPage(page.Title, page.Content, page.SourceId ?? page.Title)));
        // Keeps the index in range after the page count changes; an empty list gives 0.
        PrintPreviewPageIndex = Math.Clamp(PrintPreviewPageIndex, 0, Math.Max(0, PrintPreviewPages.Count - 1));
        NotifyPrintPreviewChanged();
    }

    /// <summary>
    /// Splits statistics rows into pages of 20, each repeating the summary, a blank line and a
    /// tab-separated column header; 20 or fewer rows return the page unchanged. For example, 45
    /// rows give 3 pages of 20, 20 and 5.
    /// </summary>
    private static IReadOnlyList<WorkspacePrintPage> PaginateStatisticsPrintPage(WorkspacePrintPage page)
    {
        var (summary, rows) = ParseStatisticsPrintContent(page.Content);
        const int rowsPerPage = 20;
        if (rows.Count <= rowsPerPage) { return [page]; }
        var pageCount = (int)Math.Ceiling(rows.Count / (double)rowsPerPage);
        var result = new List<WorkspacePrintPage>(pageCount);
        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            var pageRows = rows.Skip(pageIndex * rowsPerPage).Take(rowsPerPage);
            var lines = new List<string> { summary, string.Empty, "菜名\t数量\t包厢/人数" };
            lines.AddRange(pageRows.Select(row => $"{row.Name}\t{row.Quantity}\t{row.Source}"));
            result.Add(new WorkspacePrintPage($"{page.Title}（第{pageIndex + 1}页）", string.Join(Environment.NewLine, lines), $"{page.SourceId ?? "statistics"}:page-{pageIndex + 1}"));
        }

        return result;
    }

    /// <summary>
    /// These properties are derived from the page list and index, so change notifications for them
    /// are raised here explicitly.
    /// </summary>
    private void NotifyPrintPreviewChanged()
    {
        OnPropertyChanged(nameof(CurrentPrintPreviewPage));
        OnPropertyChanged(nameof(PrintPreviewPageLabel));
        OnPropertyChanged(nameof(IsStatisticsPrintPreviewPage));
        OnPropertyChanged(nameof(CurrentStatisticsPrintSummary));
        OnPropertyChanged(nameof(CurrentStatisticsPrintRows));
    }

    [RelayCommand]
    private void PreviousPrintPreviewPage()
    {
        // Stops at the first page.
        if (PrintPreviewPageIndex > 0) { PrintPreviewPageIndex--; }
    }
    #endregion
}

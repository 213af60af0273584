/*
 * Splits a Word file into one banquet-menu candidate per page. A .docx that is a zip package is
 * parsed directly from word/document.xml: paragraph and table-cell text is gathered into page
 * buckets, which are split at section properties, page-break-before markers, hard page breaks and
 * last-rendered page breaks. Any other .docx is opened through Microsoft Word over COM, which
 * repaginates the document and returns each page's text range. Either way, each page's lines pass
 * through FindTitleLineCount and BuildCandidate, which lean on BanquetMenuRecognitionService.
 * MergeContinuationPages then folds a short page with no header into the menu before it, and the
 * optional diagnostic callback receives progress messages.
 */
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using System.Linq;
using System.Runtime.InteropServices;
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed class WordMenuImportService
{
    /// <summary>
    /// Throws for any extension other than .doc or .docx, and also rejects .doc, so only .docx goes
    /// on to be read.
    /// </summary>
    public IReadOnlyList<WordMenuCandidate> Read(string filePath, Action<string>? diagnostic = null)
    {
        var extension = Path.GetExtension(filePath);
        if (!extension.Equals(".doc", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("请选择有效的 Word 文件（.doc 或 .docx）。");
        }

        if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("暂不支持 .doc 格式，请先另存为 .docx 后再导入。");
        }

        // A .docx whose first bytes are not a zip signature cannot be parsed as XML here, so Word
        // itself has to paginate it.
        if (!IsOpenXmlPackage(filePath))
        {
            return ReadWithWordPagination(filePath, diagnostic);
        }

        diagnostic?.Invoke("打开 Word 文件");
        // The ReadWrite and Delete sharing flags let the file be opened even while another process
        // holds it open for writing.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var entry = archive.GetEntry("word/document.xml") ?? throw new InvalidDataException("Word 文档缺少 word/document.xml。");
        diagnostic?.Invoke("读取 word/document.xml");
        var document = XDocument.Load(entry.Open());
        // Elements are matched by local name throughout, so the WordprocessingML namespace never
        // has to be spelled out.
        var body = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "body")
                   ?? throw new InvalidDataException("Word 文档缺少正文内容。");

        // The list starts with one empty page, so pages[^1] always names the page that text is
        // currently appended to.
        var pages = new List<List<string>> { new() };
        var hasReliablePageInfo = false;
        foreach (var element in body.Elements())
        {
            // Section properties at body level close the current page.
            if (element.Name.LocalName == "sectPr")
            {
                StartNewPage(pages, ref hasReliablePageInfo);
                continue;
            }

            if (element.Name.LocalName == "tbl")
            {
                // Each cell's paragraphs become trimmed, non-empty lines on the current page; page
                // breaks inside a table are not looked for.
                foreach (var row in element.Elements().Where(x => x.Name.LocalName == "tr"))
                {
                    foreach (var cell in row.Elements().Where(x => x.Name.LocalName == "tc"))
                    {
                        var text = ExtractText(cell);
                        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            pages[^1].Add(line);
                        }
                    }
                }
                continue;
            }

            if (element.Name.LocalName != "p")
            {
                continue;
            }

            // A paragraph marked page-break-before starts its text on a fresh page.
            if (element.Descendants().Any(IsEnabledPageBreakBefore))
            {
                StartNewPage(pages, ref hasReliablePageInfo);
            }

            var chars = new List<char>();
            // Descendants are walked in document order, so text before a break is flushed to the
            // old page and text after it goes to the new one. For example, "A", then a page break,
            // then "B" puts "A" on one page and "B" on the next.
            foreach (var descendant in element.Descendants())
            {
                if (descendant.Name.LocalName == "t")
                {
                    chars.AddRange(descendant.Value);
                }

                var isHardPageBreak = descendant.Name.LocalName == "br" &&
                                      descendant.Attributes().Any(a => a.Name.LocalName == "type" && a.Value == "page");
                if (!isHardPageBreak && descendant.Name.LocalName != "lastRenderedPageBreak")
                {
                    continue;
                }

                AddCurrentText(pages[^1], chars);
                StartNewPage(pages, ref hasReliablePageInfo);
            }

            // Whatever the paragraph has left becomes one line, so each paragraph or break segment
            // yields at most one line.
            AddCurrentText(pages[^1], chars);
        }

        // Pages with no visible text are dropped here. StartNewPage never leaves an empty page in
        // the middle, so only a trailing empty page can be removed.
        pages = pages.Where(page => page.Any(line => !string.IsNullOrWhiteSpace(line))).ToList();
        if (pages.Count == 0)
        {
            return [];
        }

        if (!hasReliablePageInfo && pages.Count > 1)
        {
            throw new InvalidDataException("该 Word 文档未包含可靠分页信息，无法保证一页一张菜单。");
        }

        var candidates = new List<WordMenuCandidate>();
        // Page numbers are positions after filtering and run 1, 2, 3 with no gaps.
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            var lines = pages[pageIndex];
            var titleLineCount = FindTitleLineCount(lines, out var detectedTitle);
            var menu = BuildCandidate(lines, pageIndex + 1, detectedTitle, titleLineCount);
            candidates.Add(new WordMenuCandidate(pageIndex + 1, string.Join(Environment.NewLine, lines), menu));
            diagnostic?.Invoke($"Word 第 {pageIndex + 1} 页：菜品={menu.Dishes.Count}，状态={menu.Status}");
        }

        return MergeContinuationPages(candidates, diagnostic);
    }

    private static bool IsOpenXmlPackage(string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return stream.ReadByte() == 'P' && stream.ReadByte() == 'K';
    }

    private static IReadOnlyList<WordMenuCandidate> ReadWithWordPagination(string filePath, Action<string>? diagnostic)
    {
        // A null ProgID lookup means Word is not registered on this machine.
        var wordType = Type.GetTypeFromProgID("Word.Application")
            ?? throw new NotSupportedException("该 Word 文件不是标准 .docx，且本机未安装可用的 Microsoft Word，无法读取。");
        dynamic? application = null;
        dynamic? document = null;
        try
        {
            application = Activator.CreateInstance(wordType) ?? throw new InvalidOperationException("无法启动 Microsoft Word。");
            application.Visible = false;
            application.DisplayAlerts = 0;
            // Positional Word arguments: do not confirm conversions, open read-only, and do not
            // add the file to the recent-files list.
            document = application.Documents.Open(filePath, false, true, false);
            document.Repaginate();
            // Statistic 2 is Word's page count. It is clamped to at least 1, so the loop always
            // runs once.
            var pageCount = Math.Max(1, Convert.ToInt32(document.ComputeStatistics(2)));
            diagnostic?.Invoke($"使用 Word 分页读取：共 {pageCount} 页");

            var candidates = new List<WordMenuCandidate>(pageCount);
            for (var page = 1; page <= pageCount; page++)
            {
                // GoTo(page, absolute, n) gives page n's start. A page ends where the next page
                // begins, and the last page ends at the end of the document content.
                var start = Convert.ToInt32(document.GoTo(1, 1, page).Start);
                var end = page == pageCount ? Convert.ToInt32(document.Content.End) : Convert.ToInt32(document.GoTo(1, 1, page + 1).Start);
                var text = Convert.ToString(document.Range(start, end).Text) ?? string.Empty;
                var lines = NormalizeWordPageText(text);
                // Blank pages are skipped but keep Word's numbering, so candidate page numbers can
                // have gaps, and those gaps block continuation merging.
                if (lines.Count == 0)
                {
                    continue;
                }

                var titleLineCount = FindTitleLineCount(lines, out string title);
                var menu = BuildCandidate(lines, page, title, titleLineCount);
                candidates.Add(new WordMenuCandidate(page, string.Join(Environment.NewLine, lines), menu));
                // Progress is reported every 100 pages and once at the end.
                if (page % 100 == 0 || page == pageCount)
                {
                    diagnostic?.Invoke($"已读取 {page}/{pageCount} 页");
                }
            }

            return MergeContinuationPages(candidates, diagnostic);
        }
        catch (COMException ex)
        {
            throw new InvalidDataException("该文件需要通过 Microsoft Word 分页读取，但 Word 无法打开或分页该文件。", ex);
        }
        finally
        {
            if (document is not null)
            {
                try { document.Close(false); }
                catch { }
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(document);
            }
            if (application is not null)
            {
                try { application.Quit(); }
                catch { }
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(application);
            }
        }
    }

    /// <summary>
    /// In Word range text the bell character ends table cells and a form feed marks a page or
    /// section break. For example, "Title\rSoup\a\r" becomes ["Title", "Soup"].
    /// </summary>
    private static List<string> NormalizeWordPageText(string text)
    {
        return text.Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace('\a', ' ')
            .Replace('\f', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
    }

    /// <summary>
    /// When a title was found, the page is recast as a one-column sheet: the joined title first,
    /// then one row per remaining line. The result of BanquetMenuRecognitionService.Recognize is
    /// used if it yields a candidate. Otherwise every line that IsDish accepts becomes a dish; with
    /// no title, that includes the first lines. Two or more dishes count as Valid, one as
    /// Suspicious, none as Invalid, and only Valid menus are preselected.
    /// </summary>
    private static BanquetMenuCandidate BuildCandidate(IReadOnlyList<string> lines, int pageNumber, string title, int titleLineCount)
    {
        var menuLines = titleLineCount == 0 ? lines : lines.Skip(titleLineCount).ToList();
        if (titleLineCount > 0)
        {
            var flattened = new List<IReadOnlyList<string>> { new List<string> { title } };
            flattened.AddRange(menuLines.Select(line => (IReadOnlyList<string>)new List<string> { line }));
            var flatCandidate = BanquetMenuRecognitionService.Recognize(
                new ExcelSheetInfo($"Word第{pageNumber}页", flattened), null).FirstOrDefault();
            if (flatCandidate != null)
            {
                return flatCandidate;
            }
        }

        var dishes = menuLines.Where(BanquetMenuRecognitionService.IsDish)
            .Select((name, index) => new MenuDish { DishName = name, SortOrder = index })
            .ToList();
        var status = dishes.Count >= 2 ? BanquetMenuStatus.Valid : dishes.Count == 1 ? BanquetMenuStatus.Suspicious : BanquetMenuStatus.Invalid;
        return new BanquetMenuCandidate
        {
            SheetName = "Word",
            StartRow = 1,
            EndRow = lines.Count,
            RawTitle = title,
            DraftName = $"Word菜单-第{pageNumber}页-{DateTime.Now:yyyyMMdd-HHmm}",
            Dishes = dishes,
            Status = status,
            Problem = status switch
            {
                BanquetMenuStatus.Valid => string.Empty,
                BanquetMenuStatus.Suspicious => "仅识别到 1 道菜，请确认",
                _ => "未识别到有效菜品"
            },
            IsSelected = status == BanquetMenuStatus.Valid
        };
    }

    /// <summary>
    /// Joins the first 1 to 6 lines with spaces and returns the shortest prefix that IsHeader
    /// accepts. For example, if "A" fails but "A B" passes, title is "A B" and the result is 2.
    /// With no match it returns 0 and title stays the first line, or empty when there are no lines.
    /// </summary>
    private static int FindTitleLineCount(IReadOnlyList<string> lines, out string title)
    {
        title = lines.FirstOrDefault() ?? string.Empty;
        for (var count = 1; count <= Math.Min(6, lines.Count); count++)
        {
            var candidate = string.Join(' ', lines.Take(count));
            if (BanquetMenuRecognitionService.IsHeader(candidate, out _))
            {
                title = candidate;
                return count;
            }
        }

        return 0;
    }

    /// <summary>
    /// Candidates are walked in order; each one either starts a new entry or is absorbed into the
    /// last entry. The merged entry keeps the earlier page number, so a third consecutive page is
    /// compared against that number, fails the adjacency test, and each menu absorbs at most one
    /// following page.
    /// </summary>
    private static IReadOnlyList<WordMenuCandidate> MergeContinuationPages(
        IReadOnlyList<WordMenuCandidate> candidates, Action<string>? diagnostic)
    {
        var merged = new List<WordMenuCandidate>(candidates.Count);
        foreach (var candidate in candidates)
        {
            if (merged.Count == 0 || !IsContinuationPage(merged[^1], candidate))
            {
                merged.Add(candidate);
                continue;
            }

            var previous = merged[^1];
            foreach (var dish in candidate.Menu.Dishes)
            {
                // Numbering carries on from the existing dishes. If the previous menu has 8 dishes
                // (0 to 7), the added ones get 8, 9 and so on.
                dish.SortOrder = previous.Menu.Dishes.Count;
                previous.Menu.Dishes.Add(dish);
            }

            previous.Menu.EndRow = Math.Max(previous.Menu.EndRow, candidate.Menu.EndRow);
            // previous.Menu is changed in place and forced to Valid and selected, whatever status
            // it had before.
            previous.Menu.Status = BanquetMenuStatus.Valid;
            previous.Menu.Problem = string.Empty;
            previous.Menu.IsSelected = true;
            merged[^1] = new WordMenuCandidate(
                previous.PageNumber,
                previous.RawText + Environment.NewLine + candidate.RawText,
                previous.Menu);
            diagnostic?.Invoke($"Word 第 {candidate.PageNumber} 页：无表头续页，已并入第 {previous.PageNumber} 页菜单");
        }

        return merged;
    }

    /// <summary>
    /// A continuation must directly follow a menu of at least 8 dishes and hold 1 to 3 dishes. It
    /// must also have no header title, and all of its lines must read as dishes. Every dish must
    /// contain one of the staple, fruit or dessert keywords.
    /// </summary>
    private static bool IsContinuationPage(WordMenuCandidate previous, WordMenuCandidate candidate)
    {
        if (candidate.PageNumber != previous.PageNumber + 1 || previous.Menu.Dishes.Count < 8)
        {
            return false;
        }
        if (candidate.Menu.Dishes.Count is < 1 or > 3)
        {
            return false;
        }
        if (BanquetMenuRecognitionService.IsHeader(candidate.Menu.RawTitle, out _))
        {
            return false;
        }

        // RawText was joined with Environment.NewLine, so normalizing splits it back into the
        // page's lines.
        var lines = NormalizeWordPageText(candidate.RawText);
        return lines.All(BanquetMenuRecognitionService.IsDish)
               && candidate.Menu.Dishes.All(IsLikelyContinuationDish);
    }

    private static bool IsLikelyContinuationDish(MenuDish dish)
    {
        var keywords = new[] { "面", "米饭", "米", "水果", "果盘", "果", "点心", "馒头", "包子", "甜品" };
        return keywords.Any(keyword => dish.DishName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Does nothing when the current page is empty, so back-to-back breaks never create blank
    /// pages. The reliability flag is set only when a real split happens.
    /// </summary>
    private static void StartNewPage(List<List<string>> pages, ref bool reliable)
    {
        if (pages[^1].Count == 0)
        {
            return;
        }
        pages.Add([]);
        reliable = true;
    }

    /// <summary>
    /// The buffer is always cleared, even when its text is blank and dropped, so the next segment
    /// starts empty.
    /// </summary>
    private static void AddCurrentText(List<string> page, List<char> characters)
    {
        var text = new string(characters.ToArray()).Trim();
        if (!string.IsNullOrWhiteSpace(text))
        {
            page.Add(text);
        }
        characters.Clear();
    }

    /// <summary>
    /// Only outermost paragraphs are listed; a paragraph nested inside another paragraph adds its
    /// text through the outer one's text runs instead of appearing twice. Each paragraph's runs are
    /// concatenated and trimmed, empty results are dropped, and the rest are joined with newlines.
    /// </summary>
    private static string ExtractText(XElement element)
    {
        return string.Join('\n', element.Descendants()
                .Where(p => p.Name.LocalName == "p" &&
                            p.Ancestors().TakeWhile(a => a != element).All(a => a.Name.LocalName != "p"))
                .Select(p => string.Concat(p.Descendants()
                        .Where(x => x.Name.LocalName == "t")
                        .Select(x => x.Value))
                    .Trim())
                .Where(line => line.Length > 0))
            .Trim();
    }

    /// <summary>
    /// A marker with no val attribute counts as on; only "0" or "false", ignoring case, turn it
    /// off.
    /// </summary>
    private static bool IsEnabledPageBreakBefore(XElement element)
    {
        if (element.Name.LocalName != "pageBreakBefore")
        {
            return false;
        }

        var value = element.Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName == "val")?.Value;
        return !string.Equals(value, "0", StringComparison.Ordinal)
               && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }
}

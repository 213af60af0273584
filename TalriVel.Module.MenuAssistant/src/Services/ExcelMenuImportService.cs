/*
 * Turns an Excel menu workbook into plain string grids per worksheet, then into a preview of
 * importable dishes. Read sniffs the file: ZIP packages are opened directly and parsed as Open XML
 * (workbook, relationships, shared strings, sheet XML), while anything else is handed to an
 * installed Excel through COM automation. Both paths yield ExcelSheetInfo lists of rows of trimmed
 * or raw cell text. Preview then takes one of those sheets, locates a header row by alias
 * matching, maps columns and classifies every data row as importable, erroneous or duplicate
 * against both the file itself and the caller's existing names.
 */
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using TalriVel.Module.MenuAssistant.Models;
namespace TalriVel.Module.MenuAssistant.Services;
/// <summary>Reads xlsx without third-party packages.</summary>
public sealed class ExcelMenuImportService
{
    /// <summary>
    /// Kept separate from Headers so Preview can also skip repeated header rows whose dish cell
    /// holds one of these aliases.
    /// </summary>
    static readonly string[] DishHeaders = ["菜名", "菜品", "菜品名称", "名称", "品名"];
    /// <summary>
    /// Maps each logical column key to its accepted header texts; Map tries them in this order, so
    /// the first alias found in a row wins for that key.
    /// </summary>
    static readonly Dictionary<string, string[]> Headers = new()
    {
        ["dish"] = DishHeaders,
        ["category"] = ["分类", "菜品分类", "类别", "品类"],
        ["price"] = ["价格", "单价", "售价", "金额"],
        ["quantity"] = ["数量", "份数", "份", "订购数量"],
        ["notes"] = ["备注", "说明", "要求", "特殊要求"]
    };
    /// <summary>
    /// Progress and per-cell probe text go to the optional diagnostic callback; failures surface as
    /// exceptions rather than through it.
    /// </summary>
    public IReadOnlyList<ExcelSheetInfo> Read(string file, Action<string>? diagnostic = null)
    {
        diagnostic?.Invoke("打开文件：" + file);
        if (!File.Exists(file))
            throw new FileNotFoundException("未找到所选文件。");
        var ext = Path.GetExtension(file);
        if (!ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            && !ext.Equals(".xlsm", StringComparison.OrdinalIgnoreCase)
            && !ext.Equals(".xls", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("请选择 Excel 菜单文件。");

        // The extension check above lets .xls through, but the decision here rests on the file's
        // content, so a renamed ZIP-based workbook still takes the XML path.
        if (!IsOpenXmlPackage(file))
            return ReadWithExcelAutomation(file, diagnostic);

        // Sharing ReadWrite and Delete lets the file be read while another process holds it open.
        diagnostic?.Invoke("打开 FileStream（Read，Share=ReadWrite|Delete）");
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        diagnostic?.Invoke("打开 ZipArchive");
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, false);
        diagnostic?.Invoke($"ZIP 条目数：{zip.Entries.Count}");
        var book = FindEntry(zip, "xl/workbook.xml") ?? throw new InvalidDataException("工作簿缺少 xl/workbook.xml。");
        diagnostic?.Invoke("读取 workbook.xml");
        var sharedEntry = FindEntry(zip, "xl/sharedStrings.xml");
        diagnostic?.Invoke(sharedEntry == null ? "sharedStrings.xml 缺失（允许使用内联字符串）" : "读取 sharedStrings.xml");
        // ReadShared looks the entry up again itself and returns an empty list when it is absent,
        // so inline-string workbooks still parse.
        var shared = ReadShared(zip);
        var doc = XDocument.Load(book.Open());
        var ns = doc.Root!.Name.Namespace;
        XNamespace relNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var relEntry = FindEntry(zip, "xl/_rels/workbook.xml.rels") ?? throw new InvalidDataException("工作簿缺少 workbook.xml.rels。");
        diagnostic?.Invoke("读取 workbook relationships");
        var rels = XDocument.Load(relEntry.Open());
        var relNamespace = rels.Root!.Name.Namespace;
        var result = new List<ExcelSheetInfo>();
        foreach (var sheet in doc.Descendants(ns + "sheet"))
        {
            // Only a state of exactly "hidden" (any case) is skipped; other states fall through
            // and are read.
            if (string.Equals((string?)sheet.Attribute("state"), "hidden", StringComparison.OrdinalIgnoreCase))
                continue;
            var name = (string?)sheet.Attribute("name") ?? "工作表";
            var relationshipId = (string?)sheet.Attribute(relNs + "id");
            diagnostic?.Invoke($"解析工作表关系：Name={name}, RelationshipId={relationshipId}");
            // The sheet's r:id is matched against the relationship Id to obtain the part path,
            // which is relative to the xl folder in the usual case.
            var target = rels.Descendants(relNamespace + "Relationship")
                .FirstOrDefault(x => (string?)x.Attribute("Id") == relationshipId)?.Attribute("Target")?.Value
                ?? throw new InvalidDataException($"工作表关系无法解析：{name}，RelationshipId={relationshipId}");
            var entryPath = ResolveWorkbookTarget(target);
            diagnostic?.Invoke($"读取 sheet：{name}（Target={target}，Entry={entryPath}）");
            var rows = ReadRows(FindEntry(zip, entryPath) ?? throw new InvalidDataException($"工作表 XML 缺失：{entryPath}"), shared);
            // Logs at most 80 non-empty cells from the first 30 rows, labelled like B3.
            foreach (var probe in rows.Take(30).SelectMany((row, ri) => row.Select((value, ci) => (value, ri, ci))).Where(x => !string.IsNullOrWhiteSpace(x.value)).Take(80))
                diagnostic?.Invoke($"{ColumnName(probe.ci)}{probe.ri + 1} = {probe.value}");
            // Sheets whose cells are all blank are dropped from the result.
            if (rows.Any(x => x.Any(v => !string.IsNullOrWhiteSpace(v))))
                result.Add(new(name, rows));
        }
        diagnostic?.Invoke($"解析成功：{result.Count} 个有效工作表");
        return result;
    }

    /// <summary>
    /// ZIP archives, and so Open XML packages, begin with the bytes "PK".
    /// </summary>
    static bool IsOpenXmlPackage(string file)
    {
        using var probe = new FileStream(file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return probe.ReadByte() == (byte)'P' && probe.ReadByte() == (byte)'K';
    }

    /// <summary>
    /// Cells are read through UsedRange, so row and column 1 are the range's top-left corner, not
    /// necessarily A1, and blank rows are omitted.
    /// </summary>
    static IReadOnlyList<ExcelSheetInfo> ReadWithExcelAutomation(string file, Action<string>? diagnostic)
    {
        var type = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new NotSupportedException("该文件是旧版 Excel 格式，且本机未安装可用的 Microsoft Excel。");
        dynamic? excel = null;
        dynamic? workbook = null;
        try
        {
            excel = Activator.CreateInstance(type) ?? throw new InvalidOperationException("无法启动 Microsoft Excel。");
            excel.Visible = false;
            excel.DisplayAlerts = false;
            // Opens the workbook read-only, so the close below never needs to save.
            workbook = excel.Workbooks.Open(file, 0, true, 5);
            var result = new List<ExcelSheetInfo>();
            for (var sheetIndex = 1; sheetIndex <= Convert.ToInt32(workbook.Worksheets.Count); sheetIndex++)
            {
                dynamic worksheet = workbook.Worksheets.Item(sheetIndex);
                dynamic used = worksheet.UsedRange;
                // Caps each sheet at 20000 rows and 512 columns to bound the COM calls, one per
                // cell.
                var maxRow = Math.Min(Convert.ToInt32(used.Rows.Count), 20000);
                var maxColumn = Math.Min(Convert.ToInt32(used.Columns.Count), 512);
                var rows = new List<IReadOnlyList<string>>();
                for (var row = 1; row <= maxRow; row++)
                {
                    var values = new List<string>();
                    for (var column = 1; column <= maxColumn; column++)
                    {
                        // Text gives the cell's displayed string, so formatted numbers arrive as
                        // shown in Excel.
                        var text = Convert.ToString(used.Cells.Item(row, column).Text);
                        values.Add(text?.Trim() ?? string.Empty);
                    }
                    if (values.Any(value => !string.IsNullOrWhiteSpace(value))) rows.Add(values);
                }
                if (rows.Count > 0) result.Add(new ExcelSheetInfo(Convert.ToString(worksheet.Name) ?? "工作表", rows));
            }
            diagnostic?.Invoke($"使用 Excel 兼容读取：{result.Count} 个工作表");
            return result;
        }
        finally
        {
            // Close and Quit errors are swallowed so that both COM objects are still released and
            // no Excel process is left running.
            if (workbook is not null)
            {
                try { workbook.Close(false); } catch { }
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(workbook);
            }
            if (excel is not null)
            {
                try { excel.Quit(); } catch { }
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(excel);
            }
        }
    }

    /// <summary>
    /// existing holds names already present; they are normalized the same way as file names before
    /// comparison.
    /// </summary>
    public MenuImportPreview Preview(ExcelSheetInfo sheet, IEnumerable<string> existing)
    {
        // Among the first 30 rows, picks the one with the most cells equal to any alias;
        // OrderByDescending is stable, so ties go to the earliest row.
        var header = sheet.Rows
            .Select((r, i) => (r, i))
            .Take(30)
            .OrderByDescending(x => x.r.Count(v => Headers.Values.Any(a => a.Contains(v.Trim()))))
            .FirstOrDefault();
        var map = Map(header.r);
        // A sheet without a recognizable dish column cannot be previewed at all.
        if (!map.TryGetValue("dish", out var dishColumn)) throw new InvalidOperationException("未识别到菜品名称列，请确认表头包含“菜名”或“菜品名称”。");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var old = new HashSet<string>(existing.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        var rows = new List<MenuImportPreviewRow>();
        for (var i = header.i + 1; i < sheet.Rows.Count; i++)
        {
            var r = sheet.Rows[i];
            var name = Cell(r, dishColumn).Trim();
            // Blank names, repeated header rows and rows whose name contains "合计" are skipped
            // without producing a preview row.
            if (string.IsNullOrWhiteSpace(name) || DishHeaders.Contains(name) || name.Contains("合计")) continue;
            var status = ImportRowStatus.Importable;
            var problem = "";
            var quantity = 1M;
            // A blank quantity keeps the default of 1; a non-blank value that TryParseMoney
            // rejects marks the row as an error.
            if (map.TryGetValue("quantity", out var quantityColumn)
                && !string.IsNullOrWhiteSpace(Cell(r, quantityColumn))
                && !MenuImportParsingService.TryParseMoney(Cell(r, quantityColumn), out quantity))
            { status = ImportRowStatus.Error; problem = "数量格式错误"; }
            var key = Normalize(name);
            // Error rows never reach names.Add, so a later valid row with the same name is not
            // flagged as a repeat; duplicates within the file take precedence over matches with
            // existing names.
            if (status != ImportRowStatus.Error && !names.Add(key)) { status = ImportRowStatus.Duplicate; problem = "文件内重复"; }
            else if (status != ImportRowStatus.Error && old.Contains(key)) { status = ImportRowStatus.Duplicate; problem = "已存在"; }
            // RowNumber is the 1-based position in sheet.Rows, which matches the sheet row only
            // when no empty rows were dropped while reading.
            rows.Add(new()
            {
                RowNumber = i + 1,
                IsSelected = status == ImportRowStatus.Importable,
                Name = name,
                Category = Cell(r, map, "category", ""),
                Price = Cell(r, map, "price", ""),
                Quantity = Cell(r, map, "quantity", ""),
                Notes = Cell(r, map, "notes", ""),
                Status = status,
                Problem = problem,
                Dish = new()
                {
                    DishName = name,
                    Category = Cell(r, map, "category", "热菜"),
                    Quantity = quantity,
                    Notes = Cell(r, map, "notes", "")
                }
            });
        }
        return new(sheet.Name, header.i + 1, rows);
    }

    /// <summary>
    /// Yields key to column index; FindIndex returns the first column whose trimmed text equals the
    /// chosen alias.
    /// </summary>
    static Dictionary<string, int> Map(IReadOnlyList<string> row)
        => Headers.SelectMany(x => x.Value.Select(v => (x.Key, v)))
            .Where(x => row.Any(v => v.Trim() == x.v))
            .DistinctBy(x => x.Key)
            .ToDictionary(x => x.Key, x => row.ToList().FindIndex(v => v.Trim() == x.v));

    static string Cell(IReadOnlyList<string> r, Dictionary<string, int> m, string k, string d = "")
        => m.TryGetValue(k, out var i) ? Cell(r, i) : d;
    /// <summary>
    /// Rows are ragged, so an index past the end reads as an empty string.
    /// </summary>
    static string Cell(IReadOnlyList<string> r, int i) => i < r.Count ? r[i] : "";
    /// <summary>
    /// Collapses every whitespace run to one space after trimming, e.g. "  Mapo   Tofu " becomes
    /// "Mapo Tofu".
    /// </summary>
    static string Normalize(string s) => string.Join(' ', s.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    static List<string> ReadShared(ZipArchive z)
    {
        var e = FindEntry(z, "xl/sharedStrings.xml");
        // Each si item may hold several t runs (rich text); they are concatenated into one string,
        // and list position is the index used by cells of type s.
        return e == null ? [] : [.. XDocument.Load(e.Open()).Descendants().Where(a => a.Name.LocalName == "si").Select(a => string.Concat(a.Descendants().Where(v => v.Name.LocalName == "t").Select(v => v.Value)))];
    }
    static ZipArchiveEntry? FindEntry(ZipArchive zip, string path)
        => zip.Entries.FirstOrDefault(x => string.Equals(x.FullName, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For example, "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml" and
    /// "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
    /// </summary>
    public static string ResolveWorkbookTarget(string target)
    {
        var cleaned = target.Replace('\\', '/').Trim();
        if (cleaned.StartsWith('/')) cleaned = cleaned.TrimStart('/');
        if (cleaned.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) return NormalizeZipPath(cleaned);
        return NormalizeZipPath("xl/" + cleaned);
    }

    /// <summary>
    /// Resolves . and .. segments; a .. at the root is ignored, so "xl/../a.xml" yields "a.xml".
    /// </summary>
    static string NormalizeZipPath(string path)
    {
        var segments = new List<string>();
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".") continue;
            if (segment == "..") { if (segments.Count > 0) segments.RemoveAt(segments.Count - 1); }
            else segments.Add(segment);
        }
        return string.Join('/', segments);
    }

    /// <summary>
    /// Zero-based index to bijective base-26 letters: 0 gives A, 25 gives Z, and 26 becomes 27,
    /// then A with 1 left, then A again, so "AA".
    /// </summary>
    static string ColumnName(int index)
    {
        var result = "";
        index++;
        while (index > 0)
        {
            var modulo = (index - 1) % 26;
            result = (char)('A' + modulo) + result;
            index = (index - 1) / 26;
        }
        return result;
    }

    static IReadOnlyList<IReadOnlyList<string>> ReadRows(ZipArchiveEntry e, List<string> shared)
        => XDocument.Load(e.Open()).Descendants().Where(a => a.Name.LocalName == "row")
            .Select(row =>
            {
                // Keyed by zero-based column so cells omitted from the XML can later be filled as
                // blanks.
                var cells = new Dictionary<int, string>();
                int next = 0;
                foreach (var c in row.Elements().Where(a => a.Name.LocalName == "c"))
                {
                    var reference = (string?)c.Attribute("r") ?? "";
                    var columnLetters = new string(reference.TakeWhile(char.IsLetter).ToArray());
                    // Letters of the r reference are read as base 26, e.g. "AB12" gives (1*26+2)-1
                    // = 27; a cell without r takes the column after the previous cell.
                    var column = columnLetters.Length == 0 ? next : columnLetters.Aggregate(0, (a, ch) => a * 26 + ch - 'A' + 1) - 1;
                    next = column + 1;
                    var value = (string?)c.Attribute("t") == "inlineStr"
                        ? string.Concat(c.Descendants().Where(a => a.Name.LocalName == "t").Select(a => a.Value))
                        : c.Descendants().FirstOrDefault(a => a.Name.LocalName == "v")?.Value ?? "";
                    // A shared-string index that fails to parse or is out of range leaves the raw
                    // v text as the value.
                    if ((string?)c.Attribute("t") == "s" && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx) && idx < shared.Count) value = shared[idx];
                    cells[column] = value;
                }
                // Pads the row densely from column 0 to the highest column seen, with "" for gaps;
                // a row with no cells becomes an empty list.
                return (IReadOnlyList<string>)Enumerable.Range(0, cells.Count == 0 ? 0 : cells.Keys.Max() + 1).Select(i => cells.GetValueOrDefault(i, "")).ToList();
            }).ToList();
}

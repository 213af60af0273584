/*
 * Groups the records passed between import preview and menu export: a preview of parsed rows with
 * counts by status, an options bag for export layout, and the row and model records handed to
 * output.
 */
using System.Linq;
using TalriVel.Core;
namespace TalriVel.Module.MenuAssistant.Models;
public sealed record MenuImportPreview(string SheetName,int HeaderRow,IReadOnlyList<MenuImportPreviewRow> Rows){
    /// <summary>
    /// Both counts scan Rows again on every access, and rows with any other status are counted in
    /// neither.
    /// </summary>
    public int ValidCount=>Rows.Count(x=>x.Status==ImportRowStatus.Importable);
    public int DuplicateCount=>Rows.Count(x=>x.Status==ImportRowStatus.Duplicate);
}
public sealed class MenuExportOptions{
    public string Title { get; set; } = string.Empty;
    public bool ShowNumber { get; set; }
    /// <summary>
    /// By default price, quantity, notes and date are shown, while number, category and grouping
    /// are off.
    /// </summary>
    public bool ShowPrice { get; set; } = true;
    public bool ShowQuantity { get; set; } = true;
    public bool ShowCategory { get; set; }
    public bool ShowNotes { get; set; } = true;
    public bool ShowDate { get; set; } = true;
    public bool GroupByCategory { get; set; }
    public MenuPageOrientation Orientation { get; set; }
    public MenuMarginSize Margin { get; set; } = MenuMarginSize.Standard;
}
public sealed record MenuExportRow(int Number,string Name,string Category,decimal? Price,decimal? Quantity,string Notes);
public sealed record MenuExportModel(string Title,DateTime ExportedAt,IReadOnlyList<MenuExportRow> Rows,MenuExportOptions Options,string MenuBody);

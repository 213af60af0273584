/*
 * Keeps detected row and column line positions and cuts the rectangle of one cell between adjacent
 * lines.
 */
using OpenCvSharp;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>Detected internal table lines in original image coordinates.</summary>
public sealed record AttendanceTableGrid(IReadOnlyList<int> Rows, IReadOnlyList<int> Columns)
{
    /// <summary>
    /// N lines bound N-1 cells, and an empty list gives 0 rather than -1.
    /// </summary>
    public int RowCount => Math.Max(0, Rows.Count - 1);
    public int ColumnCount => Math.Max(0, Columns.Count - 1);
    public Rect GetCell(int row, int column, int inset = 4)
    {
        var left = Columns[column] + inset;
        var top = Rows[row] + inset;
        // Width and height shrink by the inset on both sides, with a floor of 1. For example,
        // columns 10 and 50 with inset 4 give left 14 and width 32.
        return new Rect(left, top, Math.Max(1, Columns[column + 1] - left - inset), Math.Max(1, Rows[row + 1] - top - inset));
    }
}

/*
 * Locates table grid lines in a binary image where lines are white on black. Long thin openings
 * keep only horizontal or vertical strokes. Each line image is summed along one axis, and
 * positions dense enough are kept. Adjacent positions are grouped, and each group's average
 * becomes a line centre. Rows hold y positions and columns hold x positions; fewer than 3 of
 * either raises InvalidDataException.
 */
using OpenCvSharp;

namespace TalriVel.Module.AttendanceRecognition.Services;

public sealed class AttendanceTableDetector : IAttendanceTableDetector
{
    public AttendanceTableGrid Detect(Mat binary)
    {
        if (binary.Empty()) throw new ArgumentException("预处理图片为空。", nameof(binary));
        using var horizontal = ExtractLines(binary, true);
        using var vertical = ExtractLines(binary, false);
        var columns = FindLineCenters(vertical, true);
        var rows = FindLineCenters(horizontal, false);
        if (columns.Count < 3 || rows.Count < 3)
            throw new InvalidDataException("未检测到完整考勤表格，请使用清晰、边框完整且尽量正对拍摄的图片。");
        return new AttendanceTableGrid(rows, columns);
    }

    private static Mat ExtractLines(Mat binary, bool horizontal)
    {
        // Kernel length is max(10, dimension/50), so for a 1500 px width only horizontal runs of
        // at least 30 px survive.
        var length = Math.Max(10, (horizontal ? binary.Width : binary.Height) / 50);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect,
            horizontal ? new Size(length, 1) : new Size(1, length));
        var result = new Mat();
        Cv2.MorphologyEx(binary, result, MorphTypes.Open, kernel);
        return result;
    }

    private static IReadOnlyList<int> FindLineCenters(Mat lines, bool byColumn)
    {
        var count = byColumn ? lines.Width : lines.Height;
        var crossCount = byColumn ? lines.Height : lines.Width;
        using var profile = new Mat();
        // Sums into 32-bit integers because sums of 255s overflow 8 bits. Column mode produces one
        // row of per-column totals.
        Cv2.Reduce(lines, profile, byColumn ? ReduceDimension.Row : ReduceDimension.Column,
            ReduceTypes.Sum, MatType.CV_32SC1.Depth);
        var values = new List<int>();
        for (var index = 0; index < count; index++)
        {
            var sum = byColumn ? profile.At<int>(0, index) : profile.At<int>(index, 0);
            // A column counts if at least 8% of its pixels are white, and a row needs 18%. For a
            // height of 1000 the column sum must reach 20400, which is 80 white pixels.
            var density = byColumn ? .08 : .18;
            if (sum >= crossCount * 255 * density) values.Add(index);
        }
        var centers = new List<int>();
        foreach (var cluster in Cluster(values))
            centers.Add((int)Math.Round(cluster.Average()));
        return centers;
    }

    /// <summary>
    /// Expects ascending input, which the index loop in FindLineCenters provides. A value joins the
    /// current group if it is at most 2 past the previous value. For 10, 11, 13, 20 this gives [10,
    /// 11, 13] and [20], whose centres are 11 and 20.
    /// </summary>
    private static IEnumerable<IReadOnlyList<int>> Cluster(IReadOnlyList<int> values)
    {
        if (values.Count == 0) yield break;
        var current = new List<int> { values[0] };
        for (var index = 1; index < values.Count; index++)
        {
            if (values[index] <= values[index - 1] + 2) current.Add(values[index]);
            else { yield return current; current = [values[index]]; }
        }
        yield return current;
    }
}

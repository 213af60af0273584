/*
 * Classifies one binarized attendance cell into a status with a confidence, using ink coverage,
 * normalized OCR text and shape rules. Interpret blacks out the cell's outer strips through
 * RemoveBorderNoise and then tries each rule in order. Too little ink gives a blank; recognized
 * OCR text comes next; a Hough-detected tick gives "√"; moderate ink with two or more sizable
 * contours gives "休". Any other cell is blank at low confidence.
 */
using OpenCvSharp;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

public sealed class AttendanceCellInterpreter : IAttendanceCellInterpreter
{
    public AttendanceCellInterpretation Interpret(Mat binaryCell, OcrTextPrediction prediction)
    {
        using var cell = RemoveBorderNoise(binaryCell);
        // Ink is the share of lit pixels after border masking. For example, 30 lit pixels in a
        // 40×40 cell gives 0.019, which is above the 0.012 blank cutoff.
        var ink = (double)Cv2.CountNonZero(cell) / (cell.Rows * cell.Cols);
        if (ink < 0.012)
            return new AttendanceCellInterpretation("", 0.99, prediction.Text);
        var normalized = AttendanceOcrNormalization.NormalizeStatus(prediction.Text);
        if (normalized.Length > 0)
            return new AttendanceCellInterpretation(normalized, prediction.Confidence, prediction.Text);
        // Tick detection and contour counting use the unmasked input, so edge lines that the mask
        // removed still count here.
        if (LooksLikeTick(binaryCell))
            return new AttendanceCellInterpretation("√", 0.82, prediction.Text);
        Cv2.FindContours(binaryCell, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        // A contour counts only above 0.2% of the cell area, which is 100 pixels in a 250×200
        // cell.
        var significant = contours.Count(contour => Cv2.ContourArea(contour) > binaryCell.Rows * binaryCell.Cols * 0.002);
        if (ink is >= 0.055 and <= 0.40 && significant >= 2)
            return new AttendanceCellInterpretation("休", 0.58, prediction.Text);
        return new AttendanceCellInterpretation("", 0.25, prediction.Text);
    }

    private static bool LooksLikeTick(Mat binary)
    {
        // Segments must be at least a fifth of the shorter side, and no less than 5 pixels. A
        // 60×40 cell needs 8-pixel segments, and the vote threshold uses the same value with a
        // floor of 6.
        var minimumLength = Math.Max(5, Math.Min(binary.Width, binary.Height) / 5);
        var lines = Cv2.HoughLinesP(binary, 1, Math.PI / 180, Math.Max(6, minimumLength), minimumLength, 5);
        var descendingLine = false;
        var ascendingLine = false;
        foreach (var line in lines)
        {
            var dx = line.P2.X - line.P1.X;
            // Near-vertical segments are skipped so the slope never divides by a tiny dx.
            if (Math.Abs(dx) < 2)
                continue;
            var slope = (double)(line.P2.Y - line.P1.Y) / dx;
            // Image Y grows downward, so a positive slope falls from left to right. A tick needs
            // one falling and one rising segment.
            descendingLine |= slope > 0.25;
            ascendingLine |= slope < -0.25;
        }
        return descendingLine && ascendingLine;
    }

    private static Mat RemoveBorderNoise(Mat cell)
    {
        var clone = cell.Clone();
        // Each strip is 1/14 of its dimension, with at least 1 pixel. A 70×42 cell loses 5 columns
        // per side and 3 rows at the top and bottom.
        var thickness = Math.Max(1, clone.Width / 14);
        var vertical = Math.Max(1, clone.Height / 14);
        Cv2.Rectangle(clone, new Rect(0, 0, clone.Width, vertical), Scalar.Black, -1);
        Cv2.Rectangle(clone, new Rect(0, clone.Height - vertical, clone.Width, vertical), Scalar.Black, -1);
        Cv2.Rectangle(clone, new Rect(0, 0, thickness, clone.Height), Scalar.Black, -1);
        Cv2.Rectangle(clone, new Rect(clone.Width - thickness, 0, thickness, clone.Height), Scalar.Black, -1);
        return clone;
    }
}

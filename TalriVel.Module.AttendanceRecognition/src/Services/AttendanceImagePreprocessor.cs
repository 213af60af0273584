/*
 * Turns a photo of an attendance sheet into two images for recognition: a contrast-enhanced colour
 * image and an inverted binary image where ink is white. Process runs the steps in a fixed order:
 * crop to the sheet's outline if one is found, straighten small rotations, enhance contrast, then
 * flatten lighting and threshold. Each helper returns a new Mat and leaves its input alone, so
 * Process disposes each intermediate. The enhanced and binary Mats are not disposed here; they
 * pass to the returned object.
 */
using OpenCvSharp;

namespace TalriVel.Module.AttendanceRecognition.Services;

public sealed class AttendanceImagePreprocessor : IAttendanceImagePreprocessor
{
    public AttendancePreprocessedImage Process(Mat source)
    {
        if (source.Empty()) throw new ArgumentException("图片为空。", nameof(source));
        using var normalized = NormalizePerspective(source);
        using var deskewed = Deskew(normalized);
        // Not disposed with `using` because it is handed to the result.
        var enhanced = Enhance(deskewed);
        using var gray = new Mat();
        Cv2.CvtColor(enhanced, gray, ColorConversionCodes.BGR2GRAY);
        using var background = new Mat();
        using var normalizedGray = new Mat();
        Cv2.GaussianBlur(gray, background, new Size(), 15);
        // Dividing by a heavily blurred copy cancels uneven lighting, scaled so the background
        // lands near 255: a pixel of 100 on a local background of 200 becomes about 128.
        Cv2.Divide(gray, background, normalizedGray, 255);
        var binary = new Mat();
        Cv2.AdaptiveThreshold(normalizedGray, binary, 255,
            AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, 31, 12);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
        // Opening with a 2x2 rectangle removes specks smaller than the kernel while keeping
        // strokes at least 2 pixels wide.
        Cv2.MorphologyEx(binary, binary, MorphTypes.Open, kernel);
        return new AttendancePreprocessedImage(enhanced, binary);
    }

    /// <summary>
    /// Applies CLAHE with clip limit 2 on 8x8 tiles, then an unsharp mask with weights 1.45 and
    /// -0.45. For example, 1.45·100 − 0.45·80 = 109. The grey result is copied into three BGR
    /// channels, so callers get a 3-channel image without colour.
    /// </summary>
    private static Mat Enhance(Mat source)
    {
        using var gray = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        using var clahe = Cv2.CreateCLAHE(2, new Size(8, 8));
        using var enhanced = new Mat();
        clahe.Apply(gray, enhanced);
        using var blurred = new Mat();
        Cv2.GaussianBlur(enhanced, blurred, new Size(), 1.1);
        using var sharpened = new Mat();
        Cv2.AddWeighted(enhanced, 1.45, blurred, -0.45, 0, sharpened);
        var result = new Mat();
        Cv2.CvtColor(sharpened, result, ColorConversionCodes.GRAY2BGR);
        return result;
    }

    /// <summary>
    /// Finds line segments, keeps those within 25° of horizontal and takes their median angle. The
    /// image is rotated about its centre by that angle at the same size, with edge pixels filling
    /// the corners.
    /// </summary>
    private static Mat Deskew(Mat source)
    {
        using var gray = new Mat();
        using var edges = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(gray, gray, new Size(3, 3), 0);
        Cv2.Canny(gray, edges, 50, 150);
        // The vote threshold is max(30, width/20), the minimum segment length is max(30,
        // width/10), and the maximum gap is 12 px. For a 1200 px wide image these are 60 and 120.
        var lines = Cv2.HoughLinesP(edges, 1, Math.PI / 180,
            Math.Max(30, source.Width / 20), Math.Max(30, source.Width / 10), 12);
        var angles = lines.Select(line => Math.Atan2(line.P2.Y - line.P1.Y,
                line.P2.X - line.P1.X) * 180 / Math.PI)
            .Where(angle => Math.Abs(angle) < 25 || Math.Abs(Math.Abs(angle) - 180) < 25)
            .Select(angle => Math.Abs(angle) > 90 ? angle - Math.Sign(angle) * 180 : angle)
            .ToArray();
        if (angles.Length == 0) return source.Clone();
        // With an even count this takes the upper of the two middle values.
        var median = angles.OrderBy(value => value).ElementAt(angles.Length / 2);
        // Tilts under 0.35° are left alone to avoid needless resampling.
        if (Math.Abs(median) < 0.35) return source.Clone();
        using var matrix = Cv2.GetRotationMatrix2D(new Point2f(source.Width / 2f, source.Height / 2f), median, 1);
        var result = new Mat();
        Cv2.WarpAffine(source, result, matrix, new Size(source.Width, source.Height),
            InterpolationFlags.Linear, BorderTypes.Replicate);
        return result;
    }

    /// <summary>
    /// Otsu's inverted threshold makes dark regions foreground. Outer contours are tried from
    /// largest to smallest. The first one covering at least 20% of the image that simplifies to
    /// four corners is warped to a rectangle; otherwise a copy of the source is returned.
    /// </summary>
    private static Mat NormalizePerspective(Mat source)
    {
        using var gray = new Mat();
        using var mask = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.Threshold(gray, mask, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
        Cv2.FindContours(mask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var minimumArea = source.Width * source.Height * 0.20;
        foreach (var contour in contours.OrderByDescending(contour => Cv2.ContourArea(contour)))
        {
            // Contours are sorted by descending area, so once one is too small every later one is
            // too. For a 1000x800 image the cutoff is 160000.
            if (Cv2.ContourArea(contour) < minimumArea) break;
            var perimeter = Cv2.ArcLength(contour, true);
            // Tolerance of 2% of the perimeter.
            var quadrilateral = Cv2.ApproxPolyDP(contour, perimeter * 0.02, true);
            if (quadrilateral.Length != 4) continue;
            return Warp(source, quadrilateral.Select(point => new Point2f(point.X, point.Y)).ToArray());
        }
        return source.Clone();
    }

    /// <summary>
    /// Orders corners as top-left, top-right, bottom-right and bottom-left. Smallest x+y gives
    /// top-left, largest x−y gives top-right, largest x+y gives bottom-right and smallest x−y gives
    /// bottom-left.
    /// </summary>
    private static Mat Warp(Mat source, Point2f[] points)
    {
        var ordered = new[]
        {
            points.MinBy(point => point.X + point.Y),
            points.MaxBy(point => point.X - point.Y),
            points.MaxBy(point => point.X + point.Y),
            points.MinBy(point => point.X - point.Y)
        };
        // The output size uses the longer of each pair of opposite edges, so the crop is not
        // shrunk.
        var width = (int)Math.Max(Distance(ordered[0], ordered[1]), Distance(ordered[2], ordered[3]));
        var height = (int)Math.Max(Distance(ordered[0], ordered[3]), Distance(ordered[1], ordered[2]));
        // A side under 100 px is treated as a false detection and the image is kept as is.
        if (width < 100 || height < 100) return source.Clone();
        var destination = new[]
        {
            new Point2f(0, 0), new Point2f(width - 1, 0), new Point2f(width - 1, height - 1), new Point2f(0, height - 1)
        };
        using var matrix = Cv2.GetPerspectiveTransform(ordered, destination);
        var result = new Mat();
        Cv2.WarpPerspective(source, result, matrix, new Size(width, height),
            InterpolationFlags.Linear, BorderTypes.Replicate);
        return result;
    }

    private static double Distance(Point2f left, Point2f right) =>
        Math.Sqrt(Math.Pow(left.X - right.X, 2) + Math.Pow(left.Y - right.Y, 2));
}

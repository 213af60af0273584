/*
 * Reads one line of text from an image with three local PP-OCRv5 ONNX models run in turn. The
 * public recognizer gets a PpOcrRuntime from the model service under "ocr.pp-ocrv5", supplying a
 * factory that builds it from the model directory, then passes it the image. The runtime forces
 * three channels, crops the largest region in the detector's probability map, rotates the crop 180
 * degrees when the classifier says so, and decodes the recognizer output into text with an average
 * confidence. All three stages share CreateTensor, which turns a BGR image into a normalized
 * 1x3xHxW float tensor in RGB order.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using TalriVel.Core.Models;
using TalriVel.Module.AttendanceRecognition.Models;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>使用随模型发布的本地 PP-OCRv5 ONNX 文件识别图像文字。</summary>
public sealed class PpOcrTextRecognizer(IAiModelService models) : IAttendanceTextRecognizer
{
    /// <inheritdoc />
    public Task<OcrTextPrediction> RecognizeAsync(Mat image, CancellationToken cancellationToken = default) =>
        RecognizeCoreAsync(image, cancellationToken);

    private async Task<OcrTextPrediction> RecognizeCoreAsync(Mat image, CancellationToken cancellationToken)
    {
        var runtime = await models.LoadAsync(
            "ocr.pp-ocrv5",
            (directory, _) => Task.FromResult(new PpOcrRuntime(directory)),
            cancellationToken);
        return runtime.Recognize(image);
    }
}

/// <summary>
/// Holds the three inference sessions and the character table for its whole lifetime; Dispose
/// releases the sessions.
/// </summary>
internal sealed class PpOcrRuntime : IDisposable
{
    private readonly InferenceSession detector;
    private readonly InferenceSession recognizer;
    private readonly InferenceSession classifier;
    private readonly string[] characters;

    public PpOcrRuntime(string directory)
    {
        detector = new InferenceSession(Path.Combine(directory, "det.onnx"));
        recognizer = new InferenceSession(Path.Combine(directory, "rec.onnx"));
        classifier = new InferenceSession(Path.Combine(directory, "cls.onnx"));
        var keys = File.ReadAllLines(Path.Combine(directory, "ppocr_keys_v1.txt"));
        // Index 0 is an empty entry that RecognizeText treats as the blank and skips, key lines
        // follow from index 1, and a space is appended last.
        characters = ["", .. keys, " "];
    }

    public OcrTextPrediction Recognize(Mat source)
    {
        if (source.Empty())
        {
            return OcrTextPrediction.Empty;
        }
        // Every stage returns a new Mat, never its input, so each intermediate can be disposed
        // here independently.
        using var color = EnsureColor(source);
        using var detected = DetectTextRegion(color);
        using var corrected = CorrectOrientation(detected);
        return RecognizeText(corrected);
    }

    private Mat DetectTextRegion(Mat source)
    {
        // The longest side is limited to 960 and images are never enlarged; each side is then
        // rounded up to a multiple of 32, minimum 32. E.g. 1920x1080 gives scale 0.5, then
        // 960x540, and 540 becomes 544.
        var scale = Math.Min(1.0, 960.0 / Math.Max(source.Width, source.Height));
        var width = Math.Max(32, ((int)Math.Round(source.Width * scale) + 31) / 32 * 32);
        var height = Math.Max(32, ((int)Math.Round(source.Height * scale) + 31) / 32 * 32);
        using var resized = new Mat();
        Cv2.Resize(source, resized, new Size(width, height));
        var tensor = CreateTensor(resized, 0.485f, 0.456f, 0.406f, 0.229f, 0.224f, 0.225f);
        using var results = detector.Run([NamedOnnxValue.CreateFromTensor(detector.InputMetadata.Keys.First(), tensor)]);
        var output = results.First().AsTensor<float>();
        if (output.Rank != 4)
        {
            return source.Clone();
        }

        var mask = new Mat(height, width, MatType.CV_8UC1);
        try
        {
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // The probability map may differ in size from the resized input, so each mask
                // pixel takes the map cell at the proportional index, clamped to the last row or
                // column, and is set where the value reaches 0.3.
                var modelY = Math.Min(output.Dimensions[2] - 1, y * output.Dimensions[2] / height);
                var modelX = Math.Min(output.Dimensions[3] - 1, x * output.Dimensions[3] / width);
                mask.Set(y, x, output[0, 0, modelY, modelX] >= 0.3f ? (byte)255 : (byte)0);
            }
            Cv2.FindContours(mask, out var contours, out _, RetrievalModes.External,
                ContourApproximationModes.ApproxSimple);
            // Only the largest external contour is used; with none, or one under 1% of the resized
            // area (5222 px at 960x544), the whole image is passed on.
            var contour = contours.OrderByDescending(item => Cv2.ContourArea(item)).FirstOrDefault();
            if (contour is null || Cv2.ContourArea(contour) < width * height * 0.01)
            {
                return source.Clone();
            }
            var rect = Cv2.BoundingRect(contour);
            // The model's text map is shrunk inside the glyphs, so the box is widened by its area
            // times 1.5 over its perimeter (at least 2 px), clamped to the resized bounds.
            var margin = Math.Max(2, (int)Math.Round(rect.Width * rect.Height * 1.5 / (2.0 * (rect.Width + rect.Height))));
            // E.g. a 200x20 box gets margin round(6000 / 440) = 14, growing it to 228x48 unless an
            // edge cuts it.
            rect = new Rect(
                Math.Max(0, rect.X - margin),
                Math.Max(0, rect.Y - margin),
                Math.Min(width - Math.Max(0, rect.X - margin), rect.Width + margin * 2),
                Math.Min(height - Math.Max(0, rect.Y - margin), rect.Height + margin * 2));
            // Each axis is mapped back by its own resize ratio, since rounding to multiples of 32
            // stretches the sides apart from scale, and the result is then clipped to the source.
            var original = new Rect(
                rect.X * source.Width / width,
                rect.Y * source.Height / height,
                Math.Max(1, rect.Width * source.Width / width),
                Math.Max(1, rect.Height * source.Height / height));
            // A crop of 1 px or less on either side falls back to the whole image; Clone copies
            // the region so the result does not share the source's pixels.
            original = original.Intersect(new Rect(0, 0, source.Width, source.Height));
            return original.Width > 1 && original.Height > 1 ? new Mat(source, original).Clone() : source.Clone();
        }
        finally
        {
            mask.Dispose();
        }
    }

    private Mat CorrectOrientation(Mat source)
    {
        using var resized = new Mat();
        // The classifier input is always 160x80 whatever the aspect ratio, and 0.5 mean and scale
        // map 0..255 to -1..1.
        Cv2.Resize(source, resized, new Size(160, 80));
        var tensor = CreateTensor(resized, .5f, .5f, .5f, .5f, .5f, .5f);
        using var results = classifier.Run([NamedOnnxValue.CreateFromTensor(classifier.InputMetadata.Keys.First(), tensor)]);
        var output = results.First().AsTensor<float>();
        // A 180-degree turn happens only when class 1 scores strictly above class 0; any other
        // output shape keeps the image as is.
        if (output.Rank != 2 || output.Dimensions[1] < 2 || output[0, 1] <= output[0, 0])
        {
            return source.Clone();
        }
        var rotated = new Mat();
        Cv2.Rotate(source, rotated, RotateFlags.Rotate180);
        return rotated;
    }

    private OcrTextPrediction RecognizeText(Mat source)
    {
        // Height is fixed at 48 and width keeps the aspect ratio, clamped to 32..640 and rounded
        // up to a multiple of 8. E.g. 130x40 gives 156, then 160.
        var width = Math.Clamp((int)Math.Ceiling(source.Width * 48.0 / source.Height), 32, 640);
        width = (width + 7) / 8 * 8;
        using var resized = new Mat();
        Cv2.Resize(source, resized, new Size(width, 48));
        var tensor = CreateTensor(resized, .5f, .5f, .5f, .5f, .5f, .5f);
        var inputName = recognizer.InputMetadata.Keys.First();
        using var results = recognizer.Run([NamedOnnxValue.CreateFromTensor(inputName, tensor)]);
        var output = results.First().AsTensor<float>();
        if (output.Rank != 3)
        {
            throw new InvalidDataException("PP-OCRv5 识别模型输出维度不受支持。");
        }
        var rows = output.Dimensions[1];
        var classes = output.Dimensions[2];
        var text = new List<char>();
        var scores = new List<double>();
        var previous = -1;
        // Each row picks its most probable class, and a class is emitted only when it is not the
        // blank, differs from the previous row and lies inside the table. E.g. rows a, a, blank,
        // a, b give "aab".
        for (var row = 0; row < rows; row++)
        {
            // The PP-OCRv5 recognition graph ends in Softmax, so each row already holds the class
            // probabilities.
            var best = 0;
            var confidence = double.MinValue;
            for (var index = 0; index < classes; index++)
            {
                double probability = output[0, row, index];
                if (probability > confidence)
                {
                    confidence = probability;
                    best = index;
                }
            }
            if (best != 0 && best != previous && best < characters.Length)
            {
                text.AddRange(characters[best]);
                scores.Add(confidence);
            }
            previous = best;
        }
        // Confidence is the mean probability of emitted entries, 0 when none; trimmed edge spaces
        // still count toward it.
        return new OcrTextPrediction(new string(text.ToArray()).Trim(), scores.Count == 0 ? 0 : scores.Average());
    }

    private static DenseTensor<float> CreateTensor(
        Mat image,
        float meanR,
        float meanG,
        float meanB,
        float scaleR,
        float scaleG,
        float scaleB)
    {
        var height = image.Height;
        var width = image.Width;
        var tensor = new DenseTensor<float>([1, 3, height, width]);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // OpenCV stores 8-bit pixels as B, G, R, so Item2 fills the red plane first, each
            // value becoming (value / 255 - mean) / scale.
            var pixel = image.At<Vec3b>(y, x);
            tensor[0, 0, y, x] = (pixel.Item2 / 255f - meanR) / scaleR;
            tensor[0, 1, y, x] = (pixel.Item1 / 255f - meanG) / scaleG;
            tensor[0, 2, y, x] = (pixel.Item0 / 255f - meanB) / scaleB;
        }
        return tensor;
    }

    private static Mat EnsureColor(Mat source)
    {
        // A three-channel input is cloned so the caller always owns a separate Mat; any other
        // channel count goes through GRAY2BGR.
        if (source.Channels() == 3)
        {
            return source.Clone();
        }
        var converted = new Mat();
        Cv2.CvtColor(source, converted, ColorConversionCodes.GRAY2BGR);
        return converted;
    }

    public void Dispose()
    {
        detector.Dispose();
        recognizer.Dispose();
        classifier.Dispose();
    }
}

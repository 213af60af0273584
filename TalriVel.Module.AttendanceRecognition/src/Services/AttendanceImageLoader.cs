/*
 * Checks that the file exists and has a supported extension. For a PDF, the first page is rendered
 * to a uniquely named PNG under the module's data directory. The image that is actually read is
 * loaded with OpenCV as a colour matrix. The returned document holds the caller's path, the path
 * that was read and that matrix; the matrix is disposed here only when it is empty.
 */
using OpenCvSharp;
using PDFtoImage;
using TalriVel.Core;

namespace TalriVel.Module.AttendanceRecognition.Services;

/// <summary>
/// 负责读取用户选择的考勤图片、处理 PDF 渲染，并输出统一预览图像。
/// </summary>
public sealed class AttendanceImageLoader(IModulePathService paths) : IAttendanceImageLoader
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp" };

    /// <summary>
    /// 载入图片文件，支持直接读取 JPG/PNG/BMP 图片，以及将 PDF 渲染成 PNG 后再读取。
    /// </summary>
    public AttendanceImageDocument Load(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("考勤图片不存在。", path);
        // The extension is lowercased, so ".PDF" also takes the render path.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var imagePath = path;
        if (extension == ".pdf")
        {
            var directory = Path.Combine(paths.GetDataDirectory("AttendanceRecognition"), "OcrPreview");
            Directory.CreateDirectory(directory);
            // The GUID suffix stops repeated loads of the same PDF from overwriting each other;
            // these files are not removed here.
            imagePath = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(path)}-{Guid.NewGuid():N}.png");
            using var stream = File.OpenRead(path);
            // PDF 的第一页作为本次识别的原始图像
            Conversion.SavePng(imagePath, stream, Index.Start);
        }
        else if (!ImageExtensions.Contains(extension)) throw new NotSupportedException("仅支持 JPG、PNG、BMP 和 PDF 文件。");
        // ImRead does not throw on unreadable content; it returns an empty matrix, which is
        // checked next.
        var matrix = Cv2.ImRead(imagePath, ImreadModes.Color);
        if (matrix.Empty())
        {
            matrix.Dispose();
            throw new InvalidDataException("无法读取图片内容，文件可能已损坏。");
        }
        return new AttendanceImageDocument(path, imagePath, matrix);
    }
}

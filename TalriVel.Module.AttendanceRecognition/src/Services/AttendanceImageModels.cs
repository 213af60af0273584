/*
 * Records bundle OpenCV images with their paths or preprocessed variants, and disposing a record
 * frees each Mat it holds.
 */
using System;
using OpenCvSharp;

namespace TalriVel.Module.AttendanceRecognition.Services;

public sealed record AttendanceImageDocument(
    string SourcePath,
    string PreviewPath,
    Mat Image) : IDisposable
{
    public void Dispose()
    {
        Image.Dispose();
    }
}

public sealed record AttendancePreprocessedImage(Mat Color, Mat Binary) : IDisposable
{
    public void Dispose()
    {
        // Both Mats become unusable after this call.
        Color.Dispose();
        Binary.Dispose();
    }
}

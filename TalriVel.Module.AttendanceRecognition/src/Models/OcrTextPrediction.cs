namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>Dự đoán OCR của một crop chữ.</summary>
public sealed record OcrTextPrediction(string Text, double Confidence)
{
    /// <summary>Dự đoán rỗng với độ tin cậy bằng 0.</summary>
    public static OcrTextPrediction Empty { get; } = new("", 0);
}

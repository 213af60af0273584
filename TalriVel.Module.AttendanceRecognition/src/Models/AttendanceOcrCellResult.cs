namespace TalriVel.Module.AttendanceRecognition.Models;

/// <summary>Một ô công: gồm thông tin suy luận và trạng thái cần kiểm tra thủ công.</summary>
public sealed record AttendanceOcrCellResult(
    int Day,
    string Status,
    double Confidence,
    string OcrText,
    bool RequiresReview);

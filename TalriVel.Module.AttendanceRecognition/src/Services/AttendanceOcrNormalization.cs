/*
 * Maps raw recognised cell text to a check mark, rest, leave or overtime, or to empty. The checks
 * run in order, so text matching several, such as "V班", yields the check mark.
 */
namespace TalriVel.Module.AttendanceRecognition.Services;

public static class AttendanceOcrNormalization
{
    public static string NormalizeStatus(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0) return "";
        if (value.Contains('V') || value.Contains('v') || value.Contains('√') || value.Contains('✓') || value.Contains('✔')) return "√";
        if (value.Contains('休') || value.Contains('歇') || value.Contains('息')) return "休";
        if (value.Contains('假')) return "请假";
        if (value.Contains('班')) return "加班";
        return "";
    }
}

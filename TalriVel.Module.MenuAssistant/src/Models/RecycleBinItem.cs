/*
 * Immutable record for one deleted menu or draft, adding computed values for showing it as a
 * recycle-bin card.
 */
namespace TalriVel.Module.MenuAssistant.Models;

public sealed record RecycleBinItem(
    Guid Id,
    RecycleBinItemKind Kind,
    Guid OriginalId,
    string Name,
    string MenuText,
    DateTime DeletedAt)
{
    /// <summary>
    /// Whole elapsed days since deletion are subtracted from 10 and clamped at zero, so an item
    /// deleted 3.7 days ago gives 10 - 3 = 7.
    /// </summary>
    public int RemainingDays =>
        Math.Max(0, 10 - (int)Math.Floor((DateTime.Now - DeletedAt).TotalDays));

    public string KindName =>
        Kind == RecycleBinItemKind.Menu ? "菜单" : "草稿";

    public DateTime DisplayDate { get; init; } = DeletedAt;

    public string MealPeriod { get; init; } = "中餐";

    public string DeletedDevice { get; init; } = string.Empty;

    public string DeleteReason { get; init; } = string.Empty;

    public DateTime? RestoredAt { get; init; }

    public string CardDisplayText
    {
        get
        {
            var lines = MenuText
                .Replace("\r\n", "\n")
                .Split('\n');
            // Text of up to 15 lines comes back unchanged, while longer text keeps its first 14
            // lines plus a final ellipsis line.
            if (lines.Length <= 15)
            {
                return MenuText;
            }

            return string.Join(Environment.NewLine, lines.Take(14)) + Environment.NewLine + "……";
        }
    }
}

/*
 * Turns a menu record's notes into footer lines for printing. Each non-blank internal note, then
 * public note, is trimmed and given the remark prefix.
 */
using TalriVel.Module.MenuAssistant.Models;

namespace TalriVel.Module.MenuAssistant.Services;

public static class MenuPrintLayout
{
    public static IReadOnlyList<string> BuildFooterLines(MenuRecord menu)
    {
        var footer = new List<string>();
        if (!string.IsNullOrWhiteSpace(menu.InternalNotes))
        {
            footer.Add("备注：" + menu.InternalNotes.Trim());
        }

        if (!string.IsNullOrWhiteSpace(menu.Notes))
        {
            footer.Add("备注：" + menu.Notes.Trim());
        }

        // Two empty entries come first as spacer lines above the notes; with no notes the result
        // is an empty array.
        return footer.Count == 0
            ? Array.Empty<string>()
            : [string.Empty, string.Empty, .. footer];
    }
}

/*
 * Filters update history records by status, version prefix and time window, then returns them as a
 * list ordered newest first.
 */
using System.Collections.Generic; using System.Linq; using System.Text;

namespace TalriVel.Module.UpdateCenter.Models;

public static class UpdateHistoryFilter
{
    public static IReadOnlyList<UpdateHistoryRecord> Apply(IEnumerable<UpdateHistoryRecord> source, string? status, string? version, string? timeRange, DateTimeOffset now)
    {
        IEnumerable<UpdateHistoryRecord> filtered = source;
        // Null, blank or "全部" skips this filter; otherwise StatusText must equal it exactly, case
        // included.
        if (!string.IsNullOrWhiteSpace(status) && status != "全部")
            filtered = filtered.Where(x => x.StatusText == status);

        if (!string.IsNullOrWhiteSpace(version) && version != "全部")
        {
            // A trailing ".x" leaves a dot-ended prefix, so "v2.x" becomes "2." and matches
            // "2.1.0" but not "20.0".
            var prefix = version.EndsWith(".x", StringComparison.OrdinalIgnoreCase) ? version[..^1] : version;
            filtered = filtered.Where(x => x.EffectiveNewVersion.TrimStart('v', 'V').StartsWith(prefix.TrimStart('v', 'V'), StringComparison.OrdinalIgnoreCase));
        }

        // Unknown or null ranges give MinValue and keep every record; the first case starts at
        // midnight of now's date, in now's offset.
        var earliest = timeRange switch
        {
            "今天" => new DateTimeOffset(now.Date, now.Offset),
            "最近7天" => now.AddDays(-7),
            "最近30天" => now.AddDays(-30),
            _ => DateTimeOffset.MinValue
        };

        return filtered
            .Where(x => x.UpdatedAt >= earliest)
            .OrderByDescending(x => x.UpdatedAt)
            .ToList();
    }
}

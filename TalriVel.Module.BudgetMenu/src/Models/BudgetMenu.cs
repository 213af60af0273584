/*
 * Models a budget meal plan, where a team owns days and each day owns meals, and converts each
 * meal to and from plain text. Compose writes a meal as a text block of header lines, a blank line
 * and then the menu. Apply parses a block of that shape back into the meal's fields, so
 * EditableContent can make a round trip. BuildPersistedMenuText adds escort and note lines after a
 * three-newline gap, and GetPersistedMenuBody and GetPersistedFooterText split that gap apart
 * again. For display, escort dishes get a ☆ through MarkEscortDishes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TalriVel.Module.BudgetMenu.Models;

/// <summary>
/// Root of a plan: it reaches every meal through Days, and each derived property below is
/// recomputed on every read.
/// </summary>
public sealed class BudgetMenuTeam
{
    public System.Guid Id { get; set; } = System.Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public int PlannedMealCount { get; set; } = 8;
    public string BookingPerson { get; set; } = string.Empty;
    public string DiningLocation { get; set; } = string.Empty;
    public int DefaultGuestCount { get; set; }
    public decimal? DefaultMealStandard { get; set; }
    public BudgetMealStandardUnit DefaultMealStandardUnit { get; set; }
    public string DefaultMealStandardUnitLabel => BudgetMealStandardUnits.Label(DefaultMealStandardUnit);
    public int DefaultTableCount { get; set; } = 1;
    public string UnifiedNotes { get; set; } = string.Empty;
    public bool HasEscortMeal { get; set; }
    public int EscortGuestCount { get; set; }
    public string EscortLocation { get; set; } = string.Empty;
    public bool ShowMealStandardOnOutput { get; set; }
    public bool ShowActualMealStandardOnOutput { get; set; } = true;
    public bool ShowTeamOnOutput { get; set; } = true;
    public bool ShowMealSequenceOnOutput { get; set; } = true;
    public bool IsUndatedPreplan { get; set; }
    public System.DateTime CreatedAt { get; set; } = System.DateTime.Now;
    public System.DateTime UpdatedAt { get; set; } = System.DateTime.Now;
    public List<BudgetMenuDay> Days { get; set; } = new();
    /// <summary>
    /// Counts meals across all days and feeds MealProgress; for example, 3 days of 2 meals with
    /// PlannedMealCount 8 gives "已排 6/8 餐".
    /// </summary>
    public int SavedMealCount => Days.Sum(x => x.Meals.Count);
    /// <summary>
    /// Flattens every day's meals into cards ordered by Sequence; OrderBy is stable, so meals with
    /// equal sequences keep their day order. It is rebuilt on each read and left out of JSON
    /// because it derives from Days.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<BudgetLibraryMealCard> LibraryCards =>
        Days.SelectMany(day => day.Meals.Select(meal => new BudgetLibraryMealCard(this, day, meal)))
            .OrderBy(card => card.Meal.Sequence)
            .ToList();
    /// <summary>
    /// GroupBy keeps the order in which periods first appear in the sorted cards, so groups follow
    /// each period's lowest sequence and cards inside a group stay sorted.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<BudgetLibraryMealGroup> LibraryMealGroups =>
        LibraryCards.GroupBy(card => card.Meal.MealPeriod)
            .Select(group => new BudgetLibraryMealGroup(group.Key, group.ToList()))
            .ToList();
    public string MealProgress => $"已排 {SavedMealCount}/{PlannedMealCount} 餐";
    /// <summary>
    /// The team-level footer depends on the HasEscortMeal flag, whereas BudgetMeal derives its own
    /// HasEscortMeal from its count and location.
    /// </summary>
    public string EscortSummary =>
        HasEscortMeal ? BudgetMealText.BuildEscortFooter(EscortLocation, EscortGuestCount) : string.Empty;
}

public sealed class BudgetMenuDay
{
    public System.Guid Id { get; set; } = System.Guid.NewGuid();
    public System.Guid TeamId { get; set; }
    public System.DateTime UseDate { get; set; } = System.DateTime.Today;
    public int TableCount { get; set; } = 1;
    public int GuestCount { get; set; }
    public decimal? MealStandard { get; set; }
    public string Notes { get; set; } = string.Empty;
    public List<BudgetMeal> Meals { get; set; } = new();
    /// <summary>
    /// Month and day only, without padding; 5 March gives "3月5日".
    /// </summary>
    public string DisplayDate => UseDate.ToString("M月d日");
    /// <summary>
    /// Each meal becomes its title line followed by its starred menu, and meals are separated by
    /// one blank line and taken in Sequence order.
    /// </summary>
    public string FullMenuText =>
        string.Join(System.Environment.NewLine + System.Environment.NewLine, Meals.OrderBy(x => x.Sequence)
            .Select(x => x.DisplayTitle + System.Environment.NewLine + x.DisplayMenuText));
}

public sealed class BudgetMeal
{
    public System.Guid Id { get; set; } = System.Guid.NewGuid();
    public System.Guid DayId { get; set; }
    public int Sequence { get; set; }
    public string MealPeriod { get; set; } = "中餐";
    public string DiningLocation { get; set; } = string.Empty;
    public int GuestCount { get; set; }
    public decimal? MealStandard { get; set; }
    public BudgetMealStandardUnit MealStandardUnit { get; set; }
    public decimal? ActualMealStandard { get; set; }
    public string MenuText { get; set; } = string.Empty;
    public System.DateTime UseDate { get; set; } = System.DateTime.Today;
    public int TableCount { get; set; } = 1;
    public string Notes { get; set; } = string.Empty;
    public string EscortDishLines { get; set; } = string.Empty;
    public int EscortGuestCount { get; set; }
    public string EscortLocation { get; set; } = string.Empty;
    /// <summary>
    /// There is no stored flag here: setting the count to 0 and blanking the location is the only
    /// way to drop the escort footer.
    /// </summary>
    public bool HasEscortMeal => EscortGuestCount > 0 || !string.IsNullOrWhiteSpace(EscortLocation);
    public string EscortSummary =>
        HasEscortMeal ? BudgetMealText.BuildEscortFooter(EscortLocation, EscortGuestCount) : string.Empty;
    /// <summary>
    /// Sequence 3 gives "第3餐".
    /// </summary>
    public string DisplayTitle => $"第{Sequence}餐";
    public bool HasActualMealStandard => ActualMealStandard.HasValue;
    /// <summary>
    /// The 0.## format drops trailing zeros, so 120.50 with a per-person unit gives "实际餐标
    /// 120.5元/位".
    /// </summary>
    public string ActualMealStandardLabel => ActualMealStandard.HasValue
        ? $"实际餐标 {ActualMealStandard:0.##}{BudgetMealStandardUnits.Label(MealStandardUnit)}"
        : string.Empty;
    public string DisplayMenuText => BudgetMenuText.MarkEscortDishes(MenuText, EscortDishLines);
    /// <summary>
    /// The getter composes the dated text block and the setter parses it back through Apply, which
    /// changes only the fields it finds in the header but always replaces MenuText.
    /// </summary>
    public string EditableContent
    {
        get => BudgetMealText.ComposeForEditor(this, includeDate: true);
        set => BudgetMealText.Apply(this, value);
    }
}

public static class BudgetMealText
{
    /// <summary>
    /// Example: 3月5日, 中餐, location A厅, 10 guests, 100 per person and 2 tables give the lines "3月5日
    /// 中餐", "A厅", "10位  100元/位", "2桌", a blank line, then the menu. The guest line is always
    /// written, even for 0 guests, while the table line appears only above one table.
    /// </summary>
    public static string Compose(BudgetMeal meal, bool includeDate = true)
    {
        var lines = new List<string>();
        // A period of "无" is written as empty, and empty parts are dropped, so the header line
        // disappears when there is neither a date nor a period.
        var header = string.Join("  ", new[] { includeDate ? meal.UseDate.ToString("M月d日") : string.Empty, string.Equals(meal.MealPeriod?.Trim(), "无", System.StringComparison.Ordinal) ? string.Empty : meal.MealPeriod?.Trim() ?? string.Empty }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (!string.IsNullOrWhiteSpace(header)) lines.Add(header);
        if (!string.IsNullOrWhiteSpace(meal.DiningLocation)) lines.Add(meal.DiningLocation.Trim());
        lines.Add(meal.MealStandard.HasValue ? $"{meal.GuestCount}位  {meal.MealStandard:0.##}{BudgetMealStandardUnits.Label(meal.MealStandardUnit)}" : $"{meal.GuestCount}位");
        if (meal.TableCount > 1) lines.Add($"{meal.TableCount}桌");
        if (!string.IsNullOrWhiteSpace(meal.MenuText))
        {
            // This blank line is the only blank among the header lines, and ComposeForDisplay and
            // AddEditorNumbers use the first blank line to find where the menu starts.
            lines.Add(string.Empty);
            lines.Add(meal.MenuText.Trim());
        }
        return string.Join(System.Environment.NewLine, lines);
    }

    public static string ComposeForEditor(BudgetMeal meal, bool includeDate = true) => Compose(meal, includeDate);

    /// <summary>
    /// Numbers the dish lines that follow the first blank line, or every line when there is no
    /// blank line. Known section headings stay unnumbered, and lines rejected by
    /// EditorDishNumberingPolicy are skipped. Old numbers are stripped before renumbering, so a
    /// second run gives the same numbers.
    /// </summary>
    public static string AddEditorNumbers(string text)
    {
        var headers = new HashSet<string>(new[] { "冷菜", "餐前水果", "冷饮", "热菜", "汤羹", "点心", "主食", "水果", "餐后水果", "饮品", "其他" }, System.StringComparer.Ordinal);
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var firstBlank = System.Array.FindIndex(lines, string.IsNullOrWhiteSpace);
        var firstDish = firstBlank < 0 ? 0 : firstBlank + 1;
        // Chooses the mode: when a 热菜 heading exists, nothing before it is numbered, and every
        // dish after it is numbered.
        var hotDishHeadingExists = lines.Skip(firstDish).Any(line => line.Trim() == "热菜");
        var hotDishStarted = false;
        var next = 1;
        string currentHeader = null;

        for (var index = 0; index < lines.Length; index++)
        {
            if (index < firstDish) continue;
            var trimmed = lines[index].Trim();
            if (headers.Contains(trimmed))
            {
                currentHeader = trimmed;
                if (trimmed == "热菜") hotDishStarted = true;
                continue;
            }
            if (string.IsNullOrWhiteSpace(trimmed) || TalriVel.Core.EditorDishNumberingPolicy.IsExcluded(trimmed)) continue;

            // Without a 热菜 heading, lines under 冷菜, 餐前水果 or 冷饮 are skipped and other lines are
            // classified. The first hot line starts numbering for everything after it; for
            // example, "凉拌木耳", "红烧肉", "果盘" becomes "凉拌木耳", "1. 红烧肉", "2. 果盘".
            if (!hotDishStarted)
            {
                // Legacy editor text had no 热菜 heading: number from the first bucketed dish line.
                var becameHotDish = !hotDishHeadingExists
                    && currentHeader is not ("冷菜" or "餐前水果" or "冷饮");
                if (becameHotDish == false)
                {
                    continue;
                }

                var classified = ClassifyEditorDish(trimmed);
                if (classified is "冷菜" or "水果" or "饮品")
                {
                    continue;
                }

                hotDishStarted = true;
            }
            // Numbered lines come out trimmed, and unnumbered lines are left exactly as they were.
            lines[index] = $"{next++}. {RemoveEditorNumber(trimmed)}";
        }
        return string.Join(System.Environment.NewLine, lines);
    }

    /// <summary>
    /// Keywords are checked in a fixed order, so the first group to match wins: a line containing
    /// both 凉拌 and 茶 counts as 冷菜. Anything with no match is 热菜.
    /// </summary>
    private static string ClassifyEditorDish(string value)
    {
        var line = RemoveEditorNumber(value).Trim();
        if (line.Contains("冷盘", System.StringComparison.Ordinal) || line.Contains("味碟", System.StringComparison.Ordinal)
            || line.Contains("凉拌", System.StringComparison.Ordinal))
        {
            return "冷菜";
        }

        if (line.Contains("水果", System.StringComparison.Ordinal) || line.Contains("果盘", System.StringComparison.Ordinal))
        {
            return "水果";
        }

        return line.Contains("冷饮", System.StringComparison.Ordinal)
            || line.Contains("饮料", System.StringComparison.Ordinal)
            || line.Contains("茶", System.StringComparison.Ordinal)
            || line.Contains("果汁", System.StringComparison.Ordinal)
            || line.Contains("可乐", System.StringComparison.Ordinal)
            ? "饮品"
            : "热菜";
    }

    /// <summary>
    /// Works on a copy so the stored meal is not changed; the copy drops the standard when
    /// showMealStandard is false and uses the starred menu.
    /// </summary>
    public static string ComposeForDisplay(
        BudgetMeal meal,
        bool showMealStandard,
        bool includeDate = true,
        bool showActualMealStandard = false,
        bool compactDishSpacing = false)
    {
        var displayMeal = new BudgetMeal
        {
            DiningLocation = meal.DiningLocation, UseDate = meal.UseDate, MealPeriod = meal.MealPeriod,
            GuestCount = meal.GuestCount, MealStandard = showMealStandard ? meal.MealStandard : null,
            MealStandardUnit = meal.MealStandardUnit, TableCount = meal.TableCount,
            MenuText = meal.DisplayMenuText
        };
        // Removing \r before splitting on \n gives the same lines whatever newline the text uses.
        var lines = Compose(displayMeal, includeDate).Replace("\r", string.Empty).Split('\n').ToList();
        if (showActualMealStandard && meal.ActualMealStandard.HasValue)
        {
            // Header lines are never blank, so the first blank line is the separator; inserting
            // there puts the label just above the menu, or at the end when there is no menu.
            var blankIndex = lines.FindIndex(string.IsNullOrWhiteSpace);
            if (blankIndex < 0)
            {
                blankIndex = lines.Count;
            }

            lines.Insert(blankIndex, meal.ActualMealStandardLabel);
        }

        // Only the first blank line, the header separator, is removed, and blank lines inside the
        // menu stay. The label is inserted first, so it ends up directly above the dishes.
        if (compactDishSpacing)
        {
            var blankIndex = lines.FindIndex(string.IsNullOrWhiteSpace);
            if (blankIndex >= 0) lines.RemoveAt(blankIndex);
        }

        return string.Join(System.Environment.NewLine, lines);
    }

    /// <summary>
    /// Removes an earlier footer before appending a new one, so saving again does not stack
    /// footers. A footer is the text after the last "\n\n\n" when every non-empty line there starts
    /// with 司陪： or 备注：. An empty tail also counts and is cut.
    /// </summary>
    public static string BuildPersistedMenuText(BudgetMeal meal, string unifiedNotes = null)
    {
        var text = (meal.MenuText ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var blankGap = text.LastIndexOf("\n\n\n", System.StringComparison.Ordinal);
        if (blankGap >= 0)
        {
            var trailingFooterLines = text.Substring(blankGap + 3).Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();
            if (trailingFooterLines.All(line => line.StartsWith("司陪：", System.StringComparison.Ordinal)
                    || line.StartsWith("备注：", System.StringComparison.Ordinal)))
            {
                text = text.Substring(0, blankGap);
            }
        }

        var footerLines = new List<string>();
        if (meal.HasEscortMeal)
        {
            footerLines.Add(BuildEscortFooter(meal.EscortLocation, meal.EscortGuestCount));
        }

        // The footer order is escort first, then the unified note, then the meal note. Notes that
        // become identical after trimming appear once.
        footerLines.AddRange(new[] { unifiedNotes, meal.Notes }
            .Where(note => !string.IsNullOrWhiteSpace(note))
            .Select(note => "备注：" + note.Trim())
            .Distinct(System.StringComparer.Ordinal));
        if (footerLines.Count == 0) return text.TrimEnd();
        // The gap is always "\n\n\n" while footer lines use Environment.NewLine; the readers below
        // convert \r\n first, so they find the gap either way.
        return text.TrimEnd() + "\n\n\n" + string.Join(System.Environment.NewLine, footerLines);
    }

    /// <summary>
    /// A blank location becomes "未填写地点" and a negative count is clamped to 0; ("", -2) gives
    /// "司陪：未填写地点--0人带☆的菜".
    /// </summary>
    public static string BuildEscortFooter(string location, int guestCount)
    {
        var place = string.IsNullOrWhiteSpace(location) ? "未填写地点" : location.Trim();
        return $"司陪：{place}--{System.Math.Max(0, guestCount)}人带☆的菜";
    }

    /// <summary>
    /// Unlike BuildPersistedMenuText, this needs at least one footer line, so an empty tail after
    /// the gap leaves the text whole, apart from trimming.
    /// </summary>
    public static string GetPersistedMenuBody(string text)
    {
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var blankGap = lines.LastIndexOf("\n\n\n", System.StringComparison.Ordinal);
        if (blankGap < 0) return lines.Trim();
        var trailingLines = lines.Substring(blankGap + 3).Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
        return trailingLines.Count > 0 && trailingLines.All(line =>
            line.StartsWith("司陪：", System.StringComparison.Ordinal)
            || line.StartsWith("备注：", System.StringComparison.Ordinal))
            ? lines.Substring(0, blankGap).TrimEnd()
            : lines.Trim();
    }

    /// <summary>
    /// Returns the trimmed footer lines, or empty when there is no gap or the tail holds any other
    /// line.
    /// </summary>
    public static string GetPersistedFooterText(string text)
    {
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var blankGap = lines.LastIndexOf("\n\n\n", System.StringComparison.Ordinal);
        if (blankGap < 0) return string.Empty;

        var trailingLines = lines.Substring(blankGap + 3).Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
        return trailingLines.Count > 0 && trailingLines.All(line =>
            line.StartsWith("司陪：", System.StringComparison.Ordinal)
            || line.StartsWith("备注：", System.StringComparison.Ordinal))
            ? string.Join(System.Environment.NewLine, trailingLines)
            : string.Empty;
    }

    /// <summary>
    /// Leading blank lines are dropped before header detection. A location line is accepted first
    /// or after the header lines only when the next line looks like a header, and each header loop
    /// stops once four header lines are collected. With no header lines, the whole text becomes
    /// MenuText and the other fields stay as they were.
    /// </summary>
    public static void Apply(BudgetMeal meal, string value)
    {
        var lines = (value ?? string.Empty).Replace("\r", string.Empty).Split('\n').ToList();
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0])) lines.RemoveAt(0);
        var headers = new List<string>();
        if (lines.Count > 1 && !IsHeader(lines[0]) && IsHeader(lines[1]))
        {
            headers.Add(lines[0].Trim());
            lines.RemoveAt(0);
        }
        while (lines.Count > 0 && headers.Count < 4 && IsHeader(lines[0]))
        {
            headers.Add(lines[0].Trim());
            lines.RemoveAt(0);
        }
        if (headers.Count > 0 && lines.Count > 1 && !IsHeader(lines[0]) && IsHeader(lines[1]))
        {
            headers.Add(lines[0].Trim());
            lines.RemoveAt(0);
            while (lines.Count > 0 && headers.Count < 4 && IsHeader(lines[0]))
            {
                headers.Add(lines[0].Trim());
                lines.RemoveAt(0);
            }
        }
        if (headers.Count == 0)
        {
            meal.MenuText = (value ?? string.Empty).Trim();
            return;
        }
        // Only location lines fail IsHeader, so the first one found becomes DiningLocation.
        var locationHeader = headers.FirstOrDefault(line => !IsHeader(line));
        if (!string.IsNullOrWhiteSpace(locationHeader)) meal.DiningLocation = locationHeader;
        var headerText = string.Join(" ", headers);
        var guest = System.Text.RegularExpressions.Regex.Match(headerText, @"(\d+)\s*位");
        if (guest.Success && int.TryParse(guest.Groups[1].Value, out var parsedGuestCount)) meal.GuestCount = System.Math.Max(0, parsedGuestCount);
        // The alternation tries 元/位 before 元, so "100元/位" is per person and a bare "100元" is per
        // table, matching Label.
        var standard = System.Text.RegularExpressions.Regex.Match(headerText, @"(\d+(?:\.\d+)?)\s*(元/位|元)");
        if (standard.Success && decimal.TryParse(standard.Groups[1].Value, out var parsedStandard)) { meal.MealStandard = parsedStandard; meal.MealStandardUnit = standard.Groups[2].Value == "元" ? BudgetMealStandardUnit.PerTable : BudgetMealStandardUnit.PerPerson; }
        // The meal keeps its existing year; an impossible day such as 2月30日 throws, is caught, and
        // leaves UseDate unchanged.
        var date = System.Text.RegularExpressions.Regex.Match(headerText, @"(\d{1,2})月(\d{1,2})日");
        if (date.Success && int.TryParse(date.Groups[1].Value, out var month) && int.TryParse(date.Groups[2].Value, out var day))
        {
            try { meal.UseDate = new System.DateTime(meal.UseDate.Year, month, day); } catch (System.ArgumentOutOfRangeException) { }
        }
        // 晚餐 wins over 中餐 or 午餐, and 午餐 is stored as 中餐; any other period stays as it was.
        if (headerText.Contains("晚餐", System.StringComparison.Ordinal)) meal.MealPeriod = "晚餐";
        else if (headerText.Contains("中餐", System.StringComparison.Ordinal) || headerText.Contains("午餐", System.StringComparison.Ordinal)) meal.MealPeriod = "中餐";
        var table = System.Text.RegularExpressions.Regex.Match(headerText, @"(\d+)\s*桌");
        // The table count is clamped to at least 1, so "0桌" stores 1.
        if (table.Success && int.TryParse(table.Groups[1].Value, out var parsedTableCount)) meal.TableCount = System.Math.Max(1, parsedTableCount);
        // Numbers added by AddEditorNumbers are stripped here, so they are never stored in
        // MenuText.
        meal.MenuText = string.Join(System.Environment.NewLine, lines.Select(RemoveEditorNumber)).Trim();
    }

    /// <summary>
    /// Removes a leading "12." or "3、" prefix with the spaces around it, then trailing spaces; "
    /// 2、 鱼香肉丝 " becomes "鱼香肉丝".
    /// </summary>
    private static string RemoveEditorNumber(string line) =>
        System.Text.RegularExpressions.Regex.Replace(line, @"^\s*\d+\s*[\.、]\s*", string.Empty).TrimEnd();

    /// <summary>
    /// A line counts as a header when it starts with a guest count or a date, is exactly a table
    /// count, or contains a meal-period word anywhere in it.
    /// </summary>
    private static bool IsHeader(string line)
    {
        var value = line.Trim();
        return System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d+位")
            || System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d+位\s*\d+(?:\.\d+)?元(?:/位)?$")
            || System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{1,2}月\d{1,2}日")
            || System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d+桌$")
            || value.Contains("晚餐", System.StringComparison.Ordinal)
            || value.Contains("中餐", System.StringComparison.Ordinal)
            || value.Contains("午餐", System.StringComparison.Ordinal);
    }
}

public static class BudgetMenuText
{
    /// <summary>
    /// Compares trimmed lines exactly and adds ☆ after trimming trailing spaces, without doubling a
    /// star; with 红烧肉 selected, "红烧肉  " becomes "红烧肉☆".
    /// </summary>
    public static string MarkEscortDishes(string menuText, string selectedLines)
    {
        var selected = (selectedLines ?? string.Empty)
            .Replace("\r", string.Empty)
            .Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .ToHashSet(System.StringComparer.Ordinal);
        return string.Join(System.Environment.NewLine, (menuText ?? string.Empty)
            .Replace("\r", string.Empty)
            .Split('\n')
            .Select(line => selected.Contains(line.Trim()) && !line.TrimEnd().EndsWith('☆')
                ? line.TrimEnd() + "☆"
                : line));
    }
}

public static class BudgetMealStandardUnits
{
    /// <summary>
    /// PerTable maps to "元" and every other value maps to "元/位"; Apply reads these two suffixes
    /// back into the same units.
    /// </summary>
    public static string Label(BudgetMealStandardUnit unit) =>
        unit == BudgetMealStandardUnit.PerTable ? "元" : "元/位";
}

/*
 * Turns file names into cleaned rename targets and proposes removal rules, without touching the
 * disk. CreatePreview walks the files from CollectTargets/CollectFiles, strips each stem with
 * NormalizeName (rules parsed by SplitRule), and formats the result with ApplyTemplate. It then
 * checks each target against existing entries and a shared `planned` set of paths claimed earlier
 * in the same run. On a clash it either marks a conflict or picks a numbered name with
 * FindAvailableName. SuggestRules scans stems with DomainRegex and tallies site-like markers into
 * ranked suggestions.
 */
using System.IO;
using System.Text.RegularExpressions;
using TalriVel.Module.RenameCleaner.Models;

namespace TalriVel.Module.RenameCleaner.Services;

public sealed class RenameCleanerEngine
{
    private static readonly Regex DomainRegex = new(@"(?:https?://)?((?:[A-Za-z0-9-]+\.)+(?:com|net|org|cc|tv|xyz|app|info|vip|club|me|io))(@|-|_)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public string NormalizeName(string stem, IEnumerable<string> rules, RenameCleanerOptions options)
    {
        var value = stem;
        var comparison = options.CaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var regexOptions = options.CaseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None;
        var parsed = rules.Select(SplitRule).ToList();
        // Non-regex rules run first because false sorts before true, and longer values run first
        // within each group. So "abc.com@" is removed before "abc.com" could leave a stray "@",
        // and regex rules only see already-trimmed text.
        foreach (var (type, rule) in parsed.OrderBy(x => x.Type == "正则").ThenByDescending(x => x.Value.Length))
        {
            // Skipping empty values also keeps the suffix loop from spinning, since EndsWith("")
            // is always true.
            if (string.IsNullOrEmpty(rule))
            {
                continue;
            }

            switch (type)
            {
                case "前缀":
                    // A prefix is removed once, while a suffix repeats: "Movie-x-x" with suffix
                    // "-x" becomes "Movie".
                    if (value.StartsWith(rule, comparison))
                    {
                        value = value[rule.Length..];
                    }

                    break;
                case "后缀":
                    while (value.EndsWith(rule, comparison))
                    {
                        value = value[..^rule.Length];
                    }

                    break;
                case "正则":
                    try
                    {
                        value = Regex.Replace(value, rule, string.Empty, regexOptions);
                    }
                    catch (ArgumentException)
                    {
                        // 无效正则不应中断整个文件夹扫描，跳过该规则。
                    }

                    break;
                case "任意位置":
                    // Escape makes the rule literal, and every occurrence is removed, not just the
                    // first.
                    value = Regex.Replace(value, Regex.Escape(rule), string.Empty, regexOptions);
                    break;
            }
        }


        if (options.CollapseSpaces)
        {
            // Runs after removal because stripping text often leaves doubled spaces, which are
            // then trimmed.
            value = Regex.Replace(value, @"\s+", " ");
        }

        return value.Trim();
    }

    public IReadOnlyList<RenamePreviewItem> CreatePreview(IEnumerable<string> folders, IEnumerable<string> rules, RenameCleanerOptions options)
    {
        var results = new List<RenamePreviewItem>();
        // Holds full target paths claimed by earlier files in this preview, compared ignoring
        // case, so two files cleaning to the same name collide.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var counter = 0;
        foreach (var path in CollectTargets(folders, options))
        {
            var name = Path.GetFileName(path);
            var extension = Path.GetExtension(name);
            var stem = Path.GetFileNameWithoutExtension(name);
            var clean = NormalizeName(stem, rules, options);
            // The counter advances for every file, including skipped or unchanged ones, so
            // template numbers follow enumeration order.
            var target = ApplyTemplate(clean, extension, options.Template, ++counter);
            string status = "无需处理", reason = "未命中规则";
            if (string.IsNullOrEmpty(clean))
            {
                status = "跳过";
                reason = "清理后文件名为空";
            }
            else if (target != name)
            {
                var targetPath = Path.Combine(Path.GetDirectoryName(path)!, target);
                // A case-only rename such as "movie.mp4" to "Movie.mp4" points at the file itself,
                // so its own existence is not a conflict.
                var sameFile = string.Equals(Path.GetFullPath(targetPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
                // planned.Add runs only when no file or folder blocks the target, which records
                // the path for the plain rename branch too.
                if ((!sameFile && (File.Exists(targetPath) || Directory.Exists(targetPath))) || !planned.Add(Path.GetFullPath(targetPath)))
                {
                    if (options.ConflictStrategy == RenameConflictStrategy.AppendNumber)
                    {
                        // This builds "stem (n)ext" from the templated stem, starting at n = 1 and
                        // skipping names taken on disk or already planned.
                        target = FindAvailableName(Path.GetDirectoryName(path)!, target[..^extension.Length], extension, planned);
                        targetPath = Path.Combine(Path.GetDirectoryName(path)!, target);
                        // Claims the numbered name so later files in the loop cannot pick it.
                        planned.Add(Path.GetFullPath(targetPath));
                        status = "可重命名";
                        reason = "冲突已自动追加编号";
                    }
                    else
                    {
                        status = "冲突";
                        reason = "目标文件已存在或与本次计划重复";
                    }
                }
                else
                {
                    status = "可重命名";
                    reason = "命中清理规则";
                }
            }

            // The last argument carries the target path only for conflicts; other statuses pass
            // null.
            results.Add(new(path, name, target, status, reason, RenameNameDifference.GetRemovedText(name, target), status == "冲突" ? Path.Combine(Path.GetDirectoryName(path)!, target) : null));
        }

        return results;
    }

    public IReadOnlyList<RenameSuggestion> SuggestRules(IEnumerable<string> folders, RenameCleanerOptions options)
    {
        // The tuple is copied out of the dictionary, so the incremented Count must be written back
        // at the end of the loop.
        var counters = new Dictionary<string, (int Count, List<string> Samples)>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in CollectFiles(folders, options))
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            foreach (Match match in DomainRegex.Matches(stem))
            {
                var host = match.Groups[1].Value.Split('.');
                var brand = string.Join('.', host.TakeLast(2));
                var key = brand + match.Groups[2].Value;
                if (!counters.TryGetValue(key, out var item))
                {
                    item = (0, new List<string>());
                }

                item.Count++;
                // Keeps at most three sample stems, and a stem with two matches can be added
                // twice.
                if (item.Samples.Count < 3)
                {
                    item.Samples.Add(stem);
                }

                counters[key] = item;
            }
        }

        // Two or more hits rate as high confidence. High-confidence items sort first, then by
        // count descending, then by rule text.
        return counters.Select(x => new RenameSuggestion(x.Key, x.Value.Count >= 2 ? "高置信" : "建议确认", x.Value.Count, "疑似广告网址或片源站标记", x.Value.Samples))
            .OrderBy(x => x.Level != "高置信").ThenByDescending(x => x.Count).ThenBy(x => x.Rule, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public IEnumerable<string> CollectFiles(IEnumerable<string> folders, RenameCleanerOptions options)
    {
        // Folders that do not exist are skipped without error.
        foreach (var folder in folders.Where(Directory.Exists))
        {
            IEnumerable<string> files;
            var option = options.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // AttributesToSkip = 0 includes hidden and system files, which the default options
            // skip, and IgnoreInaccessible skips unreadable subfolders.
            try { files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = option == SearchOption.AllDirectories, IgnoreInaccessible = true, AttributesToSkip = 0 }); }
            catch (UnauthorizedAccessException) { continue; }

            foreach (var file in files)
            {
                yield return file;
            }
        }
    }

    public IEnumerable<string> CollectTargets(IEnumerable<string> folders, RenameCleanerOptions options)
    {
        foreach (var file in CollectFiles(folders, options))
        {
            yield return file;
        }
    }

    private static string ApplyTemplate(string stem, string extension, RenameTemplate template, int index)
    {
        // FirstLetter on an empty stem falls to the default arm. Title lowercases first because
        // ToTitleCase leaves all-uppercase words as they are.
        var value = template.Case switch
        {
            RenameCase.Upper => stem.ToUpperInvariant(),
            RenameCase.Lower => stem.ToLowerInvariant(),
            RenameCase.FirstLetter when stem.Length > 0 => char.ToUpper(stem[0]) + stem[1..].ToLower(),
            RenameCase.Title => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(stem.ToLower()),
            _ => stem,
        };

        if (!string.IsNullOrWhiteSpace(template.Separator))
        {
            // Each run of spaces, underscores, dots or hyphens becomes one separator: "My.Movie -
            // 1" with "_" gives "My_Movie_1".
            value = Regex.Replace(value, @"[ _.-]+", template.Separator);
        }

        // With start 1 and padding 3, the third file gets "003", while padding 0 turns numbering
        // off.
        var number = template.NumberPadding > 0 ? (template.NumberStart + index - 1).ToString($"D{template.NumberPadding}") : string.Empty;
        var date = string.IsNullOrWhiteSpace(template.DateFormat) ? string.Empty : DateTime.Now.ToString(template.DateFormat);
        // The date is read from the clock on each call.
        return template.Prefix + number + date + value + template.Suffix + extension;
    }

    private static string FindAvailableName(string directory, string stem, string extension, HashSet<string> planned)
    {
        var number = 1;
        while (true)
        {
            // Tries "Movie (1).mp4", then "(2)" and so on until no file, folder or planned path
            // matches.
            var candidate = $"{stem} ({number}){extension}";
            var candidatePath = Path.Combine(directory, candidate);
            if (!File.Exists(candidatePath) && !Directory.Exists(candidatePath) && !planned.Contains(Path.GetFullPath(candidatePath)))
            {
                return candidate;
            }

            number++;
        }
    }

    /// <summary>
    /// Tags match case-sensitively, so "Prefix:x" becomes an anywhere rule for the whole text
    /// "Prefix:x".
    /// </summary>
    public static (string Type, string Value) SplitRule(string rule) => rule switch
    {
        _ when rule.StartsWith("prefix:", StringComparison.Ordinal) => ("前缀", rule[7..]),
        _ when rule.StartsWith("suffix:", StringComparison.Ordinal) => ("后缀", rule[7..]),
        _ when rule.StartsWith("regex:", StringComparison.Ordinal) => ("正则", rule[6..]),
        _ => ("任意位置", rule)
    };

    /// <summary>
    /// Reverses SplitRule, and any other type yields the bare value, which SplitRule reads back as
    /// an anywhere rule.
    /// </summary>
    public static string MakeRule(string type, string value) => type switch { "前缀" => "prefix:" + value, "后缀" => "suffix:" + value, "正则" => "regex:" + value, _ => value };
}

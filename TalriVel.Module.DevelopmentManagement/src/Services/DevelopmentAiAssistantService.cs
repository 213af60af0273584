/*
 * Builds plain Markdown analysis text for a development project from its four core documents,
 * using only keyword lists, regular expressions and term overlap. ReadKnowledgeAsync reads the
 * documents from disk once and condenses their sections into a ProjectKnowledge.
 * AnalyzeRequirement, GenerateEnhancedTask and GenerateReport then work on that object, while
 * DetectConflicts and GenerateVersionSummary take raw Markdown directly. Section entries come from
 * Entries, and rules are compared through Terms and SameSubject, which strip negation, modal words
 * and numbers so that two wordings of one matter overlap. ExportReportAsync is the only member
 * that writes to disk.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TalriVel.Core.Models;
using TalriVel.Module.DevelopmentManagement.Models;

namespace TalriVel.Module.DevelopmentManagement.Services;

/// <summary>
/// 本地开发助手：按规则读取项目的四份核心 Markdown 文档并生成分析文本，不加载模型、不访问网络。
/// </summary>
public sealed partial class DevelopmentAiAssistantService(IAiModelService models) : IDevelopmentAiAssistantService
{
    /// <summary>
    /// Section titles of the version record read by GenerateVersionSummary; this order is also the
    /// order of the counts and lists in the summary.
    /// </summary>
    private static readonly string[] VersionSections = ["当前版本", "已发布版本", "功能新增", "功能修改", "Bug修复", "数据库变化", "测试记录", "部署记录", "回滚记录"];
    /// <summary>
    /// Two-character words removed from every term set after the pairs are built, so common filler
    /// pairs never count toward the shared terms in SameSubject.
    /// </summary>
    private static readonly string[] StopTerms = ["需要", "可以", "必须", "应该", "应当", "进行", "时候", "一个", "所有", "以及", "或者", "如果", "已经", "这个", "相关"];

    /// <summary>
    /// Each area is matched by keywords in the requirement and names the sections of the core
    /// documents (DevelopmentDocumentService.Definitions) that the change should touch.
    /// </summary>
    private static readonly (string Area, string[] Keywords, string[] Documents)[] Areas =
    [
        ("界面与交互", ["界面", "页面", "窗口", "按钮", "布局", "显示", "交互", "弹窗", "列表", "主题", "UI"], ["需求基线.md › UI与交互需求", "开发规范.md › UI设计规范", "开发规范.md › 页面布局规范", "开发规范.md › 交互规范"]),
        ("数据与存储", ["数据", "数据库", "字段", "保存", "存储", "SQLite", "迁移", "备份"], ["需求基线.md › 数据规则", "开发规范.md › 数据规范", "开发规范.md › 数据安全", "版本记录.md › 数据库变化"]),
        ("识别与AI", ["识别", "OCR", "模型", "AI", "智能"], ["需求基线.md › 识别规则", "开发规范.md › AI协作规范", "开发规范.md › 模型资源规范", "未来规划.md › AI规划"]),
        ("打印", ["打印", "纸张", "页边距", "预览"], ["需求基线.md › 打印规则", "开发规范.md › 打印规范"]),
        ("同步与接口", ["同步", "云端", "服务器", "接口", "API", "网络", "上传", "下载"], ["开发规范.md › 同步规范", "开发规范.md › API规范"]),
        ("导入导出", ["导入", "导出", "Excel", "PDF", "Word"], ["需求基线.md › 功能需求"]),
        ("发布与部署", ["发布", "部署", "安装", "更新", "升级", "回滚"], ["版本记录.md › 部署记录", "版本记录.md › 回滚记录", "开发规范.md › 发布规范"]),
        ("测试与回归", ["测试", "回归", "验收", "Bug", "缺陷", "修复"], ["需求基线.md › 回归保护", "版本记录.md › 测试记录", "开发规范.md › 测试规范"])
    ];

    /// <summary>
    /// A bare 不 counts as negation unless one of the listed characters follows it, so 不显示 is
    /// negation while 不同 or 不少 is not. Longer forms such as 不需要 are listed before the bare 不, so
    /// Terms removes them whole. Case is ignored for the English words.
    /// </summary>
    [GeneratedRegex(@"禁止|不得|不能|不可|不允许|不要|不再|不需要|无需|不用|不必|取消|停用|关闭|去掉|移除|避免|\bnot\b|\bno\b|\bnever\b|\bdisabled?\b|不(?![同足少超低高大小多断仅只管论但过])", RegexOptions.IgnoreCase)]
    private static partial Regex NegationRegex();

    /// <summary>
    /// Modal words that Terms removes, so that 必须保存 and 可以保存 compare as the same wording.
    /// </summary>
    [GeneratedRegex(@"允许|可以|必须|需要|应该|应当|启用|开启|默认")]
    private static partial Regex ModalRegex();

    /// <summary>
    /// Integers or decimals. DetectConflicts compares the matched strings, so 10 and 10.0 count as
    /// different values.
    /// </summary>
    [GeneratedRegex(@"\d+(?:\.\d+)?")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"[A-Za-z][A-Za-z0-9_]+")]
    private static partial Regex WordRegex();

    [GeneratedRegex(@"[\u4e00-\u9fff]+")]
    private static partial Regex CjkRegex();

    /// <summary>
    /// Markers that Entries strips from the start of a line: -, * or + bullets, ### to ######
    /// headings, and numbers followed by ., 、, ) or ）. Example: 2、保存前备份 becomes 保存前备份.
    /// </summary>
    [GeneratedRegex(@"^(?:[-*+]\s+|#{3,6}\s+|\d+[.、)）]\s*)")]
    private static partial Regex ListMarkerRegex();

    [GeneratedRegex(@"改为|改成|替换|取代|代替|调整为")]
    private static partial Regex ChangeRegex();

    /// <summary>
    /// Strips a leading label of one to twelve characters without spaces or colons, so 用户：需要导出
    /// becomes 需要导出; any short prefix ending in a colon is removed the same way.
    /// </summary>
    [GeneratedRegex(@"^[^：:\s]{1,12}[：:]\s*")]
    private static partial Regex SpeakerRegex();

    [GeneratedRegex(@"需要|要求|希望|应该|必须|增加|新增|添加|修改|改为|改成|支持|不要|禁止|取消|去掉|优化|调整|显示|保存|导出|导入|打印|允许|不能|不得")]
    private static partial Regex RequirementWordRegex();

    /// <summary>
    /// The lookbehind splits after the punctuation and keeps it, so 要导出。可以吗？ gives 要导出。 and 可以吗？.
    /// This lets OrganizeRequirement recognise questions by their last character.
    /// </summary>
    [GeneratedRegex(@"(?<=[。！？!?；;])")]
    private static partial Regex SentenceRegex();

    /// <summary>
    /// Matches two to four dotted numbers with an optional v prefix, such as v1.2 or 1.2.3.4.
    /// </summary>
    [GeneratedRegex(@"[vV]?\d+\.\d+(?:\.\d+){0,2}")]
    private static partial Regex VersionRegex();

    /// <summary>
    /// The assistant looks for a local model under the shared AI model directory; nothing loads one,
    /// every answer comes from the rules below.
    /// </summary>
    public string ModelRoot { get; } = models.RootDirectory;

    public async Task<ProjectKnowledge> ReadKnowledgeAsync(DevelopmentProject project, IReadOnlyList<DocumentDefinition> definitions)
    {
        var requirements = await ReadDocumentAsync(project, definitions, "需求基线");
        var versions = await ReadDocumentAsync(project, definitions, "版本记录");
        var plans = await ReadDocumentAsync(project, definitions, "未来规划");
        var standards = await ReadDocumentAsync(project, definitions, "开发规范");
        // Counts how many of the defined files exist in the project folder, for the n/m figure in
        // the summary.
        var existing = definitions.Count(x => File.Exists(Path.Combine(project.DirectoryPath, x.FileName)));
        var coreRules = Entries(requirements, "已确认规则");
        var pendingRules = Entries(requirements, "最新更改规则");
        var positioning = Entries(standards, "项目定位");
        // Only the first entry of 当前版本 is used; it is null when the section is empty or absent,
        // and the summary then omits it.
        var currentVersion = Entries(versions, "当前版本").FirstOrDefault();
        var summary = new StringBuilder()
            .Append(project.Name).Append('：').Append(positioning.Count > 0 ? string.Join("；", positioning) : "尚未填写项目定位").Append('。')
            .Append($"核心文档 {existing}/{definitions.Count} 份，已确认规则 {coreRules.Count} 条，待确认规则 {pendingRules.Count} 条。");
        if (currentVersion is not null) summary.Append("当前版本：").Append(currentVersion).Append('。');
        var highlights = new List<string>();
        // Each version section is paired with the short label put before its entries, so an entry
        // under 功能新增 becomes 新增：entry.
        foreach (var (section, label) in new[] { ("当前版本", "当前版本"), ("功能新增", "新增"), ("功能修改", "修改"), ("Bug修复", "修复"), ("数据库变化", "数据库") })
            highlights.AddRange(Entries(versions, section).Select(x => label + "：" + x));
        // Pending items keep this order: unconfirmed rules, then current-version requirements,
        // then short-term plans, each prefixed with its source.
        var pending = pendingRules.Select(x => "待确认规则：" + x)
            .Concat(Entries(requirements, "当前版本需求").Select(x => "当前版本需求：" + x))
            .Concat(Entries(plans, "短期规划").Select(x => "短期规划：" + x))
            .ToList();
        return new ProjectKnowledge(project.Name, project.DirectoryPath, summary.ToString(), coreRules, highlights, pending);
    }

    public RequirementImpactAnalysis AnalyzeRequirement(string requirement, ProjectKnowledge knowledge)
    {
        if (string.IsNullOrWhiteSpace(requirement)) throw new InvalidDataException("需求内容不能为空。");
        requirement = requirement.Trim();
        // Areas match by case-insensitive substring, so one requirement can hit several of them;
        // 打印预览界面 matches both 界面与交互 and 打印.
        var matched = Areas.Where(x => x.Keywords.Any(k => requirement.Contains(k, StringComparison.OrdinalIgnoreCase))).ToList();
        // When no area matches, the requirement is filed under the general 功能需求 area and document
        // section.
        var areas = matched.Count > 0 ? matched.Select(x => x.Area).ToList() : ["功能需求"];
        // The latest-change section always comes first and the current version always comes last,
        // with the sections of the matched areas between them.
        var documents = new List<string> { "需求基线.md › 最新更改规则" };
        documents.AddRange(matched.Count > 0 ? matched.SelectMany(x => x.Documents) : ["需求基线.md › 功能需求"]);
        documents.Add("版本记录.md › 当前版本");
        // Distinct keeps the first occurrence, so a section named by two areas appears once, in
        // its first position.
        documents = documents.Distinct().ToList();

        var risks = new List<string>();
        var requirementTerms = Terms(requirement);
        var negated = NegationRegex().IsMatch(requirement);
        // A rule about the same matter is flagged as possibly opposite when exactly one of rule
        // and requirement contains a negation; otherwise it is flagged only as related.
        foreach (var rule in knowledge.CoreRules.Where(x => SameSubject(requirementTerms, Terms(x))))
            risks.Add(NegationRegex().IsMatch(rule) != negated ? "可能与已确认规则相反：" + rule : "涉及已确认规则：" + rule);
        foreach (var item in knowledge.PendingItems.Where(x => SameSubject(requirementTerms, Terms(x))))
            risks.Add("与待处理事项相关：" + item);
        // These keyword checks run on the trimmed requirement, independent of the areas matched
        // above, and each one adds a single fixed warning.
        if (Regex.IsMatch(requirement, "删除|清空|覆盖|移除")) risks.Add("包含删除或覆盖操作，需先备份并确认不可恢复的影响。");
        if (Regex.IsMatch(requirement, "数据库|字段|迁移")) risks.Add("涉及数据结构变化，需准备数据库迁移与回滚方案。");
        if (Regex.IsMatch(requirement, "同步|云端|服务器")) risks.Add("涉及网络同步，需考虑离线与冲突处理。");
        if (requirement.Contains("打印")) risks.Add("涉及打印版式，需在实际打印机上验证。");
        if (knowledge.CoreRules.Count == 0) risks.Add("项目尚无已确认规则，需求边界需先在需求基线中确认。");

        var markdown = new StringBuilder("## 需求影响分析\n\n### 需求\n\n").Append(requirement).Append("\n\n");
        AppendList(markdown, "### 影响范围", areas);
        AppendList(markdown, "### 建议修改的文档", documents);
        // Only the risk list gets a placeholder, because the area and document lists always have
        // at least one item here.
        AppendList(markdown, "### 风险", risks, "未发现明显风险。");
        // Trimming and then adding one newline leaves exactly one trailing line break.
        return new RequirementImpactAnalysis(requirement, areas, documents, risks, markdown.ToString().TrimEnd() + "\n");
    }

    /// <summary>
    /// Compares every entry of "最新更改规则" with every entry of "已确认规则". Two rules concern the
    /// same matter when their wording (without negation, modal words and numbers) shares at least
    /// two terms covering half of the shorter rule; they then conflict when one negates what the
    /// other requires, when their numbers differ, or when the new rule says it changes the old one.
    /// </summary>
    public IReadOnlyList<RuleConflict> DetectConflicts(string requirementsMarkdown)
    {
        var latest = Entries(requirementsMarkdown, "最新更改规则");
        var confirmed = Entries(requirementsMarkdown, "已确认规则");
        var conflicts = new List<RuleConflict>();
        foreach (var newRule in latest)
        {
            var newTerms = Terms(newRule);
            foreach (var oldRule in confirmed)
            {
                // Every new rule is compared with every confirmed rule, and pairs about different
                // matters are skipped before any reason is looked for.
                if (!SameSubject(newTerms, Terms(oldRule))) continue;
                var oldNumbers = NumberRegex().Matches(oldRule).Select(x => x.Value).ToList();
                var newNumbers = NumberRegex().Matches(newRule).Select(x => x.Value).ToList();
                string? reason = null;
                // Only the first matching reason is kept, checked in this order: opposite
                // negation, different numbers, then a change word. Numbers must match as an
                // ordered list, so 3、5 against 5、3 counts as different, and a rule without numbers
                // never reaches the second check.
                if (NegationRegex().IsMatch(newRule) != NegationRegex().IsMatch(oldRule))
                    reason = "新规则与已确认规则对同一事项的要求相反（一方要求执行，另一方禁止或取消）。";
                else if (oldNumbers.Count > 0 && newNumbers.Count > 0 && !oldNumbers.SequenceEqual(newNumbers))
                    reason = $"新规则与已确认规则对同一事项的数值要求不同（已确认：{string.Join("、", oldNumbers)}；新：{string.Join("、", newNumbers)}）。";
                else if (ChangeRegex().IsMatch(newRule) && !string.Equals(newRule, oldRule, StringComparison.Ordinal))
                    reason = "新规则改写了已确认规则中的同一事项，确认后需同步修改或废弃旧规则。";
                if (reason is not null) conflicts.Add(new RuleConflict(oldRule, newRule, reason));
            }
        }
        return conflicts;
    }

    public string OrganizeRequirement(string conversation)
    {
        if (string.IsNullOrWhiteSpace(conversation)) throw new InvalidDataException("对话内容不能为空。");
        // Carriage returns are dropped, each line loses its speaker label, lines are cut into
        // sentences, and repeated sentences are kept once in their first position.
        var sentences = conversation.Replace("\r", string.Empty).Split('\n')
            .Select(x => SpeakerRegex().Replace(x.Trim(), string.Empty))
            .SelectMany(x => SentenceRegex().Split(x))
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Questions are sentences ending in a full-width or half-width question mark, or in 吗 or
        // 呢.
        var questions = sentences.Where(x => x.EndsWith('？') || x.EndsWith('?') || x.EndsWith('吗') || x.EndsWith('呢')).ToList();
        var statements = sentences.Except(questions).ToList();
        var requirements = statements.Where(x => RequirementWordRegex().IsMatch(x)).ToList();
        var notes = statements.Except(requirements).ToList();
        // When no statement contains a requirement word, all statements become requirement points
        // and the notes list is left empty.
        if (requirements.Count == 0) (requirements, notes) = (notes, []);
        var builder = new StringBuilder("## 整理后的需求\n\n### 需求要点\n\n");
        if (requirements.Count == 0) builder.Append("- 无\n");
        // Points are numbered from 1, with any trailing 。, ； or ; removed.
        for (var i = 0; i < requirements.Count; i++) builder.Append(i + 1).Append(". ").Append(requirements[i].TrimEnd('。', '；', ';')).Append('\n');
        builder.Append('\n');
        AppendList(builder, "### 待确认问题", questions, "无");
        AppendList(builder, "### 补充说明", notes, "无");
        return builder.ToString().TrimEnd() + "\n";
    }

    public string GenerateEnhancedTask(ProjectKnowledge knowledge, string version, string requirement, IReadOnlyList<RuleConflict> conflicts)
    {
        var builder = new StringBuilder("# Codex 开发任务（增强）\n\n")
            .Append($"软件名称：{knowledge.ProjectName}\n版本号：{version}\n项目资料目录：{knowledge.ProjectPath}\n\n")
            .Append("## 本次需求\n\n").Append(string.IsNullOrWhiteSpace(requirement) ? "（未填写）" : requirement.Trim()).Append("\n\n")
            .Append("## 项目概况\n\n").Append(knowledge.Summary).Append("\n\n");
        AppendList(builder, "## 必须遵守的已确认规则", knowledge.CoreRules, "（无）");
        AppendList(builder, "## 近期版本要点", knowledge.VersionHighlights, "（无）");
        AppendList(builder, "## 待处理事项", knowledge.PendingItems, "（无）");
        AppendList(builder, "## 规则冲突（需先确认）", conflicts.Select(FormatConflict).ToList(), "未发现规则冲突。");
        builder.Append("## 验收要求\n\n")
            .Append("1. 不得违反上述已确认规则；需要改变时，先写入需求基线的“最新更改规则”并确认。\n")
            .Append(conflicts.Count > 0 ? "2. 先解决上述规则冲突，再开始修改代码。\n" : "2. 修改前再次核对需求基线中的最新更改规则。\n")
            .Append("3. 完成后在版本记录.md 的“当前版本”中记录修改内容与测试结果。\n\n")
            .Append("限制：只生成任务文本，不自动执行 Codex、修改代码、提交 Git 或启用云同步。\n");
        return builder.ToString();
    }

    public string GenerateVersionSummary(string versionsMarkdown)
    {
        var sections = VersionSections.Select(x => (Title: x, Entries: Entries(versionsMarkdown, x))).ToList();
        // Version.TryParse makes the comparison numeric, so v1.10 ranks above v1.9, while the
        // returned text keeps its prefix as written. Matches anywhere in the document count, not
        // only those in 当前版本.
        var latest = VersionRegex().Matches(versionsMarkdown)
            .Select(x => x.Value)
            .Select(x => (Text: x, Parsed: Version.TryParse(x.TrimStart('v', 'V'), out var parsed) ? parsed : null))
            .Where(x => x.Parsed is not null)
            .OrderByDescending(x => x.Parsed)
            .Select(x => x.Text)
            .FirstOrDefault();
        var builder = new StringBuilder("# 版本摘要\n\n").Append("- 最新版本号：").Append(latest ?? "未记录").Append('\n');
        // Every section is counted, including empty ones, while only non-empty sections are listed
        // below.
        foreach (var (title, entries) in sections) builder.Append($"- {title}：{entries.Count} 项\n");
        builder.Append('\n');
        if (sections.All(x => x.Entries.Count == 0)) builder.Append("版本记录中尚无内容。\n");
        foreach (var (title, entries) in sections.Where(x => x.Entries.Count > 0)) AppendList(builder, "## " + title, entries);
        return builder.ToString().TrimEnd() + "\n";
    }

    public string GenerateReport(ProjectKnowledge knowledge, RequirementImpactAnalysis analysis, IReadOnlyList<RuleConflict> conflicts)
    {
        var builder = new StringBuilder($"# {knowledge.ProjectName} 开发分析报告\n\n")
            .Append($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm}\n项目资料目录：{knowledge.ProjectPath}\n\n")
            .Append("## 项目概况\n\n").Append(knowledge.Summary).Append("\n\n");
        AppendList(builder, $"## 已确认核心规则（{knowledge.CoreRules.Count}）", knowledge.CoreRules, "（无）");
        AppendList(builder, "## 版本要点", knowledge.VersionHighlights, "（无）");
        AppendList(builder, "## 待处理事项", knowledge.PendingItems, "（无）");
        // The analysis Markdown is embedded as AnalyzeRequirement produced it, with its own
        // heading.
        builder.Append(analysis.Markdown.TrimEnd()).Append("\n\n");
        AppendList(builder, $"## 规则冲突（{conflicts.Count}）", conflicts.Select(FormatConflict).ToList(), "未发现规则冲突。");
        return builder.ToString().TrimEnd() + "\n";
    }

    public async Task<string> ExportReportAsync(DevelopmentProject project, string reportMarkdown, string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory)) throw new InvalidDataException("导出目录不能为空。");
        Directory.CreateDirectory(targetDirectory);
        // Characters that are not allowed in file names become underscores, so the project name
        // can be part of the file name.
        var safeName = string.Concat(project.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        // The file name ends in a timestamp to the second, so reports exported at different times
        // get different paths.
        var path = Path.Combine(targetDirectory, $"{safeName}_AI分析报告_{DateTime.Now:yyyyMMdd-HHmmss}.md");
        await File.WriteAllTextAsync(path, reportMarkdown, Encoding.UTF8);
        return path;
    }

    private static async Task<string> ReadDocumentAsync(DevelopmentProject project, IReadOnlyList<DocumentDefinition> definitions, string displayName)
    {
        var definition = definitions.FirstOrDefault(x => x.DisplayName == displayName);
        var path = definition is null ? null : Path.Combine(project.DirectoryPath, definition.FileName);
        // A missing definition or a missing file reads as an empty string instead of throwing.
        return path is not null && File.Exists(path) ? await File.ReadAllTextAsync(path, Encoding.UTF8) : string.Empty;
    }

    /// <summary>
    /// Entries of a section, counted the way DevelopmentDocumentService.CountPendingRules counts
    /// rules: list items, "###" headings and numbered lines, or every non-blank line when there
    /// are none. Markers are stripped and comments skipped.
    /// </summary>
    private static List<string> Entries(string markdown, string sectionTitle)
    {
        // Only the first section with exactly this title is read.
        var section = MarkdownSectionService.Parse(markdown).FirstOrDefault(x => x.Title == sectionTitle);
        if (section is null) return [];
        // The first line of the section text is skipped, as are lines that open or close an HTML
        // comment.
        var lines = MarkdownSectionService.Read(markdown, section).Replace("\r", string.Empty).Split('\n').Skip(1)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0 && !x.StartsWith("<!--") && !x.StartsWith("-->"))
            .ToList();
        var listLines = lines.Where(x => ListMarkerRegex().IsMatch(x)).ToList();
        // When any line has a marker, unmarked lines such as continuation text are dropped;
        // otherwise every remaining line is an entry.
        return (listLines.Count > 0 ? listLines : lines)
            .Select(x => ListMarkerRegex().Replace(x, string.Empty).Trim())
            .Where(x => x.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Words of a rule for comparison: Latin words and Chinese character pairs, after negation,
    /// modal words and numbers are removed, so "打印时不显示价格" and "打印时显示价格" give the same terms.
    /// </summary>
    private static HashSet<string> Terms(string text)
    {
        // Each removed match becomes a space, so Chinese runs split there and no pair spans the
        // removed word.
        var normalized = NumberRegex().Replace(ModalRegex().Replace(NegationRegex().Replace(text, " "), " "), " ");
        var terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in WordRegex().Matches(normalized)) terms.Add(match.Value.ToLowerInvariant());
        foreach (Match match in CjkRegex().Matches(normalized))
        {
            if (match.Value.Length == 1) terms.Add(match.Value);
            // Each run adds its overlapping pairs, so 显示价格 gives 显示, 示价 and 价格; a one-character
            // run is kept whole instead.
            for (var i = 0; i + 1 < match.Value.Length; i++) terms.Add(match.Value.Substring(i, 2));
        }
        terms.ExceptWith(StopTerms);
        return terms;
    }

    private static bool SameSubject(HashSet<string> first, HashSet<string> second)
    {
        // Example: 打印时不显示价格 yields 打印, 印时, 显示, 示价 and 价格 (5 terms), while 打印时显示价格 also adds 时显 (6
        // terms). The 5 shared terms are at least 2, and 10 ≥ 5, so both count as the same
        // subject.
        var shared = first.Count(second.Contains);
        return shared >= 2 && shared * 2 >= Math.Min(first.Count, second.Count);
    }

    private static string FormatConflict(RuleConflict conflict) => $"已确认：{conflict.OldRule} → 新规则：{conflict.NewRule}（{conflict.Reason}）";

    /// <summary>
    /// Writes the heading and a blank line, then one "- " line per item (or the placeholder when
    /// the list is empty and a placeholder is given), then a closing blank line.
    /// </summary>
    private static void AppendList(StringBuilder builder, string heading, IReadOnlyList<string> items, string? empty = null)
    {
        builder.Append(heading).Append("\n\n");
        if (items.Count == 0 && empty is not null) builder.Append(empty).Append('\n');
        foreach (var item in items) builder.Append("- ").Append(item).Append('\n');
        builder.Append('\n');
    }
}

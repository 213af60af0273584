/*
 * Drives DevelopmentManagementViewModel through its commands against real files under a temp root.
 * The provider combines the test shell services with the module's own registrations. The document
 * service is then re-registered so its project and legacy folders are dev and legacy inside that
 * root. RecordingDialogs collects error dialogs, and TestFolderPicker hands chosen folders to the
 * export, import and report commands. CreateAsync refreshes, then creates and selects a project,
 * and the other helpers open documents and sections by name. WriteRules overwrites the
 * requirements file with a fixed heading skeleton, so rule-related tests start from known content.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.DevelopmentManagement.Models;
using TalriVel.Module.DevelopmentManagement.Module;
using TalriVel.Module.DevelopmentManagement.Services;
using TalriVel.Module.DevelopmentManagement.ViewModels;

namespace TalriVel.Tests.DevelopmentManagement;

public sealed class DevelopmentManagementTests : IDisposable
{
    /// <summary>
    /// This file name is used both to build paths and to pick the document entry to open.
    /// </summary>
    private const string Requirements = "需求基线.md";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dm-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _provider;
    private readonly RecordingDialogs _dialogs;
    private readonly TestFolderPicker _picker;

    public DevelopmentManagementTests()
    {
        var services = new ServiceCollection().AddTestShell(_root);
        new DevelopmentManagementModule().RegisterServices(services);
        // The module's own service takes fixed D:\ roots; the constructor with roots points it at a temp folder.
        services.AddSingleton<IDevelopmentDocumentService>(sp => new DevelopmentDocumentService(Path.Combine(_root, "dev"), Path.Combine(_root, "legacy"), sp.GetRequiredService<IAppLogger>()));
        _provider = services.BuildServiceProvider();
        // Tests read _dialogs.Errors and set _picker.Folder, so the view model must receive these
        // same instances from the provider.
        _dialogs = _provider.GetRequiredService<RecordingDialogs>();
        _picker = _provider.GetRequiredService<TestFolderPicker>();
    }

    public void Dispose()
    {
        _provider.Dispose();
        TestShell.Delete(_root);
    }

    private async Task<DevelopmentManagementViewModel> CreateAsync(string name = "测试项目")
    {
        var vm = _provider.GetRequiredService<DevelopmentManagementViewModel>();
        // Refresh runs before creation so the view model has loaded its project list first.
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.NewProjectName = name;
        await vm.CreateProjectCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>
    /// This needs a selected project; the null-forgiving operator throws on null only when
    /// DirectoryPath is read.
    /// </summary>
    private static string PathOf(DevelopmentManagementViewModel vm, string file) => Path.Combine(vm.SelectedProject!.DirectoryPath, file);

    private static async Task<DocumentTab> OpenAsync(DevelopmentManagementViewModel vm, string file = Requirements)
    {
        // Single throws unless exactly one document has the file name, so a duplicate or missing
        // definition fails the test.
        await vm.OpenDocumentCommand.ExecuteAsync(vm.Documents.Single(x => x.Definition.FileName == file));
        return vm.SelectedTab!;
    }

    private static void OpenSection(DevelopmentManagementViewModel vm, string title) => vm.OpenSectionCommand.Execute(vm.Sections.Single(x => x.Title == title));

    /// <summary>
    /// Read returns the section including its heading line, which is why an empty section compares
    /// equal to just the heading.
    /// </summary>
    private static string Section(string markdown, string title) =>
        MarkdownSectionService.Read(markdown, MarkdownSectionService.Parse(markdown).Single(x => x.Title == title));

    /// <summary>
    /// The latest-rules and confirmed-rules blocks are placed under their headings verbatim. An
    /// empty string leaves only blank lines under a heading.
    /// </summary>
    private static void WriteRules(DevelopmentManagementViewModel vm, string latest, string confirmed) =>
        File.WriteAllText(PathOf(vm, Requirements), $"# 测试项目 需求基线\n\n## 最新更改规则\n\n{latest}\n\n## 已确认规则\n\n{confirmed}\n\n## 历史需求记录\n\n## 功能需求\n\n");

    [Fact]
    public async Task CreatingAProjectWritesItsFourDocumentsAndSelectsIt()
    {
        var vm = await CreateAsync();
        Assert.Empty(_dialogs.Errors);
        Assert.Equal("测试项目", vm.SelectedProject!.Name);
        // These four documents must exist right after creation, and every Documents entry must
        // report Exists.
        Assert.All(new[] { Requirements, "版本记录.md", "未来规划.md", "开发规范.md" }, x => Assert.True(File.Exists(PathOf(vm, x))));
        Assert.All(vm.Documents, x => Assert.True(x.Exists));
        Assert.Equal("🟢 完整", vm.SelectedProject.StatusText);
    }

    [Fact]
    public async Task DeletingAProjectRemovesItsFolder()
    {
        var vm = await CreateAsync();
        var folder = vm.SelectedProject!.DirectoryPath;
        await vm.DeleteProjectCommand.ExecuteAsync(null);
        Assert.False(Directory.Exists(folder));
        Assert.DoesNotContain(vm.Projects, x => x.Name == "测试项目");
    }

    [Fact]
    public async Task EditedSectionIsMergedIntoTheDocumentAndSavedWithBackup()
    {
        var vm = await CreateAsync();
        var original = File.ReadAllText(PathOf(vm, Requirements));
        var tab = await OpenAsync(vm);
        OpenSection(vm, "功能需求");
        tab.EditorContent = "## 功能需求\n\n- 支持导出 Excel";
        // Setting EditorContent alone must mark the tab dirty and switch the project status before
        // any save.
        Assert.True(tab.IsDirty);
        Assert.Equal("🟠 有未保存修改", vm.SelectedProject!.StatusText);

        await vm.SaveCommand.ExecuteAsync(null);
        var saved = File.ReadAllText(PathOf(vm, Requirements));
        Assert.Contains("- 支持导出 Excel", Section(saved, "功能需求"));
        // This heading is never written by the test, so it must survive from the created document
        // while the edited section is merged in.
        Assert.Contains("## 数据规则", saved);
        // The first save writes the pre-save file into the backup folder under the _R1 name.
        Assert.Equal(original, File.ReadAllText(PathOf(vm, Path.Combine("备份", "需求基线_R1.md"))));
        Assert.False(tab.IsDirty);
        Assert.Equal("🟢 完整", vm.SelectedProject!.StatusText);
    }

    [Fact]
    public async Task SwitchingSectionsKeepsTheEditsOfTheSectionLeft()
    {
        var vm = await CreateAsync();
        var tab = await OpenAsync(vm);
        OpenSection(vm, "UI与交互需求");
        tab.EditorContent = "## UI与交互需求\n\n- 按钮靠右\n- 标题加粗";
        OpenSection(vm, "打印规则");
        // A section not yet edited opens as its bare heading, and the unsaved edit of the section
        // just left is not lost.
        Assert.Equal("## 打印规则", tab.EditorContent);
        tab.EditorContent = "## 打印规则\n\n- A4 纵向";
        await vm.SaveCommand.ExecuteAsync(null);

        var saved = File.ReadAllText(PathOf(vm, Requirements));
        Assert.Contains("- 标题加粗", Section(saved, "UI与交互需求"));
        Assert.Contains("- A4 纵向", Section(saved, "打印规则"));
        // Merging must replace the section in place; a second heading with the same title would
        // mean an append.
        Assert.Equal(1, MarkdownSectionService.Parse(saved).Count(x => x.Title == "打印规则"));
    }

    [Fact]
    public async Task BackupWritesTheDocumentIntoATimestampedFolder()
    {
        var vm = await CreateAsync();
        var tab = await OpenAsync(vm, "开发规范.md");
        await vm.BackupCommand.ExecuteAsync(null);
        // The timestamped folder name is not known in advance, so all subfolders of .backups are
        // searched for one copy.
        var backup = Assert.Single(Directory.GetFiles(PathOf(vm, ".backups"), "开发规范.md", SearchOption.AllDirectories));
        Assert.Equal(tab.FullContent, File.ReadAllText(backup));
    }

    [Fact]
    public async Task ArchiveMovesTheLatestRulesIntoConfirmedRulesAndHistory()
    {
        var vm = await CreateAsync();
        WriteRules(vm, "- 菜单打印显示价格", "- 旧规则");
        // The rules were written behind the view model's back, so a refresh is needed. The single
        // bullet gives a pending count of one.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(1, vm.SelectedProject!.PendingRuleCount);

        await vm.ArchiveLatestChangesCommand.ExecuteAsync(null);
        Assert.Empty(_dialogs.Errors);
        var saved = File.ReadAllText(PathOf(vm, Requirements));
        Assert.Contains("- 旧规则", Section(saved, "已确认规则"));
        Assert.Contains("- 菜单打印显示价格", Section(saved, "已确认规则"));
        Assert.Contains("最新更改归档", Section(saved, "历史需求记录"));
        // After archiving, the latest-rules section is emptied down to its heading and the pending
        // count drops to 0.
        Assert.Equal("## 最新更改规则", Section(saved, "最新更改规则"));
        Assert.Equal(0, vm.SelectedProject!.PendingRuleCount);
    }

    [Fact]
    public async Task ArchivingEmptyLatestRulesReportsAnErrorAndLeavesTheFile()
    {
        var vm = await CreateAsync();
        var before = File.ReadAllText(PathOf(vm, Requirements));
        // With no latest rules, archiving must raise this error and leave the file byte-for-byte
        // unchanged.
        await vm.ArchiveLatestChangesCommand.ExecuteAsync(null);
        Assert.Contains("最新更改规则为空。", _dialogs.Errors.Select(x => x.Message));
        Assert.Equal(before, File.ReadAllText(PathOf(vm, Requirements)));
    }

    [Fact]
    public async Task GeneratedTaskCarriesVersionAndLatestRules()
    {
        var vm = await CreateAsync();
        WriteRules(vm, "- 新增批量打印", "- 旧规则");
        // The version is set before generating because the task text embeds it.
        vm.Version = "2.1.0";
        await vm.GenerateTaskCommand.ExecuteAsync(null);
        Assert.Contains("版本号：2.1.0", vm.GeneratedTask);
        Assert.Contains("- 新增批量打印", vm.GeneratedTask);
    }

    [Fact]
    public async Task ExportWritesAZipAndImportPreviewsThenAppendsMarkdown()
    {
        var vm = await CreateAsync();
        // This folder does not exist yet, and the zip is expected inside it under the project
        // name.
        _picker.Folder = Path.Combine(_root, "out");
        await vm.ExportProjectCommand.ExecuteAsync(null);
        using (var zip = ZipFile.OpenRead(Path.Combine(_picker.Folder, "测试项目_开发资料.zip")))
            Assert.Contains(zip.Entries, x => x.FullName == Requirements);

        var source = Directory.CreateDirectory(Path.Combine(_root, "导入项目")).FullName;
        File.WriteAllText(Path.Combine(source, "旧需求基线.md"), "- 导入的规则");
        File.WriteAllText(Path.Combine(source, "版本说明.txt"), "v1");
        File.WriteAllBytes(Path.Combine(source, "shot.png"), [1]);
        _picker.Folder = source;
        await vm.ScanImportCommand.ExecuteAsync(null);
        var preview = vm.ImportPreview!;
        // Three files yield four counts of one, so one of the files is counted in two categories.
        Assert.Equal((1, 1, 1, 1), (preview.MarkdownCount, preview.DocumentCount, preview.VersionReportCount, preview.ImageCount));

        await vm.ImportCommand.ExecuteAsync(null);
        // Importing clears the preview and selects a project named after the source folder. The
        // markdown content is appended to that project's requirements file.
        Assert.Null(vm.ImportPreview);
        Assert.Equal("导入项目", vm.SelectedProject!.Name);
        Assert.Contains("- 导入的规则", File.ReadAllText(PathOf(vm, Requirements)));
    }

    [Fact]
    public async Task SearchFindsALineWithItsSection()
    {
        var vm = await CreateAsync();
        WriteRules(vm, "- 菜品名称加粗", "- 其他");
        vm.SearchQuery = "名称加粗";
        await vm.SearchCommand.ExecuteAsync(null);
        var hit = Assert.Single(vm.SearchResults);
        // A hit carries the project, the heading of the section containing the line, and the
        // matching line itself.
        Assert.Equal(("测试项目", "最新更改规则", "- 菜品名称加粗"), (hit.ProjectName, hit.Section, hit.Preview));
    }

    [Fact]
    public async Task MigrationCopiesLegacyFilesOnceAndThenHasNothingToDo()
    {
        var vm = await CreateAsync();
        // With no legacy folder present, a scan produces no preview.
        await vm.ScanMigrationCommand.ExecuteAsync(null);
        Assert.Null(vm.MigrationPreview);

        // The legacy folder sits under the root given to the service and is copied to a folder of
        // the same name under dev.
        var legacy = Directory.CreateDirectory(Path.Combine(_root, "legacy", "本地媒体管理器")).FullName;
        File.WriteAllText(Path.Combine(legacy, "说明.md"), "旧资料");
        await vm.ScanMigrationCommand.ExecuteAsync(null);
        Assert.Equal(1, vm.MigrationPreview!.CopyCount);
        await vm.ExecuteMigrationCommand.ExecuteAsync(null);
        Assert.Empty(_dialogs.Errors);
        Assert.Equal("旧资料", File.ReadAllText(Path.Combine(_root, "dev", "本地媒体管理器", "说明.md")));

        // Once the files are copied, a rescan finds nothing and reports that through
        // StatusMessage.
        await vm.ScanMigrationCommand.ExecuteAsync(null);
        Assert.Null(vm.MigrationPreview);
        Assert.StartsWith("没有需要迁移的旧资料", vm.StatusMessage);
    }

    [Fact]
    public async Task KnowledgeListsConfirmedRulesVersionsAndPendingItems()
    {
        var vm = await CreateAsync();
        WriteRules(vm, "- 打印时隐藏价格", "- 打印时显示价格\n- 数据每天备份");
        File.WriteAllText(PathOf(vm, "版本记录.md"), "# 版本记录\n\n## 当前版本\n\n- v1.2.0\n\n## 功能新增\n\n- 批量导出\n");
        await vm.LoadKnowledgeCommand.ExecuteAsync(null);
        var knowledge = vm.Knowledge!;
        // Core rules are the confirmed bullets with their leading "- " removed, in file order.
        Assert.Equal(["打印时显示价格", "数据每天备份"], knowledge.CoreRules);
        Assert.Equal(["当前版本：v1.2.0", "新增：批量导出"], knowledge.VersionHighlights);
        Assert.Contains("待确认规则：打印时隐藏价格", knowledge.PendingItems);
        Assert.Contains("已确认规则 2 条，待确认规则 1 条", knowledge.Summary);
    }

    [Fact]
    public async Task ConflictsAreFoundBetweenANewRuleAndTheConfirmedRuleItContradicts()
    {
        var vm = await CreateAsync();
        WriteRules(vm, "- 打印时不显示菜品价格\n- 每页最多打印 30 行\n- 首页增加搜索框", "- 打印时显示菜品价格\n- 每页最多打印 20 行\n- 数据每天备份");
        await vm.DetectConflictsCommand.ExecuteAsync(null);
        // Three new rules against three confirmed ones give two conflicts. The opposite-meaning
        // pair comes first and the differing-number pair second, while the unrelated rules yield
        // none.
        Assert.Equal(2, vm.Conflicts.Count);
        Assert.Equal(("打印时显示菜品价格", "打印时不显示菜品价格"), (vm.Conflicts[0].OldRule, vm.Conflicts[0].NewRule));
        Assert.Contains("相反", vm.Conflicts[0].Reason);
        Assert.Contains("已确认：20；新：30", vm.Conflicts[1].Reason);

        await vm.GenerateEnhancedTaskCommand.ExecuteAsync(null);
        Assert.Contains("已确认：打印时显示菜品价格 → 新规则：打印时不显示菜品价格", vm.EnhancedTask);
        // The enhanced task lists each conflict pair and also keeps confirmed rules that conflict
        // with nothing.
        Assert.Contains("- 数据每天备份", vm.EnhancedTask);
    }

    [Fact]
    public void RulesOnTheSameMatterWithTheSameMeaningDoNotConflict()
    {
        var assistant = _provider.GetRequiredService<IDevelopmentAiAssistantService>();
        var markdown = "## 最新更改规则\n\n- 导出时保留原文件名\n- 关闭自动同步\n\n## 已确认规则\n\n- 导出时保留原文件名\n- 开启自动同步\n- 打印前显示预览\n";
        // A rule that appears in both sections is not reported. Only the enable/disable pair on
        // the same matter counts as a conflict.
        var conflict = Assert.Single(assistant.DetectConflicts(markdown));
        Assert.Equal(("开启自动同步", "关闭自动同步"), (conflict.OldRule, conflict.NewRule));
    }

    [Fact]
    public async Task ConversationIsOrganizedIntoRequirementPointsAndQuestions()
    {
        var vm = await CreateAsync();
        vm.ConversationText = "用户：菜单需要支持批量打印。今天天气不错\n助手：打印几份？\n用户：不要打印价格。";
        await vm.OrganizeRequirementCommand.ExecuteAsync(null);
        // User lines are split into sentences and numbered, the assistant's question becomes a
        // pending question, and the sentence unrelated to the menu goes to supplementary notes.
        Assert.Contains("1. 菜单需要支持批量打印\n2. 不要打印价格", vm.RequirementText);
        Assert.Contains("### 待确认问题\n\n- 打印几份？", vm.RequirementText);
        Assert.Contains("### 补充说明\n\n- 今天天气不错", vm.RequirementText);
    }

    [Fact]
    public async Task AnalysisNamesAreasDocumentsAndTheConfirmedRuleItTouches()
    {
        var vm = await CreateAsync();
        // The latest-rules section is left empty, so the risk can only come from comparing the
        // requirement text with the confirmed rule.
        WriteRules(vm, "", "- 打印时显示菜品价格");
        vm.RequirementText = "打印时不显示菜品价格";
        await vm.AnalyzeRequirementCommand.ExecuteAsync(null);
        var analysis = vm.Analysis!;
        Assert.Contains("打印", analysis.ImpactedAreas);
        Assert.Contains("需求基线.md › 打印规则", analysis.SuggestedDocuments);
        Assert.Contains("可能与已确认规则相反：打印时显示菜品价格", analysis.Risks);
        Assert.Contains("### 风险", analysis.Markdown);

        // Whitespace-only requirement text is treated as empty and reported as an error.
        vm.RequirementText = " ";
        await vm.AnalyzeRequirementCommand.ExecuteAsync(null);
        Assert.Contains("需求内容不能为空。", _dialogs.Errors.Select(x => x.Message));
    }

    [Fact]
    public async Task VersionSummaryCountsEntriesAndFindsTheLatestVersion()
    {
        var vm = await CreateAsync();
        File.WriteAllText(PathOf(vm, "版本记录.md"), "# 版本记录\n\n## 当前版本\n\n- v1.10.0\n\n## 已发布版本\n\n- v1.9.2\n\n## Bug修复\n\n- 修复打印\n- 修复导出\n");
        await vm.GenerateVersionSummaryCommand.ExecuteAsync(null);
        // Comparing the strings ordinally would rank v1.9.2 above v1.10.0, because '1' sorts
        // before '9'. Picking v1.10.0 therefore requires numeric version comparison.
        Assert.Contains("- 最新版本号：v1.10.0", vm.VersionSummary);
        Assert.Contains("- Bug修复：2 项", vm.VersionSummary);
        Assert.Contains("## Bug修复\n\n- 修复打印\n- 修复导出", vm.VersionSummary);
    }

    [Fact]
    public async Task ReportIsGeneratedAndExportedToTheChosenFolder()
    {
        var vm = await CreateAsync();
        vm.RequirementText = "增加数据库字段";
        await vm.ExportReportCommand.ExecuteAsync(null);
        // Exporting before a report exists must report an error rather than write a file.
        Assert.Contains("请先生成分析报告。", _dialogs.Errors.Select(x => x.Message));

        await vm.GenerateReportCommand.ExecuteAsync(null);
        Assert.StartsWith("# 测试项目 开发分析报告", vm.ReportMarkdown);
        Assert.Contains("涉及数据结构变化", vm.ReportMarkdown);
        _picker.Folder = Path.Combine(_root, "reports");
        await vm.ExportReportCommand.ExecuteAsync(null);
        // The file name ends in a variable suffix, so a wildcard is used and exactly one match is
        // required.
        var file = Assert.Single(Directory.GetFiles(_picker.Folder, "测试项目_AI分析报告_*.md"));
        Assert.Equal(vm.ReportMarkdown, File.ReadAllText(file));
    }
}

/*
 * Runs the rename-cleaner module end to end against real files in a temp folder. Each test builds
 * its own container from the test shell plus the module's registrations, creates files with Touch,
 * and opens the view model through OpenAsync. It then drives commands such as Scan, Execute, Undo,
 * Review and DeleteFile, and checks the preview items, the files on disk, the run history and the
 * errors captured by RecordingDialogs. The folder picker is pointed at the test folder before any
 * view model exists, so AddFolderCommand picks that folder without UI.
 */
using Microsoft.Extensions.DependencyInjection;
using TalriVel.Core;
using TalriVel.Module.RenameCleaner.Models;
using TalriVel.Module.RenameCleaner.Module;
using TalriVel.Module.RenameCleaner.Services;
using TalriVel.Module.RenameCleaner.ViewModels;

namespace TalriVel.Tests.RenameCleaner;

public sealed class RenameCleanerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so the GUID suffix gives each test its own root
    /// and no files are shared between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rc-" + Guid.NewGuid().ToString("N"));
    private readonly string _folder;
    private readonly ServiceProvider _provider;
    private readonly RecordingDialogs _dialogs;

    public RenameCleanerTests()
    {
        // Scanned files live in the "files" subfolder, apart from the rest of the root;
        // ImportedRulesAreMergedWithoutDuplicates writes its rules file to the root itself.
        _folder = Directory.CreateDirectory(Path.Combine(_root, "files")).FullName;
        var services = new ServiceCollection().AddTestShell(_root);
        new RenameCleanerModule().RegisterServices(services);
        _provider = services.BuildServiceProvider();
        // Must be set before OpenAsync runs, because AddFolderCommand takes its folder from this
        // picker.
        _provider.GetRequiredService<TestFolderPicker>().Folder = _folder;
        _dialogs = _provider.GetRequiredService<RecordingDialogs>();
    }

    public void Dispose()
    {
        // The container is disposed before the root directory is deleted.
        _provider.Dispose();
        TestShell.Delete(_root);
    }

    /// <summary>
    /// Each file's content is its own original name, so a later read shows which source file ended
    /// up at a path, e.g. "[AD]Movie.mp4" read back from "Movie (2).mp4".
    /// </summary>
    private string Touch(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, name);
        return path;
    }

    /// <summary>
    /// Loads saved state first, then adds the picked folder, then adds each argument as a rule of
    /// type "前缀" through the same NewRuleType/NewRuleValue/AddRuleCommand path the UI uses.
    /// </summary>
    private async Task<RenameCleanerViewModel> OpenAsync(params string[] prefixRules)
    {
        var vm = _provider.GetRequiredService<RenameCleanerViewModel>();
        await vm.LoadCommand.ExecuteAsync(null);
        vm.AddFolderCommand.Execute(null);
        foreach (var rule in prefixRules)
        {
            vm.NewRuleType = "前缀";
            vm.NewRuleValue = rule;
            vm.AddRuleCommand.Execute(null);
        }
        return vm;
    }

    /// <summary>
    /// Single also asserts that exactly one preview row exists for the name; it throws on zero or
    /// duplicates.
    /// </summary>
    private static RenamePreviewItem Item(RenameCleanerViewModel vm, string oldName) => vm.PreviewItems.Single(x => x.OldName == oldName);

    [Fact]
    public async Task SavedSettingsAndRulesAreLoadedOnOpen()
    {
        var vm = await OpenAsync("[AD]");
        vm.ConflictStrategy = RenameConflictStrategy.AppendNumber;
        vm.Separator = "_";
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        await vm.SaveRulesCommand.ExecuteAsync(null);

        // A second view model from the container must pick up the folder, conflict strategy,
        // separator and rule from what was saved, through LoadCommand alone.
        var reopened = _provider.GetRequiredService<RenameCleanerViewModel>();
        await reopened.LoadCommand.ExecuteAsync(null);
        Assert.Equal([_folder], reopened.Folders);
        Assert.Equal(RenameConflictStrategy.AppendNumber, reopened.ConflictStrategy);
        Assert.Equal("_", reopened.Separator);
        var rule = Assert.Single(reopened.Rules);
        Assert.Equal(("前缀", "[AD]"), (rule.Type, rule.Value));
    }

    [Fact]
    public async Task LegacyRulesFileIsCopiedOnFirstLoad()
    {
        var software = Directory.CreateDirectory(_provider.GetRequiredService<IModulePathService>().GetSoftwareDirectory("RenameCleaner")).FullName;
        // The "# header" line and the blank line must be dropped, and the remaining lines kept
        // verbatim with their "suffix:"/"regex:" text.
        File.WriteAllLines(Path.Combine(software, "remove_chars.txt"), ["# header", "", "suffix:-x", "regex:\\d+"]);
        var state = await _provider.GetRequiredService<IRenameCleanerService>().LoadAsync();
        Assert.Equal(["suffix:-x", "regex:\\d+"], state.Rules);
        // No run has happened yet, so a first load reports no backup.
        Assert.False(state.HasBackup);
    }

    [Fact]
    public async Task ScanShowsCleanedNamesAndConflict()
    {
        Touch("[AD]Movie.mp4");
        Touch("Movie.mp4");
        Touch("[AD]Show.mkv");
        var vm = await OpenAsync("[AD]");
        await vm.ScanCommand.ExecuteAsync(null);

        // "[AD]Show.mkv" loses only its prefix and has no competitor for "Show.mkv", so it is
        // renamable.
        Assert.Equal(("可重命名", "Show.mkv"), (Item(vm, "[AD]Show.mkv").Status, Item(vm, "[AD]Show.mkv").NewName));
        var conflict = Item(vm, "[AD]Movie.mp4");
        // Removing "[AD]" from "[AD]Movie.mp4" yields "Movie.mp4", which already exists, so the
        // row is a conflict and points at the full path of the existing file.
        Assert.Equal("冲突", conflict.Status);
        Assert.Equal(Path.Combine(_folder, "Movie.mp4"), conflict.ConflictTarget);
        Assert.Equal("无需处理", Item(vm, "Movie.mp4").Status);
        Assert.Equal("[AD]", Item(vm, "[AD]Show.mkv").RemovedText);
        // The old name is split into the removed text, flagged true, then the kept stem and the
        // extension as separate unflagged parts.
        Assert.Equal([new RenameNamePart("[AD]", true), new RenameNamePart("Show", false), new RenameNamePart(".mkv", false)],
            Item(vm, "[AD]Show.mkv").OldNameParts);
    }

    [Fact]
    public async Task ExecuteRenamesFilesAndWritesHistory()
    {
        Touch("[AD]Show.mkv");
        Touch("[AD]Movie.mp4");
        Touch("Movie.mp4");
        var vm = await OpenAsync("[AD]");
        await vm.ScanCommand.ExecuteAsync(null);
        await vm.ExecuteCommand.ExecuteAsync(null);

        Assert.True(File.Exists(Path.Combine(_folder, "Show.mkv")));
        // Execute leaves the conflicting row alone; the file keeps its name and content, and only
        // the Show rename is recorded.
        Assert.True(File.Exists(Path.Combine(_folder, "[AD]Movie.mp4")));
        Assert.Equal("[AD]Movie.mp4", File.ReadAllText(Path.Combine(_folder, "[AD]Movie.mp4")));
        var run = Assert.Single(vm.History);
        // The history run holds one item per rename actually done, as a full old path and new path
        // pair.
        Assert.Equal(new RenameBackupItem(Path.Combine(_folder, "[AD]Show.mkv"), Path.Combine(_folder, "Show.mkv")), Assert.Single(run.Items));
        Assert.True(vm.HasBackup);
        Assert.Empty(_dialogs.Errors);
    }

    [Fact]
    public async Task UndoRestoresOldNames()
    {
        Touch("[AD]a.txt");
        Touch("[AD]b.txt");
        var vm = await OpenAsync("[AD]");
        await vm.ScanCommand.ExecuteAsync(null);
        await vm.ExecuteCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(_folder, "a.txt")));

        await vm.UndoCommand.ExecuteAsync(null);
        // Undo must restore both names from the last run; Order() makes the check independent of
        // file-system enumeration order.
        Assert.Equal(["[AD]a.txt", "[AD]b.txt"], Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
        Assert.Empty(_dialogs.Errors);
    }

    [Fact]
    public async Task FailedRenameIsReportedAndNotInHistory()
    {
        Touch("[AD]a.txt");
        var vm = await OpenAsync("[AD]");
        await vm.ScanCommand.ExecuteAsync(null);
        // The target appears after the scan, so the preview still says renamable, and the clash
        // only surfaces at execute time.
        Touch("a.txt");
        await vm.ExecuteCommand.ExecuteAsync(null);

        var error = Assert.Single(_dialogs.Errors);
        // Message and Details are concatenated because the test accepts the text in either one.
        Assert.Contains("目标文件已存在", error.Message + error.Details);
        Assert.Empty(vm.History);
        // The pre-existing "a.txt" still holds its own name, so the failed rename did not
        // overwrite it.
        Assert.Equal("a.txt", File.ReadAllText(Path.Combine(_folder, "a.txt")));
    }

    [Fact]
    public async Task SuggestionFoundForRepeatedDomainTag()
    {
        Touch("www.abc.com@Alpha.mp4");
        Touch("abc.com@Beta.mp4");
        Touch("once.xyz-Gamma.mp4");
        var vm = await OpenAsync();
        await vm.ReviewCommand.ExecuteAsync(null);

        var top = vm.Suggestions[0];
        // "abc.com@" appears in two names, so it ranks first as "高置信" and is preselected; the
        // single-occurrence "once.xyz-" is "建议确认" and left unselected.
        Assert.Equal(("abc.com@", "高置信", 2, true), (top.Rule, top.Level, top.Count, top.IsSelected));
        Assert.Equal(("once.xyz-", "建议确认", false), (vm.Suggestions[1].Rule, vm.Suggestions[1].Level, vm.Suggestions[1].IsSelected));

        vm.AddSelectedSuggestionsCommand.Execute(null);
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal("www.Alpha.mp4", Item(vm, "www.abc.com@Alpha.mp4").NewName);
        Assert.Equal("Beta.mp4", Item(vm, "abc.com@Beta.mp4").NewName);
    }

    [Fact]
    public async Task AppendNumberResolvesConflict()
    {
        Touch("[AD]Movie.mp4");
        Touch("Movie.mp4");
        Touch("Movie (1).mp4");
        var vm = await OpenAsync("[AD]");
        vm.ConflictStrategy = RenameConflictStrategy.AppendNumber;
        await vm.ScanCommand.ExecuteAsync(null);

        var item = Item(vm, "[AD]Movie.mp4");
        // "Movie.mp4" and "Movie (1).mp4" are both taken, so numbering moves on to "(2)".
        Assert.Equal(("可重命名", "Movie (2).mp4"), (item.Status, item.NewName));
        await vm.ExecuteCommand.ExecuteAsync(null);
        Assert.Equal("[AD]Movie.mp4", File.ReadAllText(Path.Combine(_folder, "Movie (2).mp4")));
    }

    [Fact]
    public async Task ConfirmOverwriteAsksAndOverwritesOnlyWhenConfirmed()
    {
        Touch("[AD]a.txt");
        Touch("a.txt");
        var vm = await OpenAsync("[AD]");
        vm.ConflictStrategy = RenameConflictStrategy.ConfirmOverwrite;
        await vm.ScanCommand.ExecuteAsync(null);

        _dialogs.ConfirmResult = false;
        await vm.ExecuteCommand.ExecuteAsync(null);
        // With the confirmation declined nothing is renamed, and both files remain.
        Assert.Equal(2, Directory.GetFiles(_folder).Length);

        _dialogs.ConfirmResult = true;
        await vm.ExecuteCommand.ExecuteAsync(null);
        // Once confirmed, the renamed file replaces "a.txt", leaving one file whose content is the
        // source's original name.
        Assert.Equal("[AD]a.txt", File.ReadAllText(Assert.Single(Directory.GetFiles(_folder))));
    }

    [Fact]
    public async Task HandEditedNameIsRevalidated()
    {
        Touch("[AD]a.txt");
        Touch("[AD]b.txt");
        Touch("c.txt");
        var vm = await OpenAsync("[AD]");
        await vm.ScanCommand.ExecuteAsync(null);
        var item = Item(vm, "[AD]a.txt");

        // A name without extension gets the original ".txt" appended, which hits the existing
        // "c.txt".
        item.NewName = "c";
        Assert.Equal(("冲突", "c.txt", Path.Combine(_folder, "c.txt")), (item.Status, item.NewName, item.ConflictTarget));
        Assert.False(item.CanRename);

        item.NewName = "b.txt";
        // "b.txt" is not on disk, but "[AD]b.txt" is already planned to become it, so planned
        // names from other rows count as conflicts too.
        Assert.Equal("冲突", item.Status);

        item.NewName = "d.png";
        // The typed extension is replaced by the original one, and RemovedText becomes the part of
        // the old stem not kept, "[AD]a".
        Assert.Equal(("可重命名", "d.txt", null), (item.Status, item.NewName, item.ConflictTarget));
        Assert.Equal("[AD]a", item.RemovedText);

        item.NewName = "  ";
        // A whitespace-only name marks the row as skipped rather than as a conflict.
        Assert.Equal("跳过", item.Status);
    }

    [Fact]
    public async Task ImportedRulesAreMergedWithoutDuplicates()
    {
        var service = _provider.GetRequiredService<IRenameCleanerService>();
        var file = Path.Combine(_root, "rules.txt");
        await service.ExportRulesAsync(file, ["prefix:[AD]", "ABC", "# note", "abc", "regex:\\s"]);
        // Comment lines are dropped and "abc" is dropped as a case-insensitive duplicate of "ABC";
        // first occurrences keep their order.
        Assert.Equal(["prefix:[AD]", "ABC", "regex:\\s"], await service.ImportRulesAsync(file));
        // A missing file imports as an empty list rather than an error.
        Assert.Empty(await service.ImportRulesAsync(Path.Combine(_root, "missing.txt")));
    }

    [Fact]
    public async Task RuleTypesAndTemplateApplyDuringScan()
    {
        Touch("xx 01 my  clip-ad-ad.txt");
        var vm = await OpenAsync();
        // "[" is an invalid regular expression; it is still added, and the scan must still produce
        // a name.
        foreach (var (type, value) in new[] { ("前缀", "xx"), ("后缀", "-ad"), ("正则", "\\d+"), ("正则", "[") })
        {
            vm.NewRuleType = type;
            vm.NewRuleValue = value;
            vm.AddRuleCommand.Execute(null);
        }
        vm.Case = RenameCase.Title;
        vm.Separator = "_";
        vm.NumberPadding = 3;
        vm.NumberStart = 7;
        vm.Prefix = "P";
        await vm.ScanCommand.ExecuteAsync(null);

        // From "xx 01 my  clip-ad-ad", the prefix "xx", both trailing "-ad" and the digits are
        // removed. The words are title-cased and joined by "_" to give "My_Clip". Then "P" and the
        // start number 7, padded to 3 digits as "007", go in front, and the extension is kept.
        Assert.Equal("P007My_Clip.txt", vm.PreviewItems.Single().NewName);
    }

    [Fact]
    public async Task DeletingMissingFileShowsError()
    {
        Touch("a.txt");
        var vm = await OpenAsync();
        await vm.ScanCommand.ExecuteAsync(null);
        // The file disappears between scan and delete, so the delete command meets a missing file.
        File.Delete(Path.Combine(_folder, "a.txt"));
        await vm.DeleteFileCommand.ExecuteAsync(vm.PreviewItems[0]);

        var error = Assert.Single(_dialogs.Errors);
        // The combined text must be exactly this message, and the row is not removed from the
        // preview.
        Assert.Equal("文件不存在或已被移除", error.Message + error.Details);
        Assert.Single(vm.PreviewItems);
    }
}

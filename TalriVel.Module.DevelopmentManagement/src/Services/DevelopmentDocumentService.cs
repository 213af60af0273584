/*
 * Manages a root folder of per-project development Markdown documents. It keeps a JSON manifest in
 * step with the project subdirectories and creates missing core documents from the Definitions
 * templates. It also saves, backs up, exports, searches and imports those documents. Most listing
 * operations go through LoadProjectsAsync, which rewrites the manifest from the folder listing on
 * every call. A one-shot legacy migration copies fixed legacy subfolders into the root, and the
 * migration log it writes suppresses later scans. Section-level edits locate headings by title
 * through MarkdownSectionService.
 */
using System.Text;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using TalriVel.Module.DevelopmentManagement.Models;
using TalriVel.Core;

namespace TalriVel.Module.DevelopmentManagement.Services;

public sealed class DevelopmentDocumentService : IDevelopmentDocumentService
{
    /// <summary>
    /// Shared by the manifest, the migration log and the per-target migration source records, so
    /// all three are written as indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public const string DefaultDevelopmentRoot = @"D:\自用软件\开发文件";
    public const string DefaultLegacyRoot = @"D:\开发相关";
    /// <summary>
    /// This order is used both to seed an empty root on first load and as the primary sort key in
    /// LoadProjectsAsync.
    /// </summary>
    private static readonly string[] DefaultProjects = ["TORRAVIA", "菜单助手", "考勤识别", "本地媒体管理器", "重命名工具"];
    /// <summary>
    /// Hidden JSON file inside DevelopmentRoot; its absence is what LoadProjectsAsync treats as a
    /// first load.
    /// </summary>
    private readonly string _manifestPath;
    /// <summary>
    /// Once this file exists, ScanLegacyMigrationAsync returns null, so the migration is offered
    /// only until one run completes.
    /// </summary>
    private readonly string _migrationLogPath;
    private readonly IAppLogger? _logger;
    public string DevelopmentRoot { get; }
    public string LegacyRoot { get; }

    /// <summary>
    /// The module path service argument is ignored; this constructor always uses the two default
    /// roots.
    /// </summary>
    public DevelopmentDocumentService(IModulePathService _, IAppLogger logger)
        : this(DefaultDevelopmentRoot, DefaultLegacyRoot, logger) { }

    /// <summary>
    /// Both roots are normalized to full paths so that ExecuteMigrationAsync can compare a
    /// preview's roots with them as plain strings.
    /// </summary>
    public DevelopmentDocumentService(string developmentRoot, string legacyRoot, IAppLogger? logger = null)
    {
        DevelopmentRoot = Path.GetFullPath(developmentRoot);
        LegacyRoot = Path.GetFullPath(legacyRoot);
        _logger = logger;
        _manifestPath = Path.Combine(DevelopmentRoot, ".development-projects.json");
        _migrationLogPath = Path.Combine(DevelopmentRoot, ".migration-log.json");
    }

    /// <summary>核心文档模板以 Definitions 为唯一权威来源。</summary>
    public IReadOnlyList<DocumentDefinition> Definitions { get; } =
    [
        new("需求基线.md", "需求基线",["最新更改规则","当前版本需求","已确认规则","历史需求记录","UI与交互需求","功能需求","数据规则","识别规则","打印规则","回归保护","废弃需求"]),
        new("版本记录.md", "版本记录",["当前版本","已发布版本","功能新增","功能修改","Bug修复","数据库变化","测试记录","部署记录","回滚记录"]),
        new("未来规划.md", "未来规划",["短期规划","中期规划","长期规划","AI规划","自动化规划","体验优化","暂存想法"]),
        new("开发规范.md", "开发规范",["项目定位","架构规范","目录规范","技术规范","数据规范","数据安全","API规范","同步规范","UI设计规范","页面布局规范","响应式规范","交互规范","打印规范","AI协作规范","模型资源规范","测试规范","发布规范","禁止事项"])
    ];

    /// <summary>
    /// Each subdirectory of the root except the reserved other-software folder becomes a project.
    /// CreatedAt comes from the manifest entry with the same name (case-insensitive), else from the
    /// directory's creation time. The manifest is then rewritten from this list, so entries whose
    /// folder has disappeared drop out.
    /// </summary>
    public async Task<IReadOnlyList<DevelopmentProject>> LoadProjectsAsync()
    {
        Directory.CreateDirectory(DevelopmentRoot);
        Directory.CreateDirectory(Path.Combine(DevelopmentRoot,"其他软件"));
        // Captured before WriteManifestAsync creates the file, so it reflects whether any manifest
        // existed before this call.
        var isFirstLoad = !File.Exists(_manifestPath);
        var manifest = await ReadManifestAsync();
        var projects=new List<DevelopmentProject>();
        foreach (var directory in Directory.EnumerateDirectories(DevelopmentRoot).Where(x => !Path.GetFileName(x).Equals("其他软件", StringComparison.OrdinalIgnoreCase)))
        {
            var name=Path.GetFileName(directory);
            var old=manifest.FirstOrDefault(x=>x.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
            // Id is the sanitized folder name, while Name and the directory path keep the folder
            // name as it is on disk.
            projects.Add(new(Sanitize(name),name,directory,old?.CreatedAt??new DirectoryInfo(directory).CreationTimeUtc));
        }
        // Defaults are seeded only when there are no project folders and no manifest, so deleting
        // every project later does not bring them back.
        if (projects.Count == 0 && isFirstLoad)
            foreach(var name in DefaultProjects){var p=CreateProjectRecord(name);projects.Add(p);await EnsureCoreDocumentsAsync(p);}
        await WriteManifestAsync(projects);
        // Projects named in DefaultProjects sort by their index (0 to 4), and all others get
        // int.MaxValue, so they follow in CreatedAt order.
        return projects.OrderBy(x=>Array.IndexOf(DefaultProjects,x.Name) is<0?int.MaxValue:Array.IndexOf(DefaultProjects,x.Name)).ThenBy(x=>x.CreatedAt).ToList();
    }

    /// <summary>
    /// Builds one inspection per loaded project: which template files exist, which are missing, the
    /// newest write time among them, and the pending-rule count of the requirements baseline.
    /// </summary>
    public async Task<IReadOnlyList<ProjectInspection>> ScanProjectsAsync()
    {
        var result = new List<ProjectInspection>();
        foreach (var project in await LoadProjectsAsync())
        {
            var existing = Definitions
                .Where(x => File.Exists(Path.Combine(project.DirectoryPath, x.FileName)))
                .Select(x => x.FileName)
                .ToList();
            var missing = Definitions.Select(x => x.FileName)
                .Except(existing, 
StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With no existing files, DefaultIfEmpty yields default(DateTime), which the
            // constructor call below maps to a null timestamp.
            var latest = existing.Select(x => File.GetLastWriteTimeUtc(Path.Combine(project.DirectoryPath, x)))
                .DefaultIfEmpty()
                .Max();
            var pendingPath = Path.Combine(project.DirectoryPath, "需求基线.md");
            var pendingCount = File.Exists(pendingPath)
                ? CountPendingRules(await File.ReadAllTextAsync(pendingPath, Encoding.UTF8))
                : 0;
            // latest comes from GetLastWriteTimeUtc, so wrapping it with a zero offset keeps it in
            // UTC.
            result.Add(new ProjectInspection(
                project,
                existing,
                missing,
                latest == default
                    ? null
                    : new DateTimeOffset(latest, TimeSpan.Zero),
                pendingCount));
        }

        return result;
    }

    /// <summary>
    /// The name is checked against the manifest and against an existing folder with the sanitized
    /// name. The folder and core documents are created before the manifest is written, and the
    /// manifest is read directly rather than resynced from disk.
    /// </summary>
    public async Task<DevelopmentProject> CreateProjectAsync(string name)
    {
        name=name.Trim(); if(string.IsNullOrWhiteSpace(name))throw new InvalidDataException("软件名称不能为空。");
        var projects=await ReadManifestAsync();
        if(projects.Any(x=>x.Name.Equals(name,StringComparison.OrdinalIgnoreCase))||Directory.Exists(Path.Combine(DevelopmentRoot,Sanitize(name))))throw new InvalidDataException("软件项目已存在。");
        var project=CreateProjectRecord(name);projects.Add(project);await EnsureCoreDocumentsAsync(project);await WriteManifestAsync(projects);return project;
    }

    /// <summary>
    /// The manifest entry is removed by Id first, then the project folder is deleted recursively,
    /// including its backup folders.
    /// </summary>
    public async Task DeleteProjectAsync(DevelopmentProject project)
    {
        var projects = await ReadManifestAsync();
        projects.RemoveAll(x => x.Id == project.Id);
        await WriteManifestAsync(projects);
        if (Directory.Exists(project.DirectoryPath)) Directory.Delete(project.DirectoryPath, true);
    }

    /// <summary>
    /// Reading an absent document first creates it from its template, so reads have the side effect
    /// of filling in missing files.
    /// </summary>
    public async Task<string> ReadAsync(DevelopmentProject project, DocumentDefinition definition)
    {
        var path = Path.Combine(project.DirectoryPath, definition.FileName);
        if (!File.Exists(path)) await WriteNewDocumentAsync(project, definition);
        return await File.ReadAllTextAsync(path, Encoding.UTF8);
    }

    /// <summary>
    /// phase records the current step so that the error log names where the save failed; the
    /// exception is then rethrown to the caller.
    /// </summary>
    public async Task SaveAsync(DocumentTab tab)
    {
        var phase = "创建项目目录";
        try
        {
            _logger?.Log(AppLogLevel.Debug, "DevelopmentManagement", "DocumentSave", $"开始保存：{tab.FilePath}");
            Directory.CreateDirectory(tab.Project.DirectoryPath);
            phase = "读取原文";
            if (File.Exists(tab.FilePath))
            {
                var previous = await File.ReadAllTextAsync(tab.FilePath, Encoding.UTF8);
                // A revision backup is written only when the on-disk text differs ordinally from
                // the new content, so saving unchanged text adds no backup.
                if (!string.Equals(previous, tab.FullContent, StringComparison.Ordinal))
                {
                    phase = "生成自动备份";
                    await WriteAutomaticBackupAsync(tab.Project, tab.Definition, previous);
                }
            }
            phase = "写入Markdown";
            await File.WriteAllTextAsync(tab.FilePath, tab.FullContent, Encoding.UTF8);
            _logger?.Log(AppLogLevel.Debug, "DevelopmentManagement", "DocumentSave", $"保存完成：{tab.FilePath}；字符数={tab.FullContent.Length}");
        }
        catch (Exception ex)
        {
            _logger?.Log(AppLogLevel.Error, "DevelopmentManagement", "DocumentSave", $"保存失败；阶段={phase}；文件={tab.FilePath}", ex);
            throw;
        }
    }

    /// <summary>
    /// Writes the tab's in-memory content, not the file on disk, into a new millisecond-stamped
    /// folder under .backups, and returns the written path.
    /// </summary>
    public async Task<string> BackupAsync(DocumentTab tab)
    {
        var root = Path.Combine(tab.Project.DirectoryPath, ".backups", DateTime.Now.ToString("yyyyMMdd-HHmmssfff"));
        Directory.CreateDirectory(root);
        var target = Path.Combine(root, tab.Definition.FileName);
        await File.WriteAllTextAsync(target, tab.FullContent, Encoding.UTF8);
        return target;
    }

    /// <summary>
    /// The zip is named after the sanitized project name. If that name is taken, a second-precision
    /// timestamp is appended, and FileMode.CreateNew still throws if that name also exists.
    /// </summary>
    public async Task<string> ExportProjectAsync(DevelopmentProject project, string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(targetDirectory)) throw new InvalidDataException("导出目录不能为空。");
        Directory.CreateDirectory(targetDirectory);
        var safeName = Sanitize(project.Name) + "_开发资料";
        var zipPath = Path.Combine(targetDirectory, safeName + ".zip");
        if (File.Exists(zipPath)) zipPath = Path.Combine(targetDirectory, $"{safeName}_{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        await using var stream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // The inner using disposes the archive before the stream, so the zip directory is flushed
        // before the path is returned.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var definition in Definitions)
            {
                var file = Path.Combine(project.DirectoryPath, definition.FileName);
                if (File.Exists(file)) zip.CreateEntryFromFile(file, definition.FileName, CompressionLevel.Optimal);
            }
            // Files from all three backup folders are placed under one backup prefix in the
            // archive, keeping their relative paths with forward slashes.
            foreach (var backupRoot in new[] { Path.Combine(project.DirectoryPath, "备份"), Path.Combine(project.DirectoryPath, ".backups"), Path.Combine(project.DirectoryPath, ".history") }.Where(Directory.Exists))
                foreach (var file in Directory.EnumerateFiles(backupRoot, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(file, Path.Combine("备份", Path.GetRelativePath(backupRoot, file)).Replace('\\','/'), CompressionLevel.Optimal);
        }
        return zipPath;
    }

    /// <summary>
    /// Scans every line of every template document in every project; ReadAsync creates any missing
    /// documents along the way. All matches are gathered before the first 200 are kept.
    /// </summary>
    public async Task<IReadOnlyList<DocumentSearchResult>> SearchAsync(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        var results = new List<DocumentSearchResult>();
        foreach (var project in await LoadProjectsAsync())
            foreach (var definition in Definitions)
            {
                var content = await ReadAsync(project, definition);
                var sections = MarkdownSectionService.Parse(content);
                var lines = content.Split('\n');
                for (var i = 0; i < lines.Length; i++)
                    if (lines[i].Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        // Character offset of the line start, since each split line lost one '\n'.
                        // For lines "a", "bc", "x" with a match at i = 2, the offset is
                        // (1+1)+(2+1) = 5.
                        var offset = lines.Take(i).Sum(x => x.Length + 1);
                        // The owning section is the last one starting at or before that offset.
                        // Text before any section falls back to the document's display name.
                        var section = sections.LastOrDefault(x => x.Start <= offset)?.Title ?? definition.DisplayName;
                        results.Add(new(project.Id, project.Name, definition.FileName, definition.DisplayName, section, lines[i].Trim(), i + 1));
                    }
            }
        return results.Take(200).ToList();
    }

    /// <summary>
    /// Completes synchronously. Only the listed extensions are kept: .md becomes Markdown, image
    /// extensions become the screenshot kind, and everything else becomes the document kind.
    /// </summary>
    public Task<ImportPreview> ScanImportAsync(string sourceDirectory)
    {
        if (!Directory.Exists(sourceDirectory)) throw new DirectoryNotFoundException("导入目录不存在。");
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase){".md",".txt",".doc",".docx",".pdf",".png",".jpg",".jpeg"};
        var files = Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories).Where(x=>allowed.Contains(Path.GetExtension(x))).Select(x=>{var ext=Path.GetExtension(x);var kind=ext.Equals(".md",StringComparison.OrdinalIgnoreCase)?"Markdown":new[]{".png",".jpg",".jpeg"}.Contains(ext,StringComparer.OrdinalIgnoreCase)?"截图":"文档";return new ImportCandidate(x,kind,new FileInfo(x).Length);}).ToList();
        // A file counts as version material when its name contains the version word
        // (case-sensitive) or "release" (any case).
        var versions=files.Count(x=>Path.GetFileName(x.Path).Contains("版本")||Path.GetFileName(x.Path).Contains("release",StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(new ImportPreview(sourceDirectory,new DirectoryInfo(sourceDirectory).Name,files,files.Count(x=>x.Kind=="Markdown"),files.Count(x=>x.Kind=="文档"),versions,files.Count(x=>x.Kind=="截图")));
    }

    /// <summary>
    /// Reuses the project whose name matches the source folder name, or creates it, and then merges
    /// only the .md candidates; other files are not copied.
    /// </summary>
    public async Task<DevelopmentProject> ImportAsync(ImportPreview preview)
    {
        var project=(await LoadProjectsAsync()).FirstOrDefault(x=>x.Name.Equals(preview.SuggestedProjectName,StringComparison.OrdinalIgnoreCase)) ?? await CreateProjectAsync(preview.SuggestedProjectName);
        foreach (var candidate in preview.Files.Where(x=>Path.GetExtension(x.Path).Equals(".md",StringComparison.OrdinalIgnoreCase)))
        {
            // The target is the first definition whose display name appears in the file name. A
            // candidate named after the requirements baseline with a suffix, for example, maps to
            // that baseline file.
            var target=Definitions.FirstOrDefault(x=>Path.GetFileName(candidate.Path).Contains(x.DisplayName,StringComparison.OrdinalIgnoreCase));
            if(target is null)continue;
            var current=await ReadAsync(project,target);var source=await File.ReadAllTextAsync(candidate.Path,Encoding.UTF8);
            // The source is appended after a source-path HTML comment, unless the current text
            // already contains it verbatim, so re-importing identical text adds nothing.
            if(!current.Contains(source,StringComparison.Ordinal))await File.WriteAllTextAsync(Path.Combine(project.DirectoryPath,target.FileName),current.TrimEnd()+"\n\n<!-- 导入来源："+candidate.Path+" -->\n\n"+source,Encoding.UTF8);
        }
        return project;
    }

    /// <summary>
    /// Lists every file under each existing legacy source folder together with its target path. Any
    /// file whose target already exists is marked as a conflict.
    /// </summary>
    public Task<MigrationPreview?> ScanLegacyMigrationAsync()
    {
        if (!Directory.Exists(LegacyRoot) || File.Exists(_migrationLogPath)) return Task.FromResult<MigrationPreview?>(null);
        var mappings=BuildMappings().Where(x=>Directory.Exists(x.SourceDirectory)).ToList();
        var files=new List<MigrationFile>();
        foreach(var mapping in mappings)foreach(var source in Directory.EnumerateFiles(mapping.SourceDirectory,"*",SearchOption.AllDirectories)){var relative=Path.GetRelativePath(mapping.SourceDirectory,source);var target=Path.Combine(mapping.TargetDirectory,relative);files.Add(new(mapping.ProjectName,source,target,new FileInfo(source).Length,File.Exists(target)));}
        return Task.FromResult<MigrationPreview?>(new MigrationPreview(LegacyRoot,DevelopmentRoot,mappings,files,files.Count(x=>x.HasConflict)));
    }

    public async Task<MigrationResult> ExecuteMigrationAsync(MigrationPreview preview)
    {
        // Rejects a preview whose roots differ from this instance's roots, comparing full paths
        // without regard to case.
        if(!Path.GetFullPath(preview.LegacyRoot).Equals(LegacyRoot,StringComparison.OrdinalIgnoreCase)||!Path.GetFullPath(preview.TargetRoot).Equals(DevelopmentRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("迁移预览与当前目录不匹配，请重新扫描。");
        var records=new List<MigrationSourceRecord>();var copied=0;
        foreach(var mapping in preview.Mappings)
        {
            Directory.CreateDirectory(mapping.TargetDirectory);
            var files=preview.Files.Where(x=>x.ProjectName==mapping.ProjectName).ToList();
            var count=0;
            foreach(var file in files.Where(x=>!x.HasConflict))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.TargetPath)!);
                // overwrite is false, so a target created after the scan makes File.Copy throw
                // instead of replacing it.
                File.Copy(file.SourcePath,file.TargetPath,false);
                // A size mismatch after copying aborts the whole run before the log is written.
                if(new FileInfo(file.SourcePath).Length!=new FileInfo(file.TargetPath).Length)throw new IOException("迁移校验失败："+file.SourcePath);
                count++;copied++;
            }
            var record=new MigrationSourceRecord(mapping.ProjectName,mapping.SourceDirectory,mapping.TargetDirectory,DateTimeOffset.Now,count,files.Count(x=>x.HasConflict));
            records.Add(record);
            // Each target folder gets a record of where its files came from, how many were copied
            // and how many conflicts were skipped.
            await File.WriteAllTextAsync(Path.Combine(mapping.TargetDirectory,".migration-source.json"),JsonSerializer.Serialize(record,JsonOptions),Encoding.UTF8);
        }
        Directory.CreateDirectory(DevelopmentRoot);
        await File.WriteAllTextAsync(_migrationLogPath,JsonSerializer.Serialize(records,JsonOptions),Encoding.UTF8);
        // Resyncs the manifest so that migrated folders appear as projects.
        await LoadProjectsAsync();
        return new MigrationResult(copied,preview.ConflictCount,records);
    }

    /// <summary>
    /// Concatenates the four requirement sections that exist, in fixed order, then appends the full
    /// standards text into a task prompt. Nothing is written to disk.
    /// </summary>
    public string GenerateTask(DocumentTab requirements, DocumentTab standards, string version)
    {
        var sections=new[]{"最新更改规则","当前版本需求","已确认规则","历史需求记录"};
        var scope=MarkdownSectionService.Parse(requirements.FullContent);
        var text=string.Join("\n\n",sections.Select(name=>scope.FirstOrDefault(x=>x.Title==name)).Where(x=>x is not null).Select(x=>MarkdownSectionService.Read(requirements.FullContent,x!)));
        return $"# Codex 开发任务\n\n软件名称：{requirements.Project.Name}\n版本号：{version}\n项目资料目录：{requirements.Project.DirectoryPath}\n\n## 开发前必读\n\n1. `{requirements.FilePath}`\n2. `{standards.FilePath}`\n3. 先读取需求基线中的“最新更改规则”，其优先级高于当前版本需求、已确认规则和历史记录。\n\n## 修改范围\n\n{text}\n\n## 开发规范与验收要求\n\n{standards.FullContent}\n\n限制：只生成任务文本，不自动执行 Codex、修改代码、提交 Git 或启用云同步。\n";
    }

    /// <summary>
    /// Requires all three sections to be present. The body of the latest-changes section, without
    /// its heading line, is appended to the confirmed rules and, under a timestamped subheading, to
    /// the history. The latest-changes section is then reset to a bare heading, and the caller
    /// receives the new text to save.
    /// </summary>
    public string ArchiveLatestChanges(string markdown)
    {
        var sections=MarkdownSectionService.Parse(markdown);
        var latest=sections.FirstOrDefault(x=>x.Title=="最新更改规则");var current=sections.FirstOrDefault(x=>x.Title=="已确认规则");var history=sections.FirstOrDefault(x=>x.Title=="历史需求记录");
        if(latest is null||current is null||history is null)throw new InvalidDataException("需求基线缺少最新更改、已确认规则或历史需求记录章节。");
        var archived=MarkdownSectionService.Read(markdown,latest)
            .Split('\n')
            .Skip(1)
            .Aggregate(new StringBuilder(), (builder,line)=>builder.AppendLine(line))
            .ToString().Trim();
        if(string.IsNullOrWhiteSpace(archived))throw new InvalidOperationException("最新更改规则为空。");
        markdown=MarkdownSectionService.Replace(markdown,current,MarkdownSectionService.Read(markdown,current).TrimEnd()+"\n\n"+archived);
        // Replacing the confirmed-rules section shifts later offsets, so the sections are parsed
        // again before each further replace.
        history=MarkdownSectionService.Parse(markdown).First(x=>x.Title=="历史需求记录");
        markdown=MarkdownSectionService.Replace(markdown,history,MarkdownSectionService.Read(markdown,history).TrimEnd()+$"\n\n### {DateTime.Now:yyyy-MM-dd HH:mm} 最新更改归档\n\n"+archived);
        latest=MarkdownSectionService.Parse(markdown).First(x=>x.Title=="最新更改规则");
        return MarkdownSectionService.Replace(markdown,latest,"## 最新更改规则\n");
    }

    /// <summary>
    /// Fixed mapping from legacy folders to projects; the targets use the raw project names under
    /// DevelopmentRoot.
    /// </summary>
    private IReadOnlyList<MigrationMapping> BuildMappings() =>
    [
        Map("TORRAVIA", Path.Combine(LegacyRoot, "TORRAVIA", "软件中心主程序")),
        Map("菜单助手", Path.Combine(LegacyRoot, "TORRAVIA", "菜单助手模块")),
        Map("考勤识别", Path.Combine(LegacyRoot, "TORRAVIA", "考勤识别模块")),
        Map("本地媒体管理器", Path.Combine(LegacyRoot, "本地媒体管理器")),
        Map("重命名工具", Path.Combine(LegacyRoot, "TORRAVIA", "重命名工具模块"))
    ];
    private MigrationMapping Map(string projectName,string source)=>new(projectName,source,Path.Combine(DevelopmentRoot,projectName));
    /// <summary>
    /// Creates the folder right away under the sanitized name and stamps CreatedAt with the current
    /// local time.
    /// </summary>
    private DevelopmentProject CreateProjectRecord(string name)
    {var dir=Path.Combine(DevelopmentRoot,Sanitize(name));Directory.CreateDirectory(dir);return new DevelopmentProject(Sanitize(name),name,dir,DateTimeOffset.Now);}
    /// <summary>
    /// Writes only the template files that are absent and never overwrites existing ones.
    /// </summary>
    private async Task EnsureCoreDocumentsAsync(DevelopmentProject project)
    {Directory.CreateDirectory(project.DirectoryPath);foreach(var doc in Definitions)if(!File.Exists(Path.Combine(project.DirectoryPath,doc.FileName)))await WriteNewDocumentAsync(project,doc);}
    /// <summary>
    /// The document title is the project name, a space and the display name, with the definition's
    /// default sections laid out by EnsureSections.
    /// </summary>
    private Task WriteNewDocumentAsync(DevelopmentProject project,DocumentDefinition definition)=>File.WriteAllTextAsync(Path.Combine(project.DirectoryPath,definition.FileName),MarkdownSectionService.EnsureSections(project.Name+" "+definition.DisplayName,definition.DefaultSections),Encoding.UTF8);
    /// <summary>
    /// The next revision number is the highest existing _R suffix plus one. With stem_R1.md and
    /// stem_R3.md it is 4, with none it is 1, and a suffix that does not parse counts as 0.
    /// </summary>
    private async Task WriteAutomaticBackupAsync(DevelopmentProject project,DocumentDefinition definition,string content)
    {var root=Path.Combine(project.DirectoryPath,"备份");Directory.CreateDirectory(root);var stem=Path.GetFileNameWithoutExtension(definition.FileName);var next=Directory.EnumerateFiles(root,stem+"_R*.md").Select(x=>Path.GetFileNameWithoutExtension(x)).Select(x=>int.TryParse(x[(x.LastIndexOf("_R",StringComparison.Ordinal)+2)..],out var n)?n:0).DefaultIfEmpty().Max()+1;var backupPath=Path.Combine(root,$"{stem}_R{next}.md");await File.WriteAllTextAsync(backupPath,content,Encoding.UTF8);_logger?.Log(AppLogLevel.Debug,"DevelopmentManagement","AutomaticBackup",$"自动备份完成：{backupPath}；字符数={content.Length}");}
    /// <summary>
    /// A missing file or a null result yields an empty list, and malformed JSON is rethrown as
    /// InvalidDataException.
    /// </summary>
    private async Task<List<DevelopmentProject>> ReadManifestAsync()
    {if(!File.Exists(_manifestPath))return[];try{return JsonSerializer.Deserialize<List<DevelopmentProject>>(await File.ReadAllTextAsync(_manifestPath),JsonOptions)??[];}catch(JsonException ex){throw new InvalidDataException("开发项目清单损坏。",ex);}}
    /// <summary>
    /// The root is created first so that the write does not fail on a fresh location.
    /// </summary>
    private async Task WriteManifestAsync(List<DevelopmentProject> projects){Directory.CreateDirectory(DevelopmentRoot);await File.WriteAllTextAsync(_manifestPath,JsonSerializer.Serialize(projects,JsonOptions),Encoding.UTF8);}
    /// <summary>
    /// Replaces each invalid file-name character with '_' and then trims, so "a/b " becomes "a_b".
    /// </summary>
    private static string Sanitize(string name)=>string.Concat(name.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c)).Trim();
    /// <summary>
    /// Counts body lines of the latest-changes section, skipping the heading, blank lines and HTML
    /// comment markers. If any line looks like a list item (a dash or star bullet, ###, or a
    /// leading digit with a dot), only those are counted. Body "- a", "note", "2. b" gives 2, and
    /// "x", "y" also gives 2.
    /// </summary>
    public static int CountPendingRules(string markdown)
    {
        var pending = MarkdownSectionService.Parse(markdown)
            .FirstOrDefault(x => x.Title == "最新更改规则");
        if (pending is null) return 0;

        var lines = MarkdownSectionService.Read(markdown, pending)
            .Split('\n')
            .Skip(1)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("<!--") && !x.StartsWith("-->"))
            .ToList();
        var listLines = lines.Count(x => x.StartsWith("- ") || x.StartsWith("* ") || x.StartsWith("### ") ||
                                         (char.IsDigit(x.FirstOrDefault()) && x.Contains('.')));
        return listLines > 0 ? listLines : lines.Count;
    }
}

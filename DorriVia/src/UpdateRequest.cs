namespace DorriVia;

/// <summary>
/// 更新请求：由更新中心的启动器以 "--名称 值" 成对传入。
/// </summary>
public sealed class UpdateRequest
{
    public required string PackagePath { get; init; }
    public required string TargetDirectory { get; init; }
    public required string BackupPath { get; init; }
    public required string Sha256 { get; init; }
    public required string ResultPath { get; init; }
    public string OldVersion { get; init; } = "";
    public string NewVersion { get; init; } = "";
    public string ExecutableName { get; init; } = "";
    public int ProcessId { get; init; }
    public string HistoryId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The launcher sends no restart switch: the application named by --executable is restarted
    /// whenever one is given.
    /// </summary>
    public bool RestartApplication { get; init; } = true;

    /// <summary>
    /// Throws ArgumentException for an unknown option, an option without a value, a missing
    /// required option or a process id that is not a number.
    /// </summary>
    public static UpdateRequest Parse(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read in pairs. An odd count fails on the last name, and a value that
        // starts with "--" is still taken as a value.
        for (var i = 0; i < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length)
            {
                throw new ArgumentException($"无效参数：{args[i]}");
            }
            // Keys ignore case, and a repeated option keeps its last value. A bare "--" gives an
            // empty key, which is reported as unknown.
            options[args[i][2..]] = args[i + 1];
        }
        // A value of only whitespace counts as missing.
        string Required(string name) => options.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value : throw new ArgumentException($"缺少参数：--{name}");
        string Optional(string name) => options.GetValueOrDefault(name) ?? "";
        var known = new[] { "package", "target", "backup", "sha256", "result", "old-version", "new-version", "executable", "process-id", "history-id" };
        if (options.Keys.FirstOrDefault(key => !known.Contains(key, StringComparer.OrdinalIgnoreCase)) is { } unknown)
        {
            throw new ArgumentException($"未知参数：--{unknown}");
        }
        var processId = 0;
        // Without --process-id the id stays 0, so the engine does not wait for any process.
        if (options.TryGetValue("process-id", out var pid) && !int.TryParse(pid, out processId))
        {
            throw new ArgumentException($"进程号无效：{pid}");
        }
        // RestartApplication depends only on whether --executable was given, even with an empty
        // value. Relative paths are made absolute against the current directory.
        return new UpdateRequest
        {
            PackagePath = Path.GetFullPath(Required("package")),
            TargetDirectory = Path.GetFullPath(Required("target")),
            BackupPath = Path.GetFullPath(Required("backup")),
            Sha256 = Required("sha256"),
            ResultPath = Path.GetFullPath(Required("result")),
            OldVersion = Optional("old-version"),
            NewVersion = Optional("new-version"),
            ExecutableName = Optional("executable"),
            ProcessId = processId,
            HistoryId = options.TryGetValue("history-id", out var id) ? id : Guid.NewGuid().ToString("N"),
            RestartApplication = options.ContainsKey("executable"),
        };
    }
}

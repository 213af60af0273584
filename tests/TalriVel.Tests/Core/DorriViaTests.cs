/*
 * Exercises the DorriVia updater end to end against a throwaway install. Each test gets its own
 * temp root holding an installed app folder with a.txt and Data/db.txt. MakePackage zips a
 * replacement tree into pkg.zip and returns its digest. Args points the package, target, backup
 * and result options into that root. Tests then run Program.Main, or UpdaterEngine.ExecuteAsync
 * directly, and inspect the target files, the backup zip and the result JSON. Exit code 0 marks
 * success, 1 a failed update and 2 unusable arguments.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DorriVia;

namespace TalriVel.Tests.Core;

public sealed class DorriViaTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "dorrivia-" + Guid.NewGuid().ToString("N"));
    private string Target => Path.Combine(root, "app");

    public DorriViaTests()
    {
        // The install test expects Data/db.txt to keep this content even though the package
        // carries its own Data/db.txt.
        Directory.CreateDirectory(Path.Combine(Target, "Data"));
        File.WriteAllText(Path.Combine(Target, "a.txt"), "old");
        File.WriteAllText(Path.Combine(Target, "Data", "db.txt"), "keep");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The package path must match the zip MakePackage writes, so MakePackage has to run before the
    /// args are used. The backups folder is not created here, so its later existence comes from the
    /// update run.
    /// </summary>
    private string[] Args(string sha) => ["--package", Path.Combine(root, "pkg.zip"), "--target", Target,
        "--backup", Path.Combine(root, "backups", "before-v1.0.0.zip"), "--sha256", sha,
        "--old-version", "1.0.0", "--new-version", "2.0.0", "--result", Path.Combine(root, "result.json")];

    private string MakePackage()
    {
        var source = Path.Combine(root, "pkg");
        Directory.CreateDirectory(Path.Combine(source, "Data"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "new");
        File.WriteAllText(Path.Combine(source, "b.txt"), "added");
        File.WriteAllText(Path.Combine(source, "Data", "db.txt"), "overwritten");
        var zip = Path.Combine(root, "pkg.zip");
        ZipFile.CreateFromDirectory(source, zip);
        // ToHexString yields uppercase hex, and it is lowercased before being passed as --sha256.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant();
    }

    [Fact]
    public async Task InstallsPackageKeepsDataAndWritesResult()
    {
        var code = await DorriVia.Program.Main(Args(MakePackage()));

        Assert.Equal(0, code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "a.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(Target, "b.txt")));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(Target, "Data", "db.txt")));
        Assert.True(File.Exists(Path.Combine(root, "backups", "before-v1.0.0.zip")));
        // Deserialization uses default options, so the JSON property names must match UpdateResult
        // exactly.
        var result = JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(Path.Combine(root, "result.json")))!;
        Assert.True(result.Success);
        Assert.Equal("2.0.0", result.NewVersion);
    }

    [Fact]
    public async Task WrongHashLeavesInstallUntouched()
    {
        // The zip must exist so that only the hash check can fail; the returned digest is thrown
        // away.
        MakePackage();

        // A 64-character hex string is passed in place of the digest that MakePackage returned.
        var code = await DorriVia.Program.Main(Args(new string('0', 64)));

        Assert.Equal(1, code);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Target, "a.txt")));
        Assert.False(File.Exists(Path.Combine(Target, "b.txt")));
    }

    [Fact]
    public async Task CopyFailureRollsBackCopiedFiles()
    {
        // Parsing the request separately lets the run go through an engine whose copy step can be
        // made to fail.
        var request = UpdateRequest.Parse(Args(MakePackage()));
        // Index 0 is a.txt, index 1 is b.txt: a.txt is replaced before the failure.
        var engine = new UpdaterEngine { CopyFailureFactory = index => index == 1 ? new IOException("disk full") : null };

        var code = await engine.ExecuteAsync(request);

        Assert.Equal(1, code);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Target, "a.txt")));
        // The failure message from the injected exception must reach the result file.
        Assert.Contains("disk full", File.ReadAllText(Path.Combine(root, "result.json")));
    }

    [Fact]
    public async Task ParseRejectsMissingOption()
    {
        // The option list lacks --target and both version options, so Parse must throw rather than
        // fill defaults.
        Assert.Throws<ArgumentException>(() => UpdateRequest.Parse(["--package", "p.zip", "--backup", "b.zip", "--sha256", "x", "--result", "r.json"]));
        // Main turns the parse failure into exit code 2 instead of throwing.
        Assert.Equal(2, await DorriVia.Program.Main(["--package", "p.zip"]));
    }
}

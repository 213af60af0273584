/*
 * Checks, loads and caches AI models kept under a root directory, with model ids compared
 * case-insensitively. GetStatus compares a model's required file list with disk and combines that
 * with three in-memory maps (loaded, loading, failures) to report one state. LoadAsync takes a
 * per-id SemaphoreSlim so only one caller-supplied loader runs at a time per id, and callers that
 * waited reuse the cached result. Release and Dispose drop cached objects, disposing those that
 * implement IDisposable.
 */
using System.Collections.Concurrent;

namespace TalriVel.Core.Models;

/// <summary>AI 模型分类目录内的模型唯一交付入口。</summary>
public sealed class AiModelService : IAiModelService, IDisposable
{
    public const string PpOcrV5Id = "ocr.pp-ocrv5";
    private static readonly AiModelDefinition PpOcrV5 = new(
        PpOcrV5Id,
        "PP-OCRv5",
        Path.Combine("OCR", "PP-OCRv5"),
        ["det.onnx", "rec.onnx", "cls.onnx", "ppocr_keys_v1.txt"],
        "PP-OCRv5");

    private readonly ConcurrentDictionary<string, object> loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> loadLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used only as a set; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> loading = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>创建运行时模型服务。</summary>
    public AiModelService(string? rootDirectory = null)
    {
        RootDirectory = rootDirectory ?? @"D:\自用软件\资源目录\AI模型中心";
    }

    public string RootDirectory { get; }

    /// <summary>读取完整性状态；任一必需文件缺失均标记为未安装。</summary>
    public AiModelStatus GetStatus(string modelId)
    {
        var model = Resolve(modelId);
        var directory = Path.Combine(RootDirectory, model.RelativeDirectory);
        var missing = model.RequiredFiles.Where(file => !File.Exists(Path.Combine(directory, file))).ToArray();
        // Precedence is Loaded, Loading, Failed, then the file check, so a model loaded earlier
        // still reports Loaded even if its files were deleted since.
        var state = loaded.ContainsKey(modelId) ? AiModelLoadState.Loaded : loading.ContainsKey(modelId) ? AiModelLoadState.Loading
            : failures.ContainsKey(modelId) ? AiModelLoadState.Failed : missing.Length == 0 ? AiModelLoadState.Installed : AiModelLoadState.NotInstalled;
        return new(model, directory, state, missing, failures.GetValueOrDefault(modelId));
    }

    /// <summary>在首次使用时加载模型，并为同一模型串行化初始化过程。</summary>
    public async Task<T> LoadAsync<T>(string modelId, Func<string, CancellationToken, Task<T>> loader, CancellationToken cancellationToken = default) where T : class
    {
        // The (T) cast throws InvalidCastException if the same id was loaded earlier with a
        // different T.
        if (loaded.TryGetValue(modelId, out var ready)) return (T)ready;
        var gate = loadLocks.GetOrAdd(modelId, _ => new(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the lock because another caller may have finished loading while
            // this one waited.
            if (loaded.TryGetValue(modelId, out ready)) return (T)ready;
            var status = GetStatus(modelId);
            // Example: with rec.onnx missing, the message lists that file and the exception's
            // FileName holds the model directory.
            if (!status.IsInstalled) throw new FileNotFoundException($"模型未安装：{status.Model.Name}，缺少 {string.Join("、", status.MissingFiles)}", status.Directory);
            loading[modelId] = 0;
            // On success any old failure message is cleared; on failure the message is kept for
            // GetStatus and the exception rethrown; loading is cleared either way.
            try { var value = await loader(status.Directory, cancellationToken); loaded[modelId] = value; failures.TryRemove(modelId, out _); return value; }
            catch (Exception ex) { failures[modelId] = ex.Message; throw; }
            finally { loading.TryRemove(modelId, out _); }
        }
        finally { gate.Release(); }
    }

    public void Release(string modelId)
    {
        if (loaded.TryRemove(modelId, out var value) && value is IDisposable disposable) disposable.Dispose();
        // Clearing the failure lets GetStatus fall back to the file check.
        failures.TryRemove(modelId, out _);
    }

    public void Dispose()
    {
        foreach (var modelId in loaded.Keys.ToArray()) Release(modelId);
        foreach (var gate in loadLocks.Values) gate.Dispose();
    }

    /// <summary>
    /// Only the PP-OCRv5 id resolves; any other id throws KeyNotFoundException from GetStatus and
    /// so from LoadAsync.
    /// </summary>
    private static AiModelDefinition Resolve(string id) => id.Equals(PpOcrV5Id, StringComparison.OrdinalIgnoreCase)
        ? PpOcrV5 : throw new KeyNotFoundException($"未注册的 AI 模型：{id}");
}

/*
 * Declares the model load states and the service contract that owns model paths, first load and
 * release; loaders receive the resolved model directory.
 */
namespace TalriVel.Core.Models;

/// <summary>AI 模型独立加载阶段。</summary>
public enum AiModelLoadState { NotInstalled, Installed, Loading, Loaded, Failed }

/// <summary>集中管理模型完整性、首次加载与释放；各模块不得自行假定模型路径或文件名。</summary>
public interface IAiModelService
{
    string RootDirectory { get; }
    AiModelStatus GetStatus(string modelId);
    Task<T> LoadAsync<T>(string modelId, Func<string, CancellationToken, Task<T>> loader, CancellationToken cancellationToken = default)
        where T : class;
    void Release(string modelId);
}

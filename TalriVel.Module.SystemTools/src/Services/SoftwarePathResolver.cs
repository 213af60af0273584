using System.IO;

namespace TalriVel.Module.SystemTools.Services;

/// <summary>把注册表中的安装目录解析为完整路径。</summary>
public static class SoftwarePathResolver
{
    /// <summary>
    /// Relative install paths are rooted at appBase; an empty install path gives defaultPath, or
    /// appBase itself when defaultPath is null.
    /// </summary>
    public static string Resolve(string installPath, string appBase, string? defaultPath)
    {
        if (string.IsNullOrWhiteSpace(installPath))
        {
            return Path.GetFullPath(defaultPath ?? appBase);
        }

        return Path.GetFullPath(Path.Combine(appBase, installPath.Trim()));
    }
}

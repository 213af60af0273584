/*
 * Reports the running program's version as major.minor.build, read from the entry assembly or, if
 * that is unavailable, from this class's own assembly.
 */
using System.Reflection;

namespace TalriVel.Module.UpdateCenter.Services;

public sealed class ApplicationVersionProvider : IApplicationVersionProvider
{
    public string CurrentVersion
    {
        get
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version
                          ?? typeof(ApplicationVersionProvider).Assembly.GetName().Version;
            // Build is -1 for a two-part version, so Math.Max turns 1.2 into 1.2.0.
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        }
    }
}

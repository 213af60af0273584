using System;

namespace TalriVel.Module.SystemTools.Models
{
    /// <summary>
    /// Represents information about a runtime process in the software center.
    /// </summary>
    public sealed record RuntimeProcessInfo(int ProcessId, DateTimeOffset StartedAt, bool HasMainWindow);
}

/*
 * Runtime states, from not installed through stopped, running, updating or abnormal.
 */
namespace TalriVel.Module.SystemTools.Models;

public enum SoftwareRuntimeState
{
    NotInstalled,
    Stopped,
    Running,
    Updating,
    Abnormal
}

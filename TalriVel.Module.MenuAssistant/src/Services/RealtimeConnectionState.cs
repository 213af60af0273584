
/*
 * Disabled is the first member, so it is this enum's default value.
 */
namespace TalriVel.Module.MenuAssistant.Services;

public enum RealtimeConnectionState
{
    Disabled,
    Connecting,
    Connected,
    Reconnecting,
    Disconnected
}

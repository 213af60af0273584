namespace TalriVel.Core;

/// <summary>
/// 外壳外观模式。
/// </summary>
public enum AppearanceMode
{
    /// <summary>
    /// System follows the operating system setting; Light and Dark override it.
    /// </summary>
    System,
    Light,
    Dark
}

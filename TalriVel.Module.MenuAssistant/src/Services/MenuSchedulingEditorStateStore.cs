/*
 * Keeps one state per editor mode, so switching modes keeps unconfirmed edits. GetOrCreate calls
 * the factory only when a mode has no stored state, and Save replaces it.
 */
namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>缓存菜单管理与点菜录入的独立工作状态，切换编辑器时不丢失未确认编辑。</summary>
public sealed class MenuSchedulingEditorStateStore<TState>
{
    private readonly Dictionary<MenuSchedulingEditorMode, TState> _states = new();
    public void Save(MenuSchedulingEditorMode mode, TState state) => _states[mode] = state;
    public TState GetOrCreate(MenuSchedulingEditorMode mode, Func<MenuSchedulingEditorMode, TState> create)
        => _states.TryGetValue(mode, out var state) ? state : _states[mode] = create(mode);
}

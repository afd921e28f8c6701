/*
 * Chart event for TV static that passes 1 when active and 0 otherwise.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class TVStaticEffect(DashEventComponents components, bool active) : ScreenspaceEffectEvent<TVStaticScreenEffect>(components, active ? 1 : 0);

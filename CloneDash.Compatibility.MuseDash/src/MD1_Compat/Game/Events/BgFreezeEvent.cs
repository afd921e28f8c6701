/*
 * Chart event for background freezing that passes 1 to freeze and 0 to release.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class BgFreezeEvent(DashEventComponents components, bool freeze) : ScreenspaceEffectEvent<BgFreezeScreenEffect>(components, freeze ? 1 : 0);

/*
 * Chart event for note freezing that passes 1 to freeze and 0 to release.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class NoteFreezeEvent(DashEventComponents components, bool freeze) : ScreenspaceEffectEvent<NoteFreezeScreenEffect>(components, freeze ? 1 : 0);

/*
 * More of ScreenScrollEffect and VignetteEffect: their constructors, which set the direction and
 * the inversion the events act on.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public partial class ScreenScrollEffect
{
	public ScreenScrollEffect(DashEventComponents components, ScreenScrollDirection direction) : base(components, (sbyte)direction)
		=> Direction = direction;
}

public partial class VignetteEffect
{
	public VignetteEffect(DashEventComponents components, bool active, bool invert) : base(components, active ? 1 : 0)
		=> Invert = invert;
}

/*
 * Mosaic toggle event that passes 1 when active and 0 otherwise, with an effect length of zero.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class MosaicEffect(DashEventComponents components, bool active) : ScreenspaceEffectEvent<MosaicScreenEffect>(components, active ? 1 : 0)
{
    public override double? GetLengthOfEffect() => 0;
}

/*
 * Film grain toggle event that passes 1 when active and 0 otherwise, with an effect length of 0.2.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class FilmGrainEffect(DashEventComponents components, bool active) : ScreenspaceEffectEvent<FilmGrainScreenEffect>(components, active ? 1 : 0)
{
    public override double? GetLengthOfEffect() => 0.2;
}

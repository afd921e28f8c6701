/*
 * One figure of a Muse Dash 1 character in a level: the player, or the hologram that attacks while
 * the player holds a note.
 */
using Nucleus.Types;

namespace CloneDash.Common.Gamemodes.MuseDash.V1;

public interface IMuseDash1CharacterIndividual
{
    /// <summary>How high the figure's animation has lifted it (0 ground, 1 lane), or null when it doesn't say.</summary>
    float? GetAnimatedHeight();
    double GetAnimationDuration();
    double GetTimeToAnimationEnd();
    bool IsInAir();
    void PlayAnimation(CharacterAnimationType type);
    void SetPos(Vector2F position);
    void SetScale(Vector2F scale);
}

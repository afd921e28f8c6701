/*
 * Defines three lanes (ids 0, 1 and 2) and their shared layout, plus helpers that map a Height to
 * a lane, turn a lane into a world Y and mirror Top with Low.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Unbeatable.Internal;
using Nucleus.Common.Types;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public static class UnbeatableWhiteLabelPathways
{
    public static readonly PathwayId Top = new PathwayId(0);
    public static readonly PathwayId Mid = new PathwayId(1);
    public static readonly PathwayId Low = new PathwayId(2);

    public const float SPAWN_X = 15f;
    public const float PLAYER_REST_X = 0.9f;
    public const float TARGET_X = 1.9f;
    public const float HEIGHT_OFFSET = 3f;
    private static PathwayLayout? layout;
    /// <summary>
    /// Built on first read and cached in the static field, so every caller shares one layout.
    /// </summary>
    public static PathwayLayout Layout => layout ??= new PathwayLayout
    (
        new PathwayDefinition("Top"  , UnbeatableWhiteLabelActions.Top, 1f  , [], new Color(255, 140, 170, 255)),
        new PathwayDefinition("Mid"  , UnbeatableWhiteLabelActions.Mid, 0.5f, [], new Color(255, 210, 120, 255)),
        new PathwayDefinition("Low"  , UnbeatableWhiteLabelActions.Low, 0f  , [], new Color(130, 200, 255, 255))
    );

    /// <summary>
    /// Any Height other than Top or Mid falls through to Low.
    /// </summary>
    public static PathwayId FromHeight(Height height) => height is Height.Top ? Top : height is Height.Mid ? Mid : Low;
    /// <summary>
    /// Scales the lane's NormalizedY by 3 above a base of 0.5: NormalizedY 1 gives 3.5, 0.5 gives
    /// 2.0 and 0 gives 0.5.
    /// </summary>
    public static float GetPathwayY(PathwayId pathway) => 0.5f + HEIGHT_OFFSET * Layout[pathway].NormalizedY;
    public static PathwayId Opposite(PathwayId pathway)
    {
        if (pathway == Top)
        {
            return Low;
        }

        if (pathway == Low)
        {
            return Top;
        }

        // Mid, or any other id, maps to itself.
        return pathway;
    }
}

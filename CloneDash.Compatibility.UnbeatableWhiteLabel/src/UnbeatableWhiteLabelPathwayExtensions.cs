/*
 * The action name of each of the mode's three lanes.
 */
using CloneDash.Common.Gamemodes.MuseDash;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public static class UnbeatableWhiteLabelPathwayExtensions
{
    /// <summary>The lane's action name: "top", "mid" or "low".</summary>
    public static string ToActionName(this PathwayId pathway) => pathway.Index switch { 0 => "top", 1 => "mid", _ => "low" };
}

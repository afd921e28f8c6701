/*
 * How the player meets a note. Each mode names the kinds it uses; the Muse Dash 1 seek and the
 * Touhou chart spell three of them by what they give.
 */
namespace CloneDash.Common.Game;

public enum EntityInteractivity
{
	/// <summary>Hit by pressing its lane.</summary>
	Press,
	/// <summary>Pressed, then held to its end.</summary>
	HoldCritEffect,
	/// <summary>Collected by being on its lane.</summary>
	Free,
	/// <summary>Kept away from by leaving its lane.</summary>
	Avoid,
	/// <summary>Swung at as it reaches the player.</summary>
	Touchable,

	PROVIDES_FEVER = Press,
	PROVIDES_HITSOUND = Free,
	AVOIDABLE = Avoid,
}

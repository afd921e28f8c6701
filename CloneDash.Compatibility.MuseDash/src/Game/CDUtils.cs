/*
 * Small rules shared by the Muse Dash 1 parts.
 */
namespace CloneDash.Game;

public static class CDUtils
{
	/// <summary>A perfect hit gives a note's whole fever, a great half of it.</summary>
	public static float DetermineFever(int fever, bool perfect) => perfect ? fever : fever / 2f;
}

/*
 * Stands in for the engine's math helpers: the range test and easing curve the game's judging and
 * screen effects call.
 */
namespace Nucleus;

public static partial class NMath
{
	/// <summary>True when value lies in [min, max].</summary>
	public static bool InRange(double value, double min, double max) => value >= min && value <= max;

	public static partial class Ease
	{
		public static double OutCubic(double x) => 1 - Math.Pow(1 - x, 3);
	}
}

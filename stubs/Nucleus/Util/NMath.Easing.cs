/*
 * Stand-in for the engine: remapping a value from one range to another, linear interpolation,
 * and the easing curves the HUD animations use (x is clamped to 0..1).
 */
namespace Nucleus;

public static partial class NMath
{
	public static float ToDegrees(float radians) => radians * 180 / MathF.PI;

	/// <summary>Maps value from [inMin, inMax] to [outMin, outMax], clamping the input and the output unless told not to.</summary>
	public static double Remap(double value, double inMin, double inMax, double outMin, double outMax, bool clampInput = true, bool clampOutput = true)
	{
		if (clampInput)
			value = Math.Clamp(value, Math.Min(inMin, inMax), Math.Max(inMin, inMax));
		double result = inMax == inMin ? outMin : outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);
		return clampOutput ? Math.Clamp(result, Math.Min(outMin, outMax), Math.Max(outMin, outMax)) : result;
	}

	public static double Lerp(double from, double to, double t) => from + (to - from) * t;
	public static float Lerp(float from, float to, float t) => from + (to - from) * t;

	public static partial class Ease
	{
		public static double InQuart(double x) => Math.Pow(Math.Clamp(x, 0, 1), 4);
		public static double InCirc(double x) => 1 - Math.Sqrt(1 - Math.Pow(Math.Clamp(x, 0, 1), 2));
		public static double OutCirc(double x) => Math.Sqrt(1 - Math.Pow(Math.Clamp(x, 0, 1) - 1, 2));
		public static double InOutCirc(double x) => (x = Math.Clamp(x, 0, 1)) < 0.5
			? (1 - Math.Sqrt(1 - Math.Pow(2 * x, 2))) / 2
			: (Math.Sqrt(1 - Math.Pow(-2 * x + 2, 2)) + 1) / 2;
		public static double InExpo(double x) => x <= 0 ? 0 : Math.Pow(2, 10 * Math.Min(x, 1) - 10);
		public static float InExpo(float x) => (float)InExpo((double)x);
		public static float InCirc(float x) => (float)InCirc((double)x);
		public static float OutQuad(float x) => 1 - (1 - Math.Clamp(x, 0, 1)) * (1 - Math.Clamp(x, 0, 1));
		public static double OutElastic(double x) => x <= 0 ? 0 : x >= 1 ? 1
			: Math.Pow(2, -10 * x) * Math.Sin((x * 10 - 0.75) * (2 * Math.PI / 3)) + 1;
	}
}

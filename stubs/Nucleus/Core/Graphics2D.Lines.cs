/*
 * Stand-in for the engine: dotted lines and cubic Bezier curves, in the current draw colour.
 */
using Nucleus.Types;
using Raylib_cs;

namespace Nucleus.Core;

public static partial class Graphics2D
{
	/// <summary>A line of 4-pixel dashes with 4-pixel gaps.</summary>
	public static void DrawDottedLine(Vector2F a, Vector2F b, float thickness = 1)
	{
		float length = (b - a).Length;
		if (length <= 0) return;
		Vector2F step = (b - a) / length;
		for (float at = 0; at < length; at += 8)
			DrawLine(a + step * at, a + step * Math.Min(at + 4, length), thickness);
	}

	public static void DrawCubicBezier(Vector2F start, Vector2F control1, Vector2F control2, Vector2F end, float thickness = 1)
	{
		if (On) Raylib.DrawSplineSegmentBezierCubic(At(start.X, start.Y), At(control1.X, control1.Y), At(control2.X, control2.Y), At(end.X, end.Y), thickness, drawColor);
	}
}

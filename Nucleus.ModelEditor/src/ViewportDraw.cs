using Nucleus.Common.Types;
using Nucleus.Types;

using NumVector2 = System.Numerics.Vector2;
using static Raylib_cs.Raylib;

namespace Nucleus.ModelEditor;

/// <summary>
/// Screen-steady geometry helpers for the viewport: sizes are given in pixels and divided by the
/// camera <c>zoom</c>, so shapes keep their on-screen size as you zoom.
/// </summary>
internal static class ViewportDraw
{
	/// <summary>
	/// Every pixel size is divided by this; at zoom 2 a 6 px dash is 3 world units and still spans
	/// 6 screen pixels.
	/// </summary>
	private static float zoom => ModelEditor.Active.Editor.CameraZoom;

	public static void Line(Vector2F start, Vector2F end, float thicknessPx, Color color)
	{
		DrawLineEx(start.ToNumerics(), end.ToNumerics(), thicknessPx / zoom, color);
	}

	/// <summary>A dashed line; dash and gap lengths are in screen pixels.</summary>
	public static void Dashed(Vector2F start, Vector2F end, float thicknessPx, Color color,
		float dashPx = 6, float gapPx = 4)
	{
		Vector2F delta = end - start;
		float length = delta.Length;
		// A zero-length segment would divide by zero when normalising.
		if (length <= 0.0001f)
			return;

		Vector2F step = delta / length;
		float dash = dashPx / zoom;
		// With the defaults at zoom 1 a 25-unit line gives dashes at 0, 10 and 20, the last cut to
		// 5 units.
		float period = (dashPx + gapPx) / zoom;
		// Loop steps by the world-space period, so the dash count grows with zoom rather than
		// staying fixed.
		for (float at = 0; at < length; at += period)
			Line(start + step * at, start + step * MathF.Min(at + dash, length), thicknessPx, color);
	}

	public static void Ring(Vector2F center, float radiusPx, Color color)
	{
		DrawCircleLinesV(center.ToNumerics(), radiusPx / zoom, color);
	}

	public static void Dot(Vector2F center, float radiusPx, Color color)
	{
		DrawCircleV(center.ToNumerics(), radiusPx / zoom, color);
	}

	public static void Square(Vector2F center, float halfPx, Color color)
	{
		float half = halfPx / zoom;
		DrawRectangleV(new NumVector2(center.X - half, center.Y - half), new NumVector2(half * 2, half * 2), color);
	}

	/// <summary>A filled diamond.</summary>
	public static void Diamond(Vector2F center, float radiusPx, Color color)
	{
		float radius = radiusPx / zoom;
		// Four points at the radius along each axis; two triangles share the left-right edge.
		NumVector2 top = new(center.X, center.Y + radius);
		NumVector2 bottom = new(center.X, center.Y - radius);
		NumVector2 left = new(center.X - radius, center.Y);
		NumVector2 right = new(center.X + radius, center.Y);

		DrawTriangle(top, left, right, color);
		// Vertex order is reversed from the first triangle so both wind the same way under the y
		// flip.
		DrawTriangle(bottom, right, left, color);
	}
}

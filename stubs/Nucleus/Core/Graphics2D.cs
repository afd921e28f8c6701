/*
 * Stand-in for the engine: 2D drawing, thin calls into Raylib. Draws relative to an offset (the UI
 * sets it to the element being painted) in the current draw colour. Text size is measured by
 * Raylib's default font when a window is open, else estimated, so layout works headless.
 */
using System.Numerics;
using Nucleus.Types;
using Raylib_cs;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.Core;

public static partial class Graphics2D
{
	public static Vector2F Offset { get; set; }
	private static Color drawColor = Color.White;

	private static bool On => EngineCore.WindowOpen;
	private static Vector2 At(float x, float y) => new(x + Offset.X, y + Offset.Y);

	public static void SetDrawColor(Color color) => drawColor = color;
	public static void SetDrawColor(ref Color color) => drawColor = color;
	public static void SetDrawColor(Color color, int alpha) => drawColor = new(color.R, color.G, color.B, alpha);
	public static void SetDrawColor(ref Color color, int alpha) => drawColor = new(color.R, color.G, color.B, alpha);
	public static void SetDrawColor(int r, int g, int b, int a = 255) => drawColor = new(r, g, b, a);

	/// <summary>Draws the current texture stretched over a rectangle, tinted by the draw colour.</summary>
	public static void DrawTexturedRectangle(Vector2F pos, Vector2F size) => DrawTexturedRectangle(pos.X, pos.Y, size.X, size.Y);

	public static void DrawRectangle(float x, float y, float w, float h)
	{
		if (On) Raylib.DrawRectangleV(At(x, y), new(w, h), drawColor);
	}
	public static void DrawRectangle(Vector2F pos, Vector2F size) => DrawRectangle(pos.X, pos.Y, size.X, size.Y);
	public static void DrawRectangle(RectangleF r) => DrawRectangle(r.X, r.Y, r.W, r.H);

	public static void DrawRectangleOutline(float x, float y, float w, float h, float thickness = 1)
	{
		if (On) Raylib.DrawRectangleLinesEx(new Rectangle(At(x, y), new(w, h)), thickness, drawColor);
	}
	public static void DrawRectangleOutline(RectangleF r, float thickness = 1) => DrawRectangleOutline(r.X, r.Y, r.W, r.H, thickness);

	public static void DrawLine(float x1, float y1, float x2, float y2, float thickness = 1)
	{
		if (On) Raylib.DrawLineEx(At(x1, y1), At(x2, y2), thickness, drawColor);
	}
	public static void DrawLine(Vector2F a, Vector2F b, float thickness = 1) => DrawLine(a.X, a.Y, b.X, b.Y, thickness);

	public static void DrawCircle(Vector2F center, float radius)
	{
		if (On) Raylib.DrawCircleV(At(center.X, center.Y), radius, drawColor);
	}

	public static void DrawRing(Vector2F center, float innerRadius, float outerRadius, float startAngle = 0, float endAngle = 360, int segments = 32)
	{
		if (On) Raylib.DrawRing(At(center.X, center.Y), innerRadius, outerRadius, startAngle, endAngle, segments, drawColor);
	}

	public static void DrawTriangle(Vector2F a, Vector2F b, Vector2F c)
	{
		if (On) Raylib.DrawTriangle(At(a.X, a.Y), At(b.X, b.Y), At(c.X, c.Y), drawColor);
	}

	private static Vector2 Measure(string text, float size)
		=> On ? Raylib.MeasureTextEx(Raylib.GetFontDefault(), text, size, size / 10) : new(text.Length * size * 0.55f, size);

	public static Vector2F GetTextSize(ReadOnlySpan<char> text, ReadOnlySpan<char> font, float size) => Measure(text.ToString(), size);
	public static Vector2F GetTextSize(string text, string font, float size) => Measure(text, size);

	/// <summary>Draws text with its <paramref name="anchor"/> point at (x, y); returns its size.</summary>
	public static Vector2F DrawText(float x, float y, ReadOnlySpan<char> text, ReadOnlySpan<char> font, float size, Anchor anchor = Anchor.TopLeft)
	{
		string s = text.ToString();
		Vector2 measured = Measure(s, size);
		int column = (int)anchor % 3, row = (int)anchor / 3;
		Vector2 at = At(x - measured.X * column / 2, y - measured.Y * row / 2);
		if (On) Raylib.DrawTextEx(Raylib.GetFontDefault(), s, new(MathF.Round(at.X), MathF.Round(at.Y)), size, size / 10, drawColor);
		return measured;
	}
	public static Vector2F DrawText(float x, float y, string text, string font, float size, Anchor anchor = Anchor.TopLeft) => DrawText(x, y, text.AsSpan(), font.AsSpan(), size, anchor);
	public static Vector2F DrawText(Vector2F pos, ReadOnlySpan<char> text, ReadOnlySpan<char> font, float size, Anchor anchor = Anchor.TopLeft) => DrawText(pos.X, pos.Y, text, font, size, anchor);

	public static Vector2F DrawText(int x, int y, string text, string font) => DrawText(x, y, text.AsSpan(), font.AsSpan(), 14);

	/// <summary>Draws text aligned around a point by its horizontal and vertical alignment.</summary>
	public static Vector2F DrawText(float x, float y, ReadOnlySpan<char> text, ReadOnlySpan<char> font, float size, TextAlignment horizontal, TextAlignment vertical) =>
		DrawText(x, y, text, font, size, (Anchor)((int)vertical * 3 + (int)horizontal));

	/// <summary>Limits drawing to a rectangle (relative to the offset) until <see cref="ScissorReset"/>.</summary>
	public static void ScissorRect(RectangleF r)
	{
		if (On) Raylib.BeginScissorMode((int)(r.X + Offset.X), (int)(r.Y + Offset.Y), (int)r.W, (int)r.H);
	}
	public static void ScissorReset()
	{
		if (On) Raylib.EndScissorMode();
	}
}

/*
 * Stand-in for the engine: immediate 2D drawing, a thin layer over Raylib with a current draw
 * colour and a drawing offset (the UI paints each element at its own origin). Font names are
 * accepted and drawn with Raylib's default font; text size is measured from its metrics.
 */
using Nucleus.Types;
using Raylib_cs;

namespace Nucleus.Core;

public static partial class Graphics2D
{
	private static Raylib_cs.Color drawColor = Raylib_cs.Color.White;

	/// <summary>Added to every position drawn.</summary>
	public static Vector2F Offset { get; set; }

	public static void SetDrawColor(int r, int g, int b, int a = 255) => drawColor = new Raylib_cs.Color(r, g, b, a);
	public static void SetDrawColor(Common.Types.Color color) => drawColor = color;
	public static void SetDrawColor(ref Common.Types.Color color) => drawColor = color;

	public static void DrawRectangle(float x, float y, float width, float height) =>
		Raylib.DrawRectangleRec(new Rectangle(x + Offset.X, y + Offset.Y, width, height), drawColor);

	public static void DrawRectangle(Vector2F position, Vector2F size) => DrawRectangle(position.X, position.Y, size.X, size.Y);

	public static void DrawRectangleOutline(float x, float y, float width, float height, float thickness = 1) =>
		Raylib.DrawRectangleLinesEx(new Rectangle(x + Offset.X, y + Offset.Y, width, height), thickness, drawColor);

	public static Vector2F GetTextSize(ReadOnlySpan<char> text, ReadOnlySpan<char> font, float size)
	{
		if (!EngineCore.WindowOpen)
			return new(text.Length * size * 0.5f, size);
		return Raylib.MeasureTextEx(Raylib.GetFontDefault(), text.ToString(), size, size / 10);
	}

	public static void DrawText(int x, int y, string text, string font, int size = 14) => DrawText(x, y, text, font, size, TextAlignment.Near, TextAlignment.Near);

	/// <summary>Draws text aligned around a point.</summary>
	public static void DrawText(float x, float y, ReadOnlySpan<char> text, ReadOnlySpan<char> font, float size, TextAlignment horizontal, TextAlignment vertical)
	{
		Vector2F measured = GetTextSize(text, font, size);
		float ax = horizontal switch { TextAlignment.Middle => measured.X / 2, TextAlignment.Far => measured.X, _ => 0 };
		float ay = vertical switch { TextAlignment.Middle => measured.Y / 2, TextAlignment.Far => measured.Y, _ => 0 };
		Raylib.DrawTextEx(Raylib.GetFontDefault(), text.ToString(), new(x - ax + Offset.X, y - ay + Offset.Y), size, size / 10, drawColor);
	}

	/// <summary>Draws text placed by an anchor on a point (Center centres it on the point).</summary>
	public static void DrawText(Vector2F position, ReadOnlySpan<char> text, ReadOnlySpan<char> font, float size, Anchor anchor) =>
		DrawText(position.X, position.Y, text, font, size, Horizontal(anchor), Vertical(anchor));

	internal static TextAlignment Horizontal(Anchor anchor) => anchor switch
	{
		Anchor.Top or Anchor.Center or Anchor.Bottom => TextAlignment.Middle,
		Anchor.TopRight or Anchor.Right or Anchor.BottomRight => TextAlignment.Far,
		_ => TextAlignment.Near,
	};

	internal static TextAlignment Vertical(Anchor anchor) => anchor switch
	{
		Anchor.Left or Anchor.Center or Anchor.Right => TextAlignment.Middle,
		Anchor.BottomLeft or Anchor.Bottom or Anchor.BottomRight => TextAlignment.Far,
		_ => TextAlignment.Near,
	};
}

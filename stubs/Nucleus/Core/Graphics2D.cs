/*
 * Stand-in for the engine: immediate 2D drawing, a thin layer over Raylib with a current draw
 * colour. Font names are accepted and drawn with Raylib's default font.
 */
using Raylib_cs;

namespace Nucleus.Core;

public static partial class Graphics2D
{
	private static Raylib_cs.Color drawColor = Raylib_cs.Color.White;

	public static void SetDrawColor(int r, int g, int b, int a = 255) => drawColor = new Raylib_cs.Color(r, g, b, a);

	public static void DrawText(int x, int y, string text, string font, int size = 14) => Raylib.DrawText(text, x, y, size, drawColor);
}

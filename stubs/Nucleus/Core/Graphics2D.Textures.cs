/*
 * Stand-in for the engine: drawing textured rectangles with the current texture and draw colour,
 * optionally turned about an origin and cut to a UV rectangle.
 */
using System.Numerics;
using Nucleus.Common.Graphics;
using Nucleus.Types;
using Raylib_cs;

namespace Nucleus.Core;

public static partial class Graphics2D
{
	private static uint texture;

	public static void SetTexture(ITexture? tex) => texture = tex?.GetTextureHandle() ?? 0;

	public static void DrawTexturedRectangle(float x, float y, float width, float height) =>
		DrawTexturedRectangle(new Vector2F(x, y), new Vector2F(width, height), 0, default, 0, 0, 1, 1, false, false);

	/// <summary>
	/// Draws the UV rectangle (u0, v0)-(u1, v1) of the texture into a rectangle whose corner is at
	/// position minus origin, turned by rotation degrees about position.
	/// </summary>
	public static void DrawTexturedRectangle(Vector2F position, Vector2F size, float rotation, Vector2F origin,
		float u0, float v0, float u1, float v1, bool flipX, bool flipY)
	{
		if (!EngineCore.WindowOpen || texture == 0)
			return;
		if (flipX) (u0, u1) = (u1, u0);
		if (flipY) (v0, v1) = (v1, v0);
		float turn = rotation * MathF.PI / 180, cos = MathF.Cos(turn), sin = MathF.Sin(turn);
		Vector2 at = new(position.X + Offset.X, position.Y + Offset.Y);
		Vector2 Corner(float x, float y) => at + new Vector2((x - origin.X) * cos - (y - origin.Y) * sin, (x - origin.X) * sin + (y - origin.Y) * cos);
		Vector2 a = Corner(0, 0), b = Corner(0, size.Y), c = Corner(size.X, size.Y), d = Corner(size.X, 0);
		Rlgl.SetTexture(texture);
		Rlgl.Begin(DrawMode.Quads);
		Rlgl.Color4ub(drawColor.R, drawColor.G, drawColor.B, drawColor.A);
		Rlgl.TexCoord2f(u0, v0); Rlgl.Vertex2f(a.X, a.Y);
		Rlgl.TexCoord2f(u0, v1); Rlgl.Vertex2f(b.X, b.Y);
		Rlgl.TexCoord2f(u1, v1); Rlgl.Vertex2f(c.X, c.Y);
		Rlgl.TexCoord2f(u1, v0); Rlgl.Vertex2f(d.X, d.Y);
		Rlgl.End();
		Rlgl.SetTexture(0);
	}
}

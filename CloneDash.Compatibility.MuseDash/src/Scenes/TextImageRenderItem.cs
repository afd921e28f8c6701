/*
 * A piece of HUD text drawn as an image: the text is rendered once (with its border) into a render
 * texture at FontResolution pixels a line, again only when the text, font or border change, and
 * that image is drawn each frame at its start position plus its animated position, scaled, turned
 * and tinted (screen-space text moved by the 2D drawing offset, world-space text in scene units with
 * Y up). An animation function may drive Position, Scale and Color from the time. A shader,
 * when given, gets the darken, desaturate, split and glow values as uniforms.
 */
using System.Numerics;
using Nucleus;
using Nucleus.Core;
using Nucleus.ManagedMemory;
using Nucleus.Types;
using Raylib_cs;
using Color = Nucleus.Common.Types.Color;

namespace CloneDash.Scenes;

public class TextImageRenderItem(double startTime, double length, Vector2F position, float rotation, Vector2F scale,
	string text, string font, Color color, RenderTextAnimationFn? animation) : IDisposable
{
	public double StartTime = startTime;
	public double Length = length;
	public Vector2F StartPosition = position;
	public Vector2F StartScale = scale;
	/// <summary>Degrees, clockwise.</summary>
	public float Rotation = rotation;
	public Vector2F Position;
	public Vector2F Scale = new(1, 1);
	public string Text = text;
	public string Font = font;
	public Color Color = color;
	public RenderTextAnimationFn? Animation = animation;

	/// <summary>Drawn in world units (one text line a unit) instead of pixels.</summary>
	public bool Worldspace;
	public Color borderColor = new(0, 0, 0, 255);
	public float BorderSize;
	public float DarkenAmount;
	public float DesaturateAmount;
	/// <summary>Where (0..1 of the height, from the top) the shader splits the text's two tints.</summary>
	public float SplitY;
	public MuseDash1TextGlow? Glow;
	public float FontResolution = 90;

	private RenderTexture? image;
	private (string Text, string Font, float Border, Color BorderColor, float Resolution) rendered;

	/// <summary>The image's size in pixels: the text plus its border on each side.</summary>
	public Vector2F ImageSize => Graphics2D.GetTextSize(Text, Font, FontResolution) + new Vector2F(BorderSize * 2, BorderSize * 2);

	/// <summary>Renders the text into its image when it has changed since the last time.</summary>
	public void DetermineRenderTexture()
	{
		var wanted = (Text, Font, BorderSize, borderColor, FontResolution);
		if (image != null && rendered == wanted)
			return;
		rendered = wanted;
		image?.Dispose();
		Vector2F size = ImageSize;
		image = new RenderTexture(Math.Max((int)MathF.Ceiling(size.X), 1), Math.Max((int)MathF.Ceiling(size.Y), 1));
		if (!EngineCore.WindowOpen)
			return;
		image.Begin();
		// The text is drawn in the image's own pixels, whatever camera the HUD is drawn through.
		Rlgl.LoadIdentity();
		Raylib.ClearBackground(new Raylib_cs.Color(0, 0, 0, 0));
		Vector2F offset = Graphics2D.Offset;
		Graphics2D.Offset = default;
		if (BorderSize > 0)
		{
			Graphics2D.SetDrawColor(borderColor);
			for (int i = 0; i < 16; i++)
			{
				float angle = i * MathF.Tau / 16;
				Graphics2D.DrawText(BorderSize + MathF.Cos(angle) * BorderSize, BorderSize + MathF.Sin(angle) * BorderSize, Text, Font, FontResolution, TextAlignment.Near, TextAlignment.Near);
			}
		}
		Graphics2D.SetDrawColor(255, 255, 255);
		Graphics2D.DrawText(BorderSize, BorderSize, Text, Font, FontResolution, TextAlignment.Near, TextAlignment.Near);
		Graphics2D.Offset = offset;
		image.End();
	}

	/// <summary>
	/// Draws the text centred on StartPosition + Position after running its animation for the time;
	/// nothing is drawn once its alpha is 0.
	/// </summary>
	public void Render(double curtime, IShader? shader)
	{
		Animation?.Invoke(this, curtime);
		DetermineRenderTexture();
		if (image == null || Color.A == 0 || !EngineCore.WindowOpen)
			return;

		float pixels = Worldspace ? 1f / FontResolution : 1f;
		Vector2 size = new(image.GetWidth() * pixels * StartScale.X * Scale.X, image.GetHeight() * pixels * StartScale.Y * Scale.Y);
		// Screen-space text moves with the 2D drawing offset, as the rest of the HUD does; world-space
		// text is placed in scene units, whose Y points up.
		Vector2F offset = Worldspace ? default : Graphics2D.Offset;
		Vector2 center = new(offset.X + StartPosition.X + Position.X, offset.Y + StartPosition.Y + Position.Y);
		if (Worldspace)
			center.Y = -center.Y;
		if (shader != null)
		{
			shader.SetUniform("darken", DarkenAmount);
			shader.SetUniform("desaturate", DesaturateAmount);
			shader.SetUniform("splitY", SplitY);
			if (Glow is { } glow)
			{
				shader.SetUniform("glowOffset", glow.Offset);
				shader.SetUniform("glowInner", glow.Inner);
				shader.SetUniform("glowOuter", glow.Outer);
				shader.SetUniform("glowPower", glow.Power);
			}
			shader.Activate();
		}
		float turn = Rotation * MathF.PI / 180, cos = MathF.Cos(turn), sin = MathF.Sin(turn);
		Vector2 Corner(float x, float y) => center + new Vector2(x * cos - y * sin, x * sin + y * cos);
		Rlgl.SetTexture(image.GetTextureHandle());
		Rlgl.Begin(DrawMode.Quads);
		Rlgl.Color4ub(Color.R, Color.G, Color.B, Color.A);
		// Render targets are stored upside down, so V runs from 1 at the top to 0.
		Vector2 a = Corner(-size.X / 2, -size.Y / 2), b = Corner(-size.X / 2, size.Y / 2), c = Corner(size.X / 2, size.Y / 2), d = Corner(size.X / 2, -size.Y / 2);
		Rlgl.TexCoord2f(0, 1); Rlgl.Vertex2f(a.X, a.Y);
		Rlgl.TexCoord2f(0, 0); Rlgl.Vertex2f(b.X, b.Y);
		Rlgl.TexCoord2f(1, 0); Rlgl.Vertex2f(c.X, c.Y);
		Rlgl.TexCoord2f(1, 1); Rlgl.Vertex2f(d.X, d.Y);
		Rlgl.End();
		Rlgl.SetTexture(0);
		shader?.Deactivate();
	}

	public void Dispose()
	{
		image?.Dispose();
		image = null;
	}
}

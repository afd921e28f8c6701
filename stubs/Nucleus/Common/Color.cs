/*
 * Stand-in for the engine: an 8-bit RGBA colour, convertible to Raylib's.
 */
namespace Nucleus.Common.Types;

public partial struct Color : IEquatable<Color>
{
	public byte R;
	public byte G;
	public byte B;
	public byte A;

	public Color(int r, int g, int b, int a = 255) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
	public Color(float r, float g, float b, float a = 255) : this((int)r, (int)g, (int)b, (int)a) { }

	/// <summary>A grey of the given level.</summary>
	public Color(int grey) : this(grey, grey, grey) { }

	/// <summary>The colour shifted in hue (degrees), saturation and value (-1..1), and warmed by
	/// <paramref name="temperature"/> (-1..1, toward red/blue); alpha stays.</summary>
	public readonly Color Adjust(float hue = 0, float saturation = 0, float luminance = 0, bool clamp = true, float temperature = 0, float brightness = 0)
	{
		float r = R / 255f, g = G / 255f, b = B / 255f;
		float max = MathF.Max(r, MathF.Max(g, b)), min = MathF.Min(r, MathF.Min(g, b)), d = max - min;
		float h = d == 0 ? 0 : max == r ? 60 * ((g - b) / d % 6) : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
		float s = max == 0 ? 0 : d / max, v = max;
		h = ((h + hue) % 360 + 360) % 360;
		s = Math.Clamp(s + saturation, 0, 1);
		v = clamp ? Math.Clamp(v + luminance + brightness, 0, 1) : v + luminance + brightness;
		float c = v * s, x = c * (1 - MathF.Abs(h / 60 % 2 - 1)), m = v - c;
		(r, g, b) = (int)(h / 60) switch { 0 => (c, x, 0f), 1 => (x, c, 0f), 2 => (0f, c, x), 3 => (0f, x, c), 4 => (x, 0f, c), _ => (c, 0f, x) };
		return new(Math.Clamp((r + m + temperature * 0.1f) * 255, 0, 255), Math.Clamp((g + m) * 255, 0, 255), Math.Clamp((b + m - temperature * 0.1f) * 255, 0, 255), A);
	}

	public static Color White => new(255, 255, 255, 255);
	public static Color Black => new(0, 0, 0, 255);
	public static Color Blank => new(0, 0, 0, 0);

	public static implicit operator Raylib_cs.Color(Color c) => new(c.R, c.G, c.B, c.A);

	public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
	public static bool operator !=(Color a, Color b) => !(a == b);
	public readonly bool Equals(Color other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Color c && this == c;
	public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
	public override readonly string ToString() => $"[{R}, {G}, {B}, {A}]";
}

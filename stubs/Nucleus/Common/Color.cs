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

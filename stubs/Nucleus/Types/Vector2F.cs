/*
 * Stand-in for the engine: the 2D float vector. X/Y are also read as W/H (sizes) and x/y.
 */
using System.Numerics;

namespace Nucleus.Types;

public struct Vector2F : IEquatable<Vector2F>
{
	public float X;
	public float Y;

	public Vector2F(float both) { X = both; Y = both; }
	public Vector2F(float x, float y) { X = x; Y = y; }

	public float W { readonly get => X; set => X = value; }
	public float H { readonly get => Y; set => Y = value; }
	public float x { readonly get => X; set => X = value; }
	public float y { readonly get => Y; set => Y = value; }

	public static Vector2F Zero => new(0, 0);

	public readonly float Length => MathF.Sqrt(X * X + Y * Y);
	public readonly float Distance(Vector2F other) => (this - other).Length;
	public static double Dot(Vector2F a, Vector2F b) => (double)a.X * b.X + (double)a.Y * b.Y;
	public readonly Vector2 ToNumerics() => new(X, Y);

	public static Vector2F operator +(Vector2F a, Vector2F b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2F operator -(Vector2F a, Vector2F b) => new(a.X - b.X, a.Y - b.Y);
	public static Vector2F operator -(Vector2F a) => new(-a.X, -a.Y);
	public static Vector2F operator *(Vector2F a, Vector2F b) => new(a.X * b.X, a.Y * b.Y);
	public static Vector2F operator *(Vector2F a, float b) => new(a.X * b, a.Y * b);
	public static Vector2F operator *(float b, Vector2F a) => new(a.X * b, a.Y * b);
	public static Vector2F operator *(Vector2F a, double b) => new((float)(a.X * b), (float)(a.Y * b));
	public static Vector2F operator /(Vector2F a, Vector2F b) => new(a.X / b.X, a.Y / b.Y);
	public static Vector2F operator /(Vector2F a, float b) => new(a.X / b, a.Y / b);
	public static bool operator ==(Vector2F a, Vector2F b) => a.X == b.X && a.Y == b.Y;
	public static bool operator !=(Vector2F a, Vector2F b) => !(a == b);

	public static implicit operator Vector2(Vector2F v) => new(v.X, v.Y);
	public static implicit operator Vector2F(Vector2 v) => new(v.X, v.Y);

	public readonly bool Equals(Vector2F other) => this == other;
	public override readonly bool Equals(object? obj) => obj is Vector2F v && this == v;
	public override readonly int GetHashCode() => HashCode.Combine(X, Y);
	public override readonly string ToString() => $"[{X}, {Y}]";
}

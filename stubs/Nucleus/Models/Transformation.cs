/*
 * Stand-in for the engine: the 2D bone transform, a 2x2 matrix (A B / C D) plus a translation
 * (X, Y), built from position, rotation (degrees), scale and shear and combined with a parent.
 */
using Nucleus.Types;

namespace Nucleus.Models;

public enum TransformMode { Normal, OnlyTranslation, NoRotationOrReflection, NoScale, NoScaleOrReflection }

public struct Transformation
{
	public float A, B, C, D, X, Y;

	public static Transformation Identity => new() { A = 1, D = 1 };

	public readonly Vector2F Translation => new(X, Y);

	public static Transformation CalculateWorldTransformation(Vector2F position, float rotation, Vector2F scale, Vector2F shear, TransformMode mode)
		=> CalculateWorldTransformation(position, rotation, scale, shear, mode, Identity);

	/// <summary>The world transform of a child posed by the given local values under <paramref name="parent"/>.</summary>
	public static Transformation CalculateWorldTransformation(Vector2F position, float rotation, Vector2F scale, Vector2F shear, TransformMode mode, Transformation parent)
	{
		float rx = (rotation + shear.X) * MathF.PI / 180, ry = (rotation + 90 + shear.Y) * MathF.PI / 180;
		float la = MathF.Cos(rx) * scale.X, lb = MathF.Cos(ry) * scale.Y, lc = MathF.Sin(rx) * scale.X, ld = MathF.Sin(ry) * scale.Y;
		Vector2F at = parent.LocalToWorld(position.X, position.Y);
		float pa = parent.A, pb = parent.B, pc = parent.C, pd = parent.D;
		switch (mode)
		{
			case TransformMode.OnlyTranslation:
				pa = 1; pb = 0; pc = 0; pd = 1;
				break;
			case TransformMode.NoRotationOrReflection:
				// The parent's scale stays, its rotation goes.
				pa = MathF.Sqrt(pa * pa + pc * pc); pd = MathF.Sqrt(pb * pb + pd * pd); pb = 0; pc = 0;
				break;
			case TransformMode.NoScale:
			case TransformMode.NoScaleOrReflection:
				// The parent's rotation stays, its scale goes.
				float sx = MathF.Sqrt(pa * pa + pc * pc), sy = MathF.Sqrt(pb * pb + pd * pd);
				if (sx > 0) { pa /= sx; pc /= sx; }
				if (sy > 0) { pb /= sy; pd /= sy; }
				if (mode == TransformMode.NoScaleOrReflection && pa * pd - pb * pc < 0) { pb = -pb; pd = -pd; }
				break;
		}
		return new()
		{
			A = pa * la + pb * lc, B = pa * lb + pb * ld,
			C = pc * la + pd * lc, D = pc * lb + pd * ld,
			X = at.X, Y = at.Y,
		};
	}

	public readonly Vector2F LocalToWorld(float x, float y) => new(A * x + B * y + X, C * x + D * y + Y);
	public readonly Vector2F LocalToWorld(Vector2F local) => LocalToWorld(local.X, local.Y);
	public readonly Vector2F LocalToWorld(ref Vector2F local) => LocalToWorld(local.X, local.Y);

	public readonly Vector2F WorldToLocal(float x, float y)
	{
		float det = A * D - B * C, dx = x - X, dy = y - Y;
		if (det == 0) return Vector2F.Zero;
		return new((dx * D - dy * B) / det, (dy * A - dx * C) / det);
	}
	public readonly Vector2F WorldToLocal(Vector2F world) => WorldToLocal(world.X, world.Y);
	public readonly Vector2F WorldToLocal(ref Vector2F world) => WorldToLocal(world.X, world.Y);

	/// <summary>The world rotation of the local X axis, in degrees.</summary>
	public readonly float GetRotation() => MathF.Atan2(C, A) * 180 / MathF.PI;

	public readonly void Decompose(out float a, out float b, out float c, out float d, out float x, out float y)
	{
		a = A; b = B; c = C; d = D; x = X; y = Y;
	}
}

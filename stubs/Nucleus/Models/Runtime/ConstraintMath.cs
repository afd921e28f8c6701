/*
 * Stand-in for the engine: the constraint solves shared by the model runtime and the editor. They
 * work on any bone through IConstraintBone: its applied local pose (BoneApplied), its world
 * transform and its parent's, and a way to set a new local pose. IK turns one or two bones toward
 * a target; a transform constraint mixes bones toward a target bone's transform; a path
 * constraint places bones along a bezier path.
 */
using Nucleus.Types;

namespace Nucleus.Models.Runtime;

public class BoneApplied
{
	public float Rotation, X, Y, ScaleX = 1, ScaleY = 1, ShearX, ShearY;
}

public interface IConstraintBone
{
	float Length { get; }
	BoneApplied Applied { get; }
	Transformation WorldTransform { get; }
	Transformation ParentWorld { get; }
	/// <summary>Takes <see cref="Applied"/> as the bone's local pose and updates its world transform.</summary>
	void ApplyApplied();
}

/// <summary>A path that bones can follow: flat world coordinates of its vertices (handle, point,
/// handle per knot) and the cumulative length at the end of each curve.</summary>
public interface IPathSource
{
	float[] Lengths { get; }
	int WorldVerticesLength { get; }
	void ComputeWorldVertices(int start, int count, float[] world, int offset);
}

public class TransformConstraintData(string name = "") : ConstraintData(name)
{
	public BoneData Target = null!;
	public float RotateMix = 1, TranslateMix = 1, ScaleMix = 1, ShearMix = 1;
	public bool Local, Relative;
	public float OffsetRotation, OffsetX, OffsetY, OffsetScaleX, OffsetScaleY, OffsetShearY;
}

public enum PositionMode { Fixed, Percent }
public enum SpacingMode { Length, Fixed, Percent, LengthProportional }
public enum RotateMode { Tangent, Chain, ChainScale }

public class PathConstraintData(string name = "") : ConstraintData(name)
{
	public SlotData Target = null!;
	public float Position, Spacing, RotateMix = 1, TranslateMix = 1;
	public PositionMode PositionMode;
	public SpacingMode SpacingMode;
	public RotateMode RotateMode;
	public float OffsetRotation;
}

/// <summary>Reused buffers of a path solve; Positions holds x, y, rotation per placed bone.</summary>
public class PathScratch
{
	public float[] Positions = [];
	public float[] World = [];
}

public static class ConstraintMath
{
	private const float RadDeg = 180 / MathF.PI;

	private static float Wrap(float degrees) => ((degrees % 360) + 540) % 360 - 180;

	/// <summary>Turns one bone toward a world target, stretching or compressing it to reach it.</summary>
	public static void IkApply(IConstraintBone bone, float targetX, float targetY, bool compress, bool stretch, bool uniform, float alpha)
	{
		BoneApplied a = bone.Applied;
		Vector2F local = bone.ParentWorld.WorldToLocal(targetX, targetY) - new Vector2F(a.X, a.Y);
		float rotation = MathF.Atan2(local.Y, local.X) * RadDeg - a.ShearX;
		float length = bone.Length * a.ScaleX, distance = local.Length;
		if ((compress && distance < length) || (stretch && distance > length && length > 0.0001f))
		{
			float s = (distance / length - 1) * alpha + 1;
			a.ScaleX *= s;
			if (uniform) a.ScaleY *= s;
		}
		a.Rotation += Wrap(rotation - a.Rotation) * alpha;
		bone.ApplyApplied();
	}

	/// <summary>Bends a parent and its child so the child's tip reaches a world target.</summary>
	public static void IkApply(IConstraintBone parent, IConstraintBone child, float targetX, float targetY, int bendDirection, bool stretch, float softness, float alpha)
	{
		BoneApplied pa = parent.Applied, ca = child.Applied;
		Vector2F target = parent.ParentWorld.WorldToLocal(targetX, targetY) - new Vector2F(pa.X, pa.Y);
		float l1 = MathF.Max(parent.Length * pa.ScaleX, 0.0001f), l2 = child.Length * ca.ScaleX;
		float distance = target.Length, reach = l1 + l2;
		if (softness > 0 && distance > reach - softness)
		{
			// Eases into full extension instead of snapping straight.
			float over = (distance - (reach - softness)) / softness;
			distance = reach - softness + softness * (1 - MathF.Exp(-over));
		}
		if (stretch && target.Length > reach && reach > 0)
			pa.ScaleX *= ((target.Length / reach) - 1) * alpha + 1;
		float cos = Math.Clamp((distance * distance - l1 * l1 - l2 * l2) / (2 * l1 * MathF.Max(l2, 0.0001f)), -1, 1);
		float a2 = MathF.Acos(cos) * (bendDirection < 0 ? -1 : 1);
		float a1 = MathF.Atan2(target.Y, target.X) - MathF.Atan2(l2 * MathF.Sin(a2), l1 + l2 * MathF.Cos(a2));
		pa.Rotation += Wrap(a1 * RadDeg - pa.Rotation) * alpha;
		parent.ApplyApplied();
		ca.Rotation += Wrap(a2 * RadDeg - ca.Rotation) * alpha;
		child.ApplyApplied();
	}

	/// <summary>Mixes each bone's rotation, position, scale and shear toward the target's (plus the offsets).</summary>
	public static void TransformApply(IConstraintBone target, IEnumerable<IConstraintBone> bones, TransformConstraintData data, float rotateMix, float translateMix, float scaleMix, float shearMix)
	{
		Transformation t = target.WorldTransform;
		foreach (IConstraintBone bone in bones)
		{
			BoneApplied a = bone.Applied;
			Transformation b = bone.WorldTransform;
			if (data.Local)
			{
				BoneApplied ta = target.Applied;
				a.Rotation += Wrap(ta.Rotation + data.OffsetRotation - a.Rotation) * rotateMix;
				a.X += (ta.X + data.OffsetX - a.X) * translateMix;
				a.Y += (ta.Y + data.OffsetY - a.Y) * translateMix;
				a.ScaleX += (ta.ScaleX + data.OffsetScaleX - a.ScaleX) * scaleMix;
				a.ScaleY += (ta.ScaleY + data.OffsetScaleY - a.ScaleY) * scaleMix;
				a.ShearY += Wrap(ta.ShearY + data.OffsetShearY - a.ShearY) * shearMix;
			}
			else
			{
				a.Rotation += Wrap(MathF.Atan2(t.C, t.A) * RadDeg + data.OffsetRotation - MathF.Atan2(b.C, b.A) * RadDeg) * rotateMix;
				Vector2F to = t.LocalToWorld(data.OffsetX, data.OffsetY), from = b.Translation;
				Vector2F local = bone.ParentWorld.WorldToLocal(from + (to - from) * translateMix);
				(a.X, a.Y) = (local.X, local.Y);
				float bsx = MathF.Sqrt(b.A * b.A + b.C * b.C), bsy = MathF.Sqrt(b.B * b.B + b.D * b.D);
				float tsx = MathF.Sqrt(t.A * t.A + t.C * t.C) + data.OffsetScaleX, tsy = MathF.Sqrt(t.B * t.B + t.D * t.D) + data.OffsetScaleY;
				if (bsx > 0.00001f) a.ScaleX *= (bsx + (tsx - bsx) * scaleMix) / bsx;
				if (bsy > 0.00001f) a.ScaleY *= (bsy + (tsy - bsy) * scaleMix) / bsy;
				float tShear = (MathF.Atan2(t.D, t.B) - MathF.Atan2(t.C, t.A)) * RadDeg - 90, bShear = (MathF.Atan2(b.D, b.B) - MathF.Atan2(b.C, b.A)) * RadDeg - 90;
				a.ShearY += Wrap(tShear + data.OffsetShearY - bShear) * shearMix;
			}
			bone.ApplyApplied();
		}
	}

	/// <summary>Places the bones one after another along the path, from <paramref name="position"/>
	/// with <paramref name="spacing"/> between them, turned along it.</summary>
	public static void PathApply(IPathSource path, IConstraintBone slotBone, IReadOnlyList<IConstraintBone> bones, PathConstraintData data, float position, float spacing, float rotateMix, float translateMix, PathScratch scratch)
	{
		float[] lengths = path.Lengths;
		int count = bones.Count;
		if (lengths.Length == 0 || count == 0) return;
		if (scratch.World.Length != path.WorldVerticesLength) scratch.World = new float[path.WorldVerticesLength];
		path.ComputeWorldVertices(0, scratch.World.Length, scratch.World, 0);
		float total = lengths[^1];
		float at = data.PositionMode == PositionMode.Percent ? position * total : position;
		if (scratch.Positions.Length != count * 3) scratch.Positions = new float[count * 3];
		for (int i = 0; i < count; i++)
		{
			(Vector2F point, float tangent) = PointAt(scratch.World, lengths, at);
			scratch.Positions[i * 3] = point.X;
			scratch.Positions[i * 3 + 1] = point.Y;
			scratch.Positions[i * 3 + 2] = tangent;
			float length = bones[i].Length;
			at += data.SpacingMode switch
			{
				SpacingMode.Length => spacing + length,
				SpacingMode.Percent => spacing * total,
				SpacingMode.LengthProportional => spacing * length,
				_ => spacing,
			};
		}
		for (int i = 0; i < count; i++)
		{
			IConstraintBone bone = bones[i];
			BoneApplied a = bone.Applied;
			Vector2F point = new(scratch.Positions[i * 3], scratch.Positions[i * 3 + 1]);
			Transformation w = bone.WorldTransform;
			Vector2F local = bone.ParentWorld.WorldToLocal(w.Translation + (point - w.Translation) * translateMix);
			(a.X, a.Y) = (local.X, local.Y);
			float angle = scratch.Positions[i * 3 + 2];
			if (data.RotateMode != RotateMode.Tangent && i + 1 < count)
			{
				Vector2F next = new Vector2F(scratch.Positions[i * 3 + 3], scratch.Positions[i * 3 + 4]) - point;
				angle = MathF.Atan2(next.Y, next.X) * RadDeg;
				if (data.RotateMode == RotateMode.ChainScale && bone.Length > 0)
					a.ScaleX *= ((next.Length / (bone.Length * a.ScaleX)) - 1) * rotateMix + 1;
			}
			a.Rotation += Wrap(angle + data.OffsetRotation - MathF.Atan2(w.C, w.A) * RadDeg) * rotateMix;
			bone.ApplyApplied();
		}
	}

	/// <summary>The point and tangent angle at a distance along the path (clamped to its ends).
	/// Curve c runs over vertices 3c+1 .. 3c+4 (point, handle, handle, point).</summary>
	private static (Vector2F, float) PointAt(float[] world, float[] lengths, float distance)
	{
		distance = Math.Clamp(distance, 0, lengths[^1]);
		int curve = 0;
		while (curve < lengths.Length - 1 && lengths[curve] < distance) curve++;
		float start = curve == 0 ? 0 : lengths[curve - 1], span = lengths[curve] - start;
		float t = span > 0 ? (distance - start) / span : 0;
		Vector2F V(int vertex)
		{
			int i = vertex * 2 % Math.Max(world.Length, 2);
			return world.Length < 2 ? Vector2F.Zero : new(world[i], world[i + 1]);
		}
		Vector2F p0 = V(curve * 3 + 1), c1 = V(curve * 3 + 2), c2 = V(curve * 3 + 3), p1 = V(curve * 3 + 4);
		float u = 1 - t;
		Vector2F point = p0 * (u * u * u) + c1 * (3 * u * u * t) + c2 * (3 * u * t * t) + p1 * (t * t * t);
		Vector2F d = (c1 - p0) * (3 * u * u) + (c2 - c1) * (6 * u * t) + (p1 - c2) * (3 * t * t);
		return (point, MathF.Atan2(d.Y, d.X) * RadDeg);
	}
}

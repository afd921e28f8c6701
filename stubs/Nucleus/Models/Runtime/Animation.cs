/*
 * Stand-in for the engine's model runtime: animations as lists of keyed timelines. Bone timelines
 * (rotate, translate, scale, shear) key values relative to the setup pose; slot timelines switch
 * attachments and colours; draw order timelines reorder slots. Constraint, deform and event
 * timelines carry their keys for a runtime that solves constraints, draws meshes and plays events;
 * the stand-in instance does none of these, so they change nothing there. Keys are eased linearly,
 * stepped or along a bezier curve.
 */
using Nucleus.Common.Types;

namespace Nucleus.Models.Runtime;

public class Animation(string name)
{
	public readonly string Name = name;
	public readonly List<Timeline> Timelines = [];
	/// <summary>The time of the last key of any timeline.</summary>
	public float Duration;

	public void Apply(ModelInstance model, float time)
	{
		foreach (Timeline timeline in Timelines)
			timeline.Apply(model, time);
	}
}

public abstract class Timeline(int frames)
{
	public readonly float[] Times = new float[frames];
	/// <summary>Per key but the last: 0 linear, 1 stepped, 2 bezier (four control values in Beziers).</summary>
	public readonly byte[] Curves = new byte[frames];
	public readonly float[] Beziers = new float[frames * 4];

	public abstract void Apply(ModelInstance model, float time);

	/// <summary>
	/// The key at or before the time and how far the time is (0..1, eased) toward the next key;
	/// -1 before the first key.
	/// </summary>
	protected int Find(float time, out float percent)
	{
		percent = 0;
		if (time < Times[0])
			return -1;
		int key = Array.BinarySearch(Times, time);
		if (key < 0)
			key = ~key - 1;
		// Equal times resolve to the last of them, so a key is held until the next one starts.
		while (key + 1 < Times.Length && Times[key + 1] <= time)
			key++;
		if (key + 1 >= Times.Length)
			return key;
		float linear = (time - Times[key]) / (Times[key + 1] - Times[key]);
		percent = Curves[key] switch
		{
			1 => 0,
			2 => Bezier(key, linear),
			_ => linear,
		};
		return key;
	}

	/// <summary>
	/// The curve runs from (0,0) to (1,1) through two control points; x is the time fraction, and
	/// y is found for it by bisection.
	/// </summary>
	private float Bezier(int key, float x)
	{
		float cx1 = Beziers[key * 4], cy1 = Beziers[key * 4 + 1], cx2 = Beziers[key * 4 + 2], cy2 = Beziers[key * 4 + 3];
		static float At(float t, float p1, float p2) => 3 * (1 - t) * (1 - t) * t * p1 + 3 * (1 - t) * t * t * p2 + t * t * t;
		float low = 0, high = 1, t = x;
		for (int i = 0; i < 24; i++)
		{
			t = (low + high) / 2;
			if (At(t, cx1, cx2) < x) low = t; else high = t;
		}
		return At(t, cy1, cy2);
	}
}

public enum BoneProperty { Rotate, Translate, Scale, Shear }

/// <summary>One bone property keyed over time: one value (rotate) or an x, y pair.</summary>
public class BoneTimeline(BoneProperty property, int boneIndex, int frames) : Timeline(frames)
{
	public readonly BoneProperty Property = property;
	public readonly int BoneIndex = boneIndex;
	public readonly float[] X = new float[frames];
	public readonly float[] Y = new float[frames];

	public override void Apply(ModelInstance model, float time)
	{
		int key = Find(time, out float p);
		if (key < 0)
			return;
		float x = X[key], y = Y[key];
		if (key + 1 < Times.Length)
		{
			float dx = X[key + 1] - x;
			// Angles turn the short way round: 350 to 10 passes through 0.
			if (Property == BoneProperty.Rotate)
				dx -= MathF.Round(dx / 360) * 360;
			x += dx * p;
			y += (Y[key + 1] - y) * p;
		}
		Bone bone = model.Bones[BoneIndex];
		BoneData setup = bone.Data;
		switch (Property)
		{
			case BoneProperty.Rotate: bone.Rotation = setup.Rotation + x; break;
			case BoneProperty.Translate: bone.X = setup.X + x; bone.Y = setup.Y + y; break;
			case BoneProperty.Scale: bone.ScaleX = setup.ScaleX * x; bone.ScaleY = setup.ScaleY * y; break;
			case BoneProperty.Shear: bone.ShearX = setup.ShearX + x; bone.ShearY = setup.ShearY + y; break;
		}
	}
}

/// <summary>Switches a slot's attachment at each key; a null name empties the slot.</summary>
public class AttachmentTimeline(int slotIndex, int frames) : Timeline(frames)
{
	public readonly int SlotIndex = slotIndex;
	public readonly string?[] Names = new string?[frames];

	public override void Apply(ModelInstance model, float time)
	{
		int key = Find(time, out _);
		if (key >= 0)
			model.Slots[SlotIndex].SetAttachment(Names[key]);
	}
}

public class SlotColorTimeline(int slotIndex, int frames) : Timeline(frames)
{
	public readonly int SlotIndex = slotIndex;
	public readonly Color[] Colors = new Color[frames];
	/// <summary>The dark (tint black) colour of each key, for two-colour timelines.</summary>
	public Color[]? Darks;

	public override void Apply(ModelInstance model, float time)
	{
		int key = Find(time, out float p);
		if (key < 0)
			return;
		Color a = Colors[key], b = key + 1 < Times.Length ? Colors[key + 1] : a;
		model.Slots[SlotIndex].Color = new(a.R + (b.R - a.R) * p, a.G + (b.G - a.G) * p, a.B + (b.B - a.B) * p, a.A + (b.A - a.A) * p);
	}
}

/// <summary>Each key holds the slot order to draw in from its time on; null is the setup order.</summary>
public class DrawOrderTimeline(int frames) : Timeline(frames)
{
	public readonly int[]?[] Orders = new int[]?[frames];

	public override void Apply(ModelInstance model, float time)
	{
		int key = Find(time, out _);
		if (key < 0)
			return;
		int[]? order = Orders[key];
		for (int i = 0; i < model.DrawOrder.Length; i++)
			model.DrawOrder[i] = model.Slots[order?[i] ?? i];
	}
}

public enum ConstraintProperty { Ik, Transform, PathPosition, PathSpacing, PathMix }

/// <summary>
/// A constraint's values keyed over time, Values holding a row per key: IK mix, softness, bend
/// direction, compress, stretch; transform rotate, translate, scale, shear mixes; path position;
/// path spacing; path rotate, translate mixes.
/// </summary>
public class ConstraintTimeline(ConstraintProperty property, int constraintIndex, int frames) : Timeline(frames)
{
	public static int ValueCount(ConstraintProperty property) => property switch
	{
		ConstraintProperty.Ik => 5, ConstraintProperty.Transform => 4, ConstraintProperty.PathMix => 2, _ => 1,
	};

	public readonly ConstraintProperty Property = property;
	public readonly int ConstraintIndex = constraintIndex;
	public readonly float[] Values = new float[frames * ValueCount(property)];

	public override void Apply(ModelInstance model, float time) { }
}

/// <summary>Offsets of a vertex attachment's vertices (an x, y pair per vertex, or per bone of a weighted one) per key.</summary>
public class DeformTimeline(int slotIndex, string attachment, int frames) : Timeline(frames)
{
	public readonly int SlotIndex = slotIndex;
	public readonly string Attachment = attachment;
	public readonly float[][] Offsets = new float[frames][];

	public override void Apply(ModelInstance model, float time) { }
}

/// <summary>One event fired by an animation, with its values.</summary>
public class Event(float time, EventData data)
{
	public readonly float Time = time;
	public readonly EventData Data = data;
	public int Int;
	public float Float;
	public string? String;
	public float Volume = 1, Balance;
}

/// <summary>The events an animation fires, one a key.</summary>
public class EventTimeline(int frames) : Timeline(frames)
{
	public readonly Event[] Events = new Event[frames];

	public override void Apply(ModelInstance model, float time) { }
}

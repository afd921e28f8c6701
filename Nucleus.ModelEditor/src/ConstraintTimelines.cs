using Nucleus.Common.Types;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Types;

using Color = Nucleus.Common.Types.Color;

namespace Nucleus.ModelEditor;

/// <summary>
/// Constraint timelines: IK mix/softness/bend, transform constraint mixes, and the path constraint's
/// position/spacing/mix curves.
/// <para>
/// They drive the constraint's <c>Current*</c> values, which the solver applies afterwards.
/// </para>
/// </summary>
public static class ConstraintTimelines
{
	/// <summary>The constraint a timeline drives.</summary>
	public static EditorConstraint? ConstraintOf(EditorTimeline timeline) => timeline switch
	{
		IkConstraintTimeline ik => ik.Constraint,
		TransformConstraintTimeline transform => transform.Constraint,
		PathPositionTimeline position => position.Constraint,
		PathSpacingTimeline spacing => spacing.Constraint,
		PathMixTimeline mix => mix.Constraint,
		_ => null
	};

	/// <summary>The row label for a constraint timeline ("IK", "Transform", "Position", "Spacing", "Mix").</summary>
	public static string Label(EditorTimeline timeline) => timeline switch
	{
		IkConstraintTimeline => "IK",
		TransformConstraintTimeline => "Transform",
		PathPositionTimeline => "Position",
		PathSpacingTimeline => "Spacing",
		PathMixTimeline => "Mix",
		_ => "?"
	};
}

/// <summary>One event key: an <see cref="EditorEvent"/> and the payload it plays.</summary>
public class EditorEventKey
{
	/// <summary>The event this key plays.</summary>
	public EditorEvent Event = null!;

	/// <summary>The payload value.</summary>
	public int Int;

	/// <summary>
	/// Payload fields are copied as-is onto the event by EventTimeline.Apply.
	/// </summary>
	public float Float;
	public string String;

	/// <summary>Pan, -1..1.</summary>
	public float Balance;

	/// <summary>
	/// Defaults to full volume so a key created without a volume is audible.
	/// </summary>
	public float Volume = 1f;
}

/// <summary>Shared base for constraint timelines driven by a set of float curves.</summary>
public abstract class ConstraintCurveTimeline<TConstraint> : CurveTimeline where TConstraint : EditorConstraint
{
	/// <summary>The constraint driven; untyped access goes through <see cref="ConstraintTimelines"/>.</summary>
	public TConstraint Constraint { get; set; } = null!;

	protected abstract FCurve<float>[] AllCurves { get; }

	public override IFCurve[] KeyCurves => AllCurves;

	/// <summary>
	/// The first curve stands for all of them; every curve is keyed at the same indices.
	/// </summary>
	public override double CalculateMaxTime() => AllCurves[0].Last?.Time ?? 0;

	/// <summary>
	/// Only the first curve is searched, relying on all curves sharing key times.
	/// </summary>
	public override KeyframeState KeyframedAt(double time) =>
		AllCurves[0].TryFindKeyframe(time, out _) ? KeyframeState.Keyframed : KeyframeState.NotKeyframed;

	// One pair per keyframe index, holding that index's key from every curve.
	public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
	{
		FCurve<float>[] curves = AllCurves;
		// Iterates by the first curve's count and reads the same index from each curve, so curves
		// with fewer keys would not line up.
		for (int index = 0; index < curves[0].Count; index++)
		{
			IKeyframe[] keys = new IKeyframe[curves.Length];
			for (int curveIndex = 0; curveIndex < curves.Length; curveIndex++)
				keys[curveIndex] = curves[curveIndex].KeyAt(index);

			yield return new TimelineKeyframePairs(this, curves, keys);
		}
	}

	public override IEnumerable<double> GetKeyframeTimes()
	{
		foreach (KeyframeRef<float> key in AllCurves[0].GetKeyframes())
			yield return key.Time;
	}

	/// <summary>Evaluate one curve, or its setup value when the curve has no keys.</summary>
	protected static float ValueAt(FCurve<float> curve, double time, float setup) =>
		curve.Count == 0 ? setup : curve.DetermineValueAtTime(time);
}

/// <summary>The editor's IK constraint timeline — mix/softness/bend/compress/stretch.</summary>
public class IkConstraintTimeline : ConstraintCurveTimeline<EditorIkConstraint>
{
	/// <summary>
	/// Order here must match AllCurves, which sets the curve order in every keyframe pair.
	/// </summary>
	public FCurve<float> Mix = new();
	public FCurve<float> Softness = new();
	public FCurve<float> BendDirection = new();
	public FCurve<float> Compress = new();
	public FCurve<float> Stretch = new();

	public static readonly Color TIMELINE_COLOR_IK = new(255, 170, 60);

	public override Color Color => TIMELINE_COLOR_IK;

	/// <summary>
	/// A new array each call; keep this order in step with the key pairs already written.
	/// </summary>
	protected override FCurve<float>[] AllCurves => [Mix, Softness, BendDirection, Compress, Stretch];

	public override void Apply(EditorModel model, double time)
	{
		EditorIkConstraint constraint = Constraint;
		constraint.CurrentMix = ValueAt(Mix, time, constraint.Mix);
		constraint.CurrentSoftness = ValueAt(Softness, time, constraint.Softness);
		// Bend direction is keyed as a float and truncated, so 0.9 becomes 0.
		constraint.CurrentBendDirection = (int)ValueAt(BendDirection, time, constraint.BendDirection);
		// Booleans are keyed as 0 or 1; any non-zero value turns the flag on.
		constraint.CurrentCompress = ValueAt(Compress, time, constraint.Compress ? 1 : 0) != 0;
		constraint.CurrentStretch = ValueAt(Stretch, time, constraint.Stretch ? 1 : 0) != 0;
	}
}

/// <summary>The editor's transform constraint timeline — the four mix curves.</summary>
public class TransformConstraintTimeline : ConstraintCurveTimeline<EditorTransformConstraint>
{
	public FCurve<float> RotateMix = new();
	public FCurve<float> TranslateMix = new();
	public FCurve<float> ScaleMix = new();
	public FCurve<float> ShearMix = new();

	public static readonly Color TIMELINE_COLOR_TRANSFORM = new(110, 200, 255);

	public override Color Color => TIMELINE_COLOR_TRANSFORM;

	protected override FCurve<float>[] AllCurves => [RotateMix, TranslateMix, ScaleMix, ShearMix];

	public override void Apply(EditorModel model, double time)
	{
		EditorTransformConstraint constraint = Constraint;
		constraint.CurrentRotateMix = ValueAt(RotateMix, time, constraint.RotateMix);
		constraint.CurrentTranslateMix = ValueAt(TranslateMix, time, constraint.TranslateMix);
		constraint.CurrentScaleMix = ValueAt(ScaleMix, time, constraint.ScaleMix);
		constraint.CurrentShearMix = ValueAt(ShearMix, time, constraint.ShearMix);
	}
}

/// <summary>The editor's path constraint position timeline — distance along the path.</summary>
public class PathPositionTimeline : ConstraintCurveTimeline<EditorPathConstraint>
{
	public FCurve<float> Position = new();

	public static readonly Color TIMELINE_COLOR_PATH = new(255, 128, 0);

	public override Color Color => TIMELINE_COLOR_PATH;

	protected override FCurve<float>[] AllCurves => [Position];

	public override void Apply(EditorModel model, double time)
	{
		Constraint.CurrentPosition = ValueAt(Position, time, Constraint.Position);
	}
}

/// <summary>The editor's path constraint spacing timeline — gap between bones along the path.</summary>
public class PathSpacingTimeline : ConstraintCurveTimeline<EditorPathConstraint>
{
	public FCurve<float> Spacing = new();

	/// <summary>
	/// All three path timelines share one colour so they read as one constraint.
	/// </summary>
	public override Color Color => PathPositionTimeline.TIMELINE_COLOR_PATH;

	protected override FCurve<float>[] AllCurves => [Spacing];

	public override void Apply(EditorModel model, double time)
	{
		Constraint.CurrentSpacing = ValueAt(Spacing, time, Constraint.Spacing);
	}
}

/// <summary>The editor's path constraint mix timeline — rotate/translate blending.</summary>
public class PathMixTimeline : ConstraintCurveTimeline<EditorPathConstraint>
{
	public FCurve<float> RotateMix = new();
	public FCurve<float> TranslateMix = new();

	public override Color Color => PathPositionTimeline.TIMELINE_COLOR_PATH;

	protected override FCurve<float>[] AllCurves => [RotateMix, TranslateMix];

	public override void Apply(EditorModel model, double time)
	{
		Constraint.CurrentRotateMix = ValueAt(RotateMix, time, Constraint.RotateMix);
		Constraint.CurrentTranslateMix = ValueAt(TranslateMix, time, Constraint.TranslateMix);
	}
}

/// <summary>
/// The editor's deform timeline, keyed to a vertex attachment: each key is a full offset array over
/// the attachment's vertices, interpolated linearly between keys.
/// </summary>
public class DeformTimeline : CurveTimeline, ISlotTimeline
{
	public static readonly Color TIMELINE_COLOR_DEFORM = new(200, 120, 255);

	/// <summary>The deformed slot.</summary>
	public EditorSlot Slot { get; set; } = null!;

	/// <summary>The targeted attachment.</summary>
	public EditorVertexAttachment Attachment { get; set; } = null!;

	/// <summary>The vertices the offsets apply to, one per (x, y) pair.</summary>
	public List<EditorVertex> Vertices { get; set; } = [];

	/// <summary>Each vertex's bone, parallel to <see cref="Vertices"/>; null for an unweighted vertex.</summary>
	public List<EditorBone> Bones { get; set; } = [];

	/// <summary>The timeline's key times.</summary>
	public FCurve<float> Curve = new();

	/// <summary>Each key's full offset array ((x, y) per vertex; parallel to <see cref="Curve"/>).</summary>
	public List<float[]> Offsets { get; set; } = [];

	public override Color Color => TIMELINE_COLOR_DEFORM;

	/// <summary>The linearly blended offsets at <paramref name="time"/> — null with no keys. Times
	/// outside the keys clamp to the first or last key.</summary>
	public float[]? Evaluate(double time)
	{
		int count = Curve.Count;
		// Offsets must hold one array per key; a mismatch is treated as no keys.
		if (count == 0 || Offsets.Count != count)
			return null;

		// Clamping before the index lookup keeps from and from + 1 within the key range.
		if (time <= Curve.Keyframes[0].Time)
			return Offsets[0];
		if (time >= Curve.Keyframes[Curve.Keyframes.Count - 1].Time)
			return Offsets[^1];

		int from = Curve.DetermineIndexAtTime(time);
		// The curve's value at key i is taken to equal i, so subtracting the index leaves the 0-1
		// blend: a value of 2.25 at index 2 gives 0.25.
		float curve = Curve.DetermineValueAtTime(time, from) - from;
		float[] a = Offsets[from];
		// Min guards the last index even though the clamp above should already exclude it.
		float[] b = Offsets[Math.Min(from + 1, count - 1)];

		// Output length follows the earlier key; b must be at least as long.
		float[] result = new float[a.Length];
		for (int index = 0; index < a.Length; index++)
			result[index] = a[index] + (b[index] - a[index]) * curve;

		return result;
	}

	public override void Apply(EditorModel model, double time)
	{
		float[]? offsets = Evaluate(time);
		if (offsets == null)
			return;

		// Split the flat array into per-vertex offsets: bone-bound vertices by (vertex, bone), free ones
		// by vertex; a short array stops early.
		Dictionary<EditorVertex, Vector2F> plain = new();
		Dictionary<(EditorVertex, EditorBone), Vector2F> weighted = new();

		// Stops at whichever runs out first, vertices or complete (x, y) pairs, so a short array
		// leaves later vertices undeformed.
		for (int index = 0; index < Vertices.Count && (index * 2) + 1 < offsets.Length; index++)
		{
			// A Bones list shorter than Vertices treats the rest as unweighted.
			EditorBone? bone = index < Bones.Count ? Bones[index] : null;
			Vector2F offset = new(offsets[index * 2], offsets[(index * 2) + 1]);
			if (bone == null)
				plain[Vertices[index]] = offset;
			else
				weighted[(Vertices[index], bone)] = offset;
		}

		// Both maps are replaced whole each frame, so vertices missing from this key lose any
		// earlier deform.
		Attachment.CurrentDeform = plain;
		Attachment.CurrentBoneDeform = weighted;
	}

	public override double CalculateMaxTime() => Curve.Last?.Time ?? 0;

	public override KeyframeState KeyframedAt(double time) =>
		Curve.TryFindKeyframe(time, out _) ? KeyframeState.Keyframed : KeyframeState.NotKeyframed;

	// One key pair per keyframe time.
	public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
	{
		for (int index = 0; index < Curve.Count; index++)
			yield return new TimelineKeyframePairs(this, [Curve], [Curve.KeyAt(index)]);
	}

	public override IEnumerable<double> GetKeyframeTimes()
	{
		foreach (KeyframeRef<float> key in Curve.GetKeyframes())
			yield return key.Time;
	}
}

/// <summary>
/// The editor's draw-order timeline: a key is a full slot ordering; from the first key on, the
/// animated order replaces the authored one.
/// </summary>
public class DrawOrderTimeline : CurveTimeline
{
	public static readonly Color TIMELINE_COLOR_DRAW_ORDER = new(120, 190, 220);

	public FCurve<List<EditorSlot>> Keys = new();

	public override Color Color => TIMELINE_COLOR_DRAW_ORDER;

	public override void Apply(EditorModel model, double time)
	{
		// Before the first keyframe: no animated order yet.
		if (Keys.Count == 0 || time < Keys.Keyframes[0].Time)
			return;

		// Stepped: the order switches exactly at each key, with no blend between orderings.
		model.AnimatedDrawOrder = Keys.DetermineValueAtTime(time, KeyframeInterpolation.Stepped);
	}

	public override double CalculateMaxTime() => Keys.Last?.Time ?? 0;

	public override KeyframeState KeyframedAt(double time) =>
		Keys.TryFindKeyframe(time, out _) ? KeyframeState.Keyframed : KeyframeState.NotKeyframed;

	// The key's value is a whole slot ordering; one pair per key, for the row's diamond.
	public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
	{
		for (int index = 0; index < Keys.Count; index++)
			yield return new TimelineKeyframePairs(this, [Keys], [Keys.KeyAt(index)]);
	}

	public override IEnumerable<double> GetKeyframeTimes()
	{
		foreach (KeyframeRef<List<EditorSlot>> key in Keys.GetKeyframes())
			yield return key.Time;
	}
}

/// <summary>
/// The editor's event timeline: on a keyframe, each key's payload is written into its
/// <see cref="EditorEvent"/>'s current values.
/// </summary>
public class EventTimeline : CurveTimeline
{
	public static readonly Color TIMELINE_COLOR_EVENT = new(255, 230, 90);

	public FCurve<List<EditorEventKey>> Keys = new();

	public override Color Color => TIMELINE_COLOR_EVENT;

	public override void Apply(EditorModel model, double time)
	{
		// Fires only at a time exactly on a key; a frame between keys changes nothing.
		if (!Keys.TryFindKeyframe(time, out KeyframeRef<List<EditorEventKey>> key) || key.Value == null)
			return;

		foreach (EditorEventKey pose in key.Value)
		{
			// Each key writes every payload field, overwriting the event's previous current
			// values.
			pose.Event.CurrentInt = pose.Int;
			pose.Event.CurrentFloat = pose.Float;
			pose.Event.CurrentString = pose.String;
			pose.Event.CurrentVolume = pose.Volume;
			pose.Event.CurrentBalance = pose.Balance;
		}
	}

	public override double CalculateMaxTime() => Keys.Last?.Time ?? 0;

	public override KeyframeState KeyframedAt(double time) =>
		Keys.TryFindKeyframe(time, out _) ? KeyframeState.Keyframed : KeyframeState.NotKeyframed;

	// Like draw order, the key's value is not an editable number; one pair per key, for the row's diamond.
	public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
	{
		for (int index = 0; index < Keys.Count; index++)
			yield return new TimelineKeyframePairs(this, [Keys], [Keys.KeyAt(index)]);
	}

	public override IEnumerable<double> GetKeyframeTimes()
	{
		foreach (KeyframeRef<List<EditorEventKey>> key in Keys.GetKeyframes())
			yield return key.Time;
	}
}

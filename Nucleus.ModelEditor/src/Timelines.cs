/*
 * Timeline kinds shared by the property timelines: a keyed bone or slot property, and a timeline
 * keying a 2D value on an X and a Y curve.
 */
namespace Nucleus.ModelEditor;

public interface IBoneProperty<T> : IProperty<T>, IBoneTimeline;
public interface ISlotProperty<T> : IProperty<T>, ISlotTimeline;

public abstract class CurveTimeline2 : CurveTimeline, IKeyframeQueryable<Vector2F>
{
	public FCurve<float> CurveX = new();
	public FCurve<float> CurveY = new();

	/// <summary>
	/// Exposes both curves, so code working through KeyCurves touches X and Y together.
	/// </summary>
	public override IFCurve[] KeyCurves => [CurveX, CurveY];

	/// <summary>
	/// Only CurveX is consulted, so a key on Y alone does not count.
	/// </summary>
	public bool KeyframedAtTime(double time) => CurveX.TryFindKeyframe(time, out _);

	public bool TryGetKeyframedValueAtTime(double time, out Vector2F value)
	{
		value = Vector2F.Zero;
		// Both curves need a key at this exact time; otherwise the method returns false with value
		// left at Vector2F.Zero.
		if (!CurveX.TryFindKeyframe(time, out var x) || !CurveY.TryFindKeyframe(time, out var y))
			return false;
		value = new(x!.Value, y!.Value);
		return true;
	}

	public void InsertKeyframe(double time, Vector2F value)
	{
		CurveX.AddKeyframe(new Keyframe<float>(time, value.X));
		CurveY.AddKeyframe(new Keyframe<float>(time, value.Y));
	}

	/// <summary>
	/// The later of the two curves' last key times; 0 when both are empty.
	/// </summary>
	public override double CalculateMaxTime() => Math.Max(CurveX.Last?.Time ?? 0, CurveY.Last?.Time ?? 0);

	public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
	{
		// Stops at the shorter curve: with 3 X keys and 2 Y keys it yields 2 pairs.
		for (int i = 0; i < CurveX.Count && i < CurveY.Count; i++)
			yield return new TimelineKeyframePairs(this, [CurveX, CurveY], [CurveX.KeyAt(i), CurveY.KeyAt(i)]);
	}

	/// <summary>
	/// Times come from CurveX only.
	/// </summary>
	public override IEnumerable<double> GetKeyframeTimes() => CurveX.Keyframes.Select(k => k.Time);
}

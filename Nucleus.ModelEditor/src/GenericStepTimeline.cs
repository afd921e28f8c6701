/*
 * Same single-curve timeline as CurveTimeline1 but for any value type T, with the queries, key
 * lists and max time all reading one FCurve<T>.
 */
namespace Nucleus.ModelEditor;

public abstract class GenericStepTimeline<T> : CurveTimeline, IKeyframeQueryable<T>
{
    public FCurve<T> Curve = new FCurve<T>();

    public override IFCurve[] KeyCurves => new IFCurve[] { Curve };

    public bool KeyframedAtTime(double time)
    {
        return Curve.TryFindKeyframe(time, out _);
    }

    public bool TryGetKeyframedValueAtTime(double time, out T value)
    {
        bool found = Curve.TryFindKeyframe(time, out var kf);
        // value is default(T) when no key is found, and also when the found key is null, in which
        // case true is still returned.
        value = default(T);

        if (!found)
            return false;

        value = kf is null ? default(T) : kf.Value;
        return true;
    }

    public void InsertKeyframe(double time, T value)
    {
        Curve.AddKeyframe(new Keyframe<T>(time, value));
    }

    public override double CalculateMaxTime()
    {
        // 0 when the curve has no keys.
        return Curve.Last?.Time ?? 0;
    }

    public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
    {
        foreach (var keyframe in Curve.GetKeyframes())
        {
            yield return new TimelineKeyframePairs(this, [Curve], [keyframe]);
        }
    }

    public override IEnumerable<double> GetKeyframeTimes()
    {
        foreach (var keyframe in Curve.GetKeyframes())
        {
            yield return keyframe.Time;
        }
    }
}

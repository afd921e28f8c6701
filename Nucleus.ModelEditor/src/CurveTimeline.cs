/*
 * Single-curve timeline base: one float FCurve holds every key, and the queries, key lists and max
 * time all read that curve. Subclasses add the property they drive and Apply.
 */
namespace Nucleus.ModelEditor;

/// <summary>
/// Marker-abstraction for all <see cref="EditorTimeline"/>s using <see cref="IFCurve"/>s as their main way to define what happens at which time.<br/>
/// Can be 1-Dimensional (<see cref="CurveTimeline1"/>),
/// 2-Dimensional (<see cref="CurveTimeline2"/>),
/// 3-Dimensional (currently no use-case)
/// or more dimensional (technically possible, but that gets complex quick)
/// </summary>
public abstract class CurveTimeline : EditorTimeline
{
}

public abstract class CurveTimeline1 : CurveTimeline, IKeyframeQueryable<float>
{
    public FCurve<float> Curve = new FCurve<float>();

    public override IFCurve[] KeyCurves => new IFCurve[]{ Curve };

    public bool KeyframedAtTime(double time)
    {
        return Curve.TryFindKeyframe(time, out _);
    }

    /// <summary>
    /// Gives false with value 0 when no key is at time; a found key that is null also gives 0, but
    /// returns true.
    /// </summary>
    public bool TryGetKeyframedValueAtTime(double time, out float value)
    {
        bool found = Curve.TryFindKeyframe(time, out var kf);
        value = 0;

        if (!found)
            return false;

        value = kf?.Value ?? 0;
        return true;
    }

    public void InsertKeyframe(double time, float value)
    {
        Curve.AddKeyframe(new Keyframe<float>(time, value));
    }

    public override double CalculateMaxTime()
    {
        // Time of the last key, or 0 for an empty curve.
        return Curve.Last?.Time ?? 0;
    }

    public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
    {
        foreach (var keyframe in Curve.GetKeyframes())
        {
            // Every key becomes its own pair over this single curve.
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

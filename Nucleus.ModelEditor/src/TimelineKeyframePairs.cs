/*
 * Groups keyframes that share one time across one or more curves of a single timeline, so the
 * editor can move or set them together as one keyframe. Keyframes[i] belongs to FCurves[i], and
 * both arrays are walked by the same index. Only time and value writes are supported; reading a
 * value throws.
 */
namespace Nucleus.ModelEditor;

public struct TimelineKeyframePairs(EditorTimeline timeline, IFCurve[] curves, IKeyframe[] keyframes) : IKeyframe
{
    public EditorTimeline Timeline => timeline;

    public IFCurve[] FCurves => curves;

    public IKeyframe[] Keyframes => keyframes;

    /// <summary>
    /// Read from the first keyframe alone, so the group expects at least one keyframe and all of
    /// them at the same time.
    /// </summary>
    public double GetTime() => Keyframes[0].GetTime();

    public object GetValue() => throw new NotSupportedException();

    public T GetValue<T>() => throw new NotSupportedException();

    public Type GetValueType() => throw new NotSupportedException();

    public void SetTime(double time)
    {
        ModelEditor.Active?.Actions.TrackAnimation(ModelEditor.Active.File.ActiveAnimation);

        // Negative times are clamped to zero before any curve is touched.
        time = Math.Max(0.0, time);

        for (int i = 0; i < curves.Length; i++)
            curves[i].SetKeyframeTime(keyframes[i], time);

        ModelEditor.Active?.QueueAnimationUpdate();
    }

    public void SetValue(object value)
    {
        ModelEditor.Active?.Actions.TrackAnimation(ModelEditor.Active.File.ActiveAnimation);

        for (int i = 0; i < keyframes.Length; i++)
            keyframes[i].SetValue(value);
    }

    public void SetValue<T>(T value)
    {
        ModelEditor.Active?.Actions.TrackAnimation(ModelEditor.Active.File.ActiveAnimation);

        for (int i = 0; i < keyframes.Length; i++)
            keyframes[i].SetValue(value);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Hashes the timeline with each keyframe; only 1 to 7 keyframes are handled, and any other
        // count throws.
        return Keyframes.Length switch
        {
            1 => HashCode.Combine(Timeline, Keyframes[0]),
            2 => HashCode.Combine(Timeline, Keyframes[0], Keyframes[1]),
            3 => HashCode.Combine(Timeline, Keyframes[0], Keyframes[1], Keyframes[2]),
            4 => HashCode.Combine(Timeline, Keyframes[0], Keyframes[1], Keyframes[2], Keyframes[3]),
            5 => HashCode.Combine(Timeline, Keyframes[0], Keyframes[1], Keyframes[2], Keyframes[3], Keyframes[4]),
            6 => HashCode.Combine(Timeline, Keyframes[0], Keyframes[1], Keyframes[2], Keyframes[3], Keyframes[4], Keyframes[5]),
            7 => HashCode.Combine(Timeline, Keyframes[0], Keyframes[1], Keyframes[2], Keyframes[3], Keyframes[4], Keyframes[5], Keyframes[6]),
            _ => throw new Exception()
        };
    }
}

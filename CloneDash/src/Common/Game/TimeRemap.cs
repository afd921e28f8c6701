/*
 * Maps real time to a scroll position using piecewise-constant speed keys, and inverts that
 * mapping to find when a position is first or last reached. The constructor sorts the keys and
 * precomputes each key's position by integrating the previous segment's speed. Before the first
 * key, or with no keys, position equals time. VisibleWindow combines Position with both inverse
 * searches to find the time span during which a note stays within its approach and depart
 * distances.
 */
namespace CloneDash.Common.Game;

public sealed class TimeRemap
{
    private readonly double[] times;
    private readonly double[] speeds;
    private readonly double[] positions;

    public TimeRemap(IEnumerable<(double time, double speed)> keys)
    {
        (double time, double speed)[] sorted = [.. keys.OrderBy(k => k.time)];

        times = new double[sorted.Length];
        speeds = new double[sorted.Length];
        positions = new double[sorted.Length];
        for (int i = 0; i < sorted.Length; i++)
        {
            times[i] = sorted[i].time;
            speeds[i] = sorted[i].speed;
            // Each key's position is where the previous segment ends. Example: keys (0,1), (2,2),
            // (5,0.5) give positions 0, 2 and 8; the first position equals its time, so the map is
            // continuous with the identity before it.
            positions[i] = i == 0 ? times[0] : positions[i - 1] + (speeds[i - 1] * (times[i] - times[i - 1]));
        }
    }

    public int KeyCount => times.Length;

    private int SegmentAt(double t)
    {
        // Returns the last key with time at or before t, or -1 before the first key. For times
        // [0,2,5] and t=3 the search returns ~2, which gives 1; duplicate times resolve to the
        // last of them.
        int idx = Array.BinarySearch(times, t);
        if (idx < 0)
            idx = ~idx - 1;
        while (idx + 1 < times.Length && times[idx + 1] == t)
            idx++;
        return idx;
    }

    public double Position(double t)
    {
        int i = SegmentAt(t);
        // Example with the keys above: t=3 is in segment 1, giving 2 + 2*1 = 4.
        return i < 0 ? t : positions[i] + (speeds[i] * (t - times[i]));
    }

    public double Distance(double target, double now) => Position(target) - Position(now);

    /// <summary>
    /// Earliest time whose position reaches value, or +infinity if none does. Example: value 5
    /// fails segment 0 (t=5 is past its end 2), then segment 1 gives 2 + 3/2 = 3.5. Segments with
    /// zero or negative speed are skipped.
    /// </summary>
    public double FirstTimeAtLeast(double value)
    {
        int count = times.Length;
        if (count == 0 || value < times[0])
            return value;
        for (int i = 0; i < count; i++)
        {
            double start = positions[i];
            double speed = speeds[i];
            double end = i + 1 < count ? times[i + 1] : double.PositiveInfinity;
            if (start >= value)
                return times[i];
            if (speed > 0)
            {
                double t = times[i] + ((value - start) / speed);
                if (t <= end)
                    return t;
            }
        }
        return double.PositiveInfinity;
    }

    public double LastTimeAtMost(double value)
    {
        int count = times.Length;
        if (count == 0)
            return value;

        double last = positions[^1];
        double lastSpeed = speeds[^1];
        // If the final speed is not positive and the final position is already within value,
        // position never exceeds value again, so there is no last time.
        if (lastSpeed < 0 || (lastSpeed == 0 && last <= value))
            return double.PositiveInfinity;
        if (lastSpeed > 0 && last <= value)
            return times[^1] + ((value - last) / lastSpeed);

        // Walks segments backwards. Example: value 5 with final position 8 reaches segment 1,
        // which starts at 2, giving 2 + 3/2 = 3.5.
        for (int i = count - 2; i >= 0; i--)
        {
            double start = positions[i];
            if (positions[i + 1] <= value)
                return times[i + 1];
            if (start <= value)
                return times[i] + ((value - start) / speeds[i]);
        }
        // Every key position exceeds value, so the answer lies in the identity region before the
        // first key.
        return Math.Min(value, times[0]);
    }

    public void VisibleWindow(double hitTime, double tailTime, double approach, double depart, double fallbackLength,
                              out double startOut, out double endOut)
    {
        double visibleStart = FirstTimeAtLeast(Position(hitTime) - approach);
        double visibleEnd = LastTimeAtMost(Position(tailTime) + depart);

        // Extreme remapping can leave a note unreachable.
        if (double.IsPositiveInfinity(visibleStart))
            visibleStart = hitTime - approach;
        if (double.IsPositiveInfinity(visibleEnd))
            visibleEnd = Math.Max(times.Length == 0 ? tailTime : times[^1], tailTime) + fallbackLength;

        // The window is never narrower than the unremapped span from hitTime - approach to
        // tailTime + depart.
        startOut = Math.Min(visibleStart, hitTime - approach);
        endOut = Math.Max(visibleEnd, tailTime + depart);
    }
}

/*
 * Stores time-sorted value nodes as a piecewise eased curve. A binary search finds the segment
 * holding a time, and Evaluate eases between that segment's two nodes. Sample fills caller buffers
 * with a polyline that steps evenly and also lands exactly on every node time.
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

/// <summary>
/// Ease shapes the segment that ends at this node, not the segment leaving it.
/// </summary>
public readonly record struct MD1_CurveNode(double Time, float Value, MD1_CurveEase Ease);

public sealed class MD1_CurvePath
{
    private readonly MD1_CurveNode[] nodes;

    public MD1_CurvePath(IEnumerable<MD1_CurveNode> nodes)
    {
        // SegmentAt's binary search needs this sort; OrderBy is stable, so nodes that share a time
        // keep their input order.
        this.nodes = nodes.OrderBy(n => n.Time).ToArray();
    }

    public int NodeCount => nodes.Length;

    /// <summary>
    /// Returns the index of the last node whose Time is at or before t, or -1 if t precedes every
    /// node; with duplicate times, the later node wins.
    /// </summary>
    private int SegmentAt(double t)
    {
        int lo = 0,
            hi = nodes.Length - 1,
            seg = -1;

        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (nodes[mid].Time <= t)
            {
                seg = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return seg;
    }

    private static double Ease(MD1_CurveEase ease, double f) =>
        ease switch
        {
            MD1_CurveEase.Smooth => f * f * (3.0 - 2.0 * f),
            MD1_CurveEase.EaseIn => f * f,
            MD1_CurveEase.EaseOut => 1.0 - (1.0 - f) * (1.0 - f),
            _ => f
        };

    public float Evaluate(double t)
    {
        if (nodes.Length == 0)
            return 0f;

        int seg = SegmentAt(t);
        if (seg < 0)
            return nodes[0].Value;
        if (seg >= nodes.Length - 1)
            return nodes[^1].Value;

        var a = nodes[seg];
        var b = nodes[seg + 1];
        // For nodes (0, 0) and (2, 10, EaseIn) at t = 1, f = 0.5 eases to 0.25, which gives 2.5.
        double f = (t - a.Time) / (b.Time - a.Time);
        return a.Value + (b.Value - a.Value) * (float)Ease(b.Ease, f);
    }

    public int Sample(double from, double to, double step, Span<double> times, Span<float> values)
    {
        int cap = Math.Min(times.Length, values.Length);
        if (cap < 2 || nodes.Length == 0 || to <= from)
            return 0;

        int n = 0;
        double c = from;
        times[n] = c;
        values[n++] = Evaluate(c);

        int i = SegmentAt(from) + 1;
        // Stopping at cap - 1 always keeps one slot free for the closing sample at `to`.
        while (c < to && n < cap - 1)
        {
            double segEnd = i < nodes.Length ? Math.Min(nodes[i].Time, to) : to;
            while (c + step < segEnd && n < cap - 1)
            {
                c += step;
                times[n] = c;
                values[n++] = Evaluate(c);
            }

            c = segEnd;
            if (i >= nodes.Length || nodes[i].Time > to || n >= cap - 1)
                break;

            times[n] = c;
            values[n++] = nodes[i++].Value;
            while (i < nodes.Length && nodes[i].Time == c && n < cap - 1)
            {
                times[n] = c;
                values[n++] = nodes[i++].Value;
            }
        }

        if (times[n - 1] < to)
        {
            times[n] = to;
            values[n++] = Evaluate(to);
        }

        return n;
    }
}

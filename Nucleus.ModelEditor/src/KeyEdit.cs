/*
 * Gathers matching keyframes from several timelines into keys that move, change, duplicate,
 * delete, copy and paste together. At construction, each pair of neighbouring float keyframes has
 * its handle shape stored as a segment. Each edit marks its curves as touched. Finish then
 * reapplies the stored segments to the new key positions, renumbers deform vertex offsets and
 * notifies the editor. Call Finish after a batch of edits; ResolveOverlaps calls it itself.
 */
using Nucleus.Models;
using System.Runtime.InteropServices;

namespace Nucleus.ModelEditor;

public class KeyEdit
{
    /// <summary>
    /// Keys whose times differ by at most this much count as overlapping in ResolveOverlaps.
    /// </summary>
    public const double TIME_EPSILON = 1E-05;
    private readonly List<Key> keys = [];
    /// <summary>
    /// Maps each key's first-curve keyframe to its key, for Find.
    /// </summary>
    private readonly Dictionary<IKeyframe, Key> byPrimary = [];
    /// <summary>
    /// Stored handle shape keyed by the left keyframe of each pair; duplicates and pastes reuse the
    /// shape of their source.
    /// </summary>
    private readonly Dictionary<IKeyframe, Segment> segments = [];
    /// <summary>
    /// Every curve seen, mapped to its deform timeline or to null, so Finish knows which curves
    /// must resync vertex offsets.
    /// </summary>
    private readonly Dictionary<IFCurve, DeformTimeline?> curves = [];
    /// <summary>
    /// Curves changed since construction; Finish reprocesses all of them and does not clear the
    /// set.
    /// </summary>
    private readonly HashSet<IFCurve> touched = [];
    /// <summary>
    /// Keyframes whose value was set directly; segments next to them are reapplied with absolute
    /// handle offsets.
    /// </summary>
    private readonly HashSet<IKeyframe> valued = [];
    /// <summary>
    /// Running counter that gives each added key an increasing Order, used as the final tie-break
    /// in ResolveOverlaps.
    /// </summary>
    private int order;

    public EditorAnimation Animation { get; }
    public IReadOnlyList<Key> Keys => keys;

    /// <summary>
    /// When track is true, the animation is passed to the active editor's TrackAnimation before any
    /// edit. Timelines are deduplicated. Only curves with as many keyframes as the first curve are
    /// kept, so one index picks one keyframe per kept curve. The first curve must exist, since it
    /// is read without a check.
    /// </summary>
    public KeyEdit(EditorAnimation animation,
        IEnumerable<EditorTimeline> timelines, bool track = true)
    {
        Animation = animation;
        if (track) ModelEditor.Active.Actions.TrackAnimation(animation);

        foreach (var timeline in timelines.Distinct())
        {
            var tracks = timeline.KeyCurves;
            var frames = tracks[0].Count;
            var complete = new List<IFCurve>();
            foreach (var keyCurve in tracks)
            {
                if (keyCurve.Count == frames)
                    complete.Add(keyCurve);
            }
            var curves = complete.ToArray();

            foreach (var curve in curves)
            {
                this.curves[curve] = timeline as DeformTimeline;
                // Records the handle shape of each neighbouring float pair now, before any edit
                // moves them.
                for (var index = 0; index + 1 < frames; ++index)
                {
                    if (curve.KeyAt(index) is not KeyframeRef<float> key ||
                        curve.KeyAt(index + 1) is not KeyframeRef<float> next)
                        continue;

                    this.segments[key] = GetSegment(key, next);
                }
            }

            // Builds one key per index, holding the keyframe at that index from every kept curve;
            // its original time comes from the first curve.
            for (var index = 0; index < frames; ++index)
            {
                var frame = new IKeyframe[curves.Length];
                for (var curve = 0; curve < curves.Length; ++curve)
                    frame[curve] = curves[curve].KeyAt(index);
                Add(new Key
                {
                    Timeline = timeline,
                    Curves = curves,
                    Keyframes = frame,
                    OriginalTime = curves[0].KeyAt(index).GetTime()
                });
            }
        }
    }

    private void Add(Key key)
    {
        key.Order = order++;
        keys.Add(key);
        byPrimary[key.Primary] = key;
    }

    public Key? Find(IKeyframe primary) => byPrimary.GetValueOrDefault(primary);

    /// <summary>
    /// Negative times are clamped to 0, and every curve of the key is moved so its keyframes stay
    /// aligned.
    /// </summary>
    public void SetTime(Key key, double time)
    {
        time = Math.Max(0, time);
        for (var curve = 0; curve < key.Curves.Length; ++curve)
        {
            key.Curves[curve].SetKeyframeTime(key.Keyframes[curve], time);
            touched.Add(key.Curves[curve]);
        }
    }

    /// <summary>
    /// Handles move by the same difference as the value, so the curve shape travels with it:
    /// raising 1 to 3 moves a left handle at 0.5 to 2.5.
    /// </summary>
    public void SetValue(Key key, int curve, float value)
    {
        if (key.Keyframes[curve] is not KeyframeRef<float> keyframe) return;

        var difference = value - keyframe.Value;
        keyframe.Value = value;
        if (keyframe.LeftHandle is { } left)
        {
            left.Value += difference;
            keyframe.LeftHandle = left;
        }
        if (keyframe.RightHandle is { } right)
        {
            right.Value += difference;
            keyframe.RightHandle = right;
        }
        // Marking the keyframe valued makes Finish reapply its neighbouring segments with the
        // absolute offsets recorded at construction.
        valued.Add(keyframe);
        touched.Add(key.Curves[curve]);
    }

    /// <summary>
    /// Copies each keyframe at the key's current time and gives the copy the source's stored
    /// segment. The new key keeps the source's OriginalTime but gets a later Order.
    /// </summary>
    public Key Duplicate(Key key)
    {
        var frame = new IKeyframe[key.Keyframes.Length];
        for (var index = 0; index < frame.Length; ++index)
        {
            frame[index] = key.Curves[index].DuplicateKeyframe(key.Keyframes[index], key.Time);
            touched.Add(key.Curves[index]);
            if (segments.TryGetValue(key.Keyframes[index], out var segment))
                segments[frame[index]] = segment;
        }
        var copy = new Key
        {
            Timeline = key.Timeline,
            Curves = key.Curves,
            Keyframes = frame,
            OriginalTime = key.OriginalTime
        };
        Add(copy);
        return copy;
    }

    public void Remove(Key key)
    {
        // Time is read before the keyframes are removed, because the notification needs it.
        var time = key.Time;
        for (var curve = 0; curve < key.Curves.Length; ++curve)
        {
            key.Curves[curve].RemoveKeyframe(key.Keyframes[curve]);
            touched.Add(key.Curves[curve]);
        }

        keys.Remove(key);
        byPrimary.Remove(key.Primary);
        ModelEditor.Active.File.NotifyKeyframeRemoved(Animation, key.Timeline, time);
    }

    /// <summary>
    /// Keys are sorted by time, with equal times kept in input order, and stored with offsets from
    /// the earliest key. Copying keys at 2.0 and 1.5 stores offsets 0.5 and 0.
    /// </summary>
    public Clip Copy(IEnumerable<Key> copied)
    {
        var clip = new Clip();
        var sampled = copied.ToList();
        var times = new double[sampled.Count];
        var order = new int[sampled.Count];
        for (var index = 0; index < sampled.Count; ++index)
        {
            times[index] = sampled[index].Time;
            order[index] = index;
        }
        Array.Sort(order, (left, right) =>
        {
            var time = times[left].CompareTo(times[right]);
            return time == 0 ? left.CompareTo(right) : time;
        });
        var ordered = new List<Key>(sampled.Count);
        foreach (var index in order)
            ordered.Add(sampled[index]);
        if (ordered.Count == 0) return clip;

        var basis = ordered[0].Time;
        foreach (var key in ordered)
        {
            // Each keyframe is duplicated and then removed from the same curve, so the clip keeps
            // copies that the curve no longer holds.
            var frame = new IKeyframe[key.Keyframes.Length];
            var segments = new Segment?[frame.Length];
            for (var index = 0; index < frame.Length; ++index)
            {
                frame[index] = key.Curves[index].DuplicateKeyframe(
                    key.Keyframes[index], key.Time);
                key.Curves[index].RemoveKeyframe(frame[index]);
                segments[index] = this.segments.TryGetValue(
                    key.Keyframes[index], out var segment) ? segment : null;
            }

            // For a deform key, the primary value is an index into the timeline's vertex offsets,
            // and that array is cloned into the clip when the index is in range.
            float[]? vertices = null;
            if (key.Timeline is DeformTimeline deform &&
                key.Primary is KeyframeRef<float> reference)
            {
                var offset = (int)Math.Round(reference.Value);
                if (offset >= 0 && offset < deform.Offsets.Count)
                    vertices = (float[])deform.Offsets[offset].Clone();
            }
            clip.Keys.Add((key.Timeline, frame, segments, key.Time - basis, vertices));
        }
        return clip;
    }

    /// <summary>
    /// target maps each clip timeline to the destination; items whose destination is null, of
    /// another type, or with a different curve count are skipped. Each item lands at time plus its
    /// offset, clamped to 0, so time 4 with offset 0.5 gives 4.5.
    /// </summary>
    public List<Key> Paste(Clip clip, double time,
        Func<EditorTimeline, EditorTimeline?> target)
    {
        var created = new List<Key>();
        foreach (var item in clip.Keys)
        {
            var timeline = target(item.Timeline);
            if (timeline == null || timeline.GetType() != item.Timeline.GetType())
                continue;

            var curves = timeline.KeyCurves;
            if (curves.Length != item.Frame.Length) continue;
            var keyTime = Math.Max(0, time + item.Offset);
            var frame = new IKeyframe[curves.Length];
            for (var index = 0; index < curves.Length; ++index)
            {
                frame[index] = curves[index].DuplicateKeyframe(
                    item.Frame[index], keyTime);
                // Registers curves first met here so Finish can resync their deform offsets.
                this.curves.TryAdd(curves[index], timeline as DeformTimeline);
                touched.Add(curves[index]);
                if (item.Segments[index] is { } segment)
                    segments[frame[index]] = segment;
            }
            // A pasted deform key gets its own new offset entry, either the copied vertices or
            // zeros sized like the first entry. Its primary value then points at that last index.
            if (timeline is DeformTimeline deform &&
                frame[0] is KeyframeRef<float> reference)
            {
                deform.Offsets.Add((float[]?)item.Vertices?.Clone() ??
                    new float[deform.Offsets.Count > 0 ? deform.Offsets[0].Length : 0]);
                reference.Value = deform.Offsets.Count - 1;
            }
            var key = new Key
            {
                Timeline = timeline,
                Curves = curves,
                Keyframes = frame,
                OriginalTime = keyTime
            };
            Add(key);
            created.Add(key);
        }
        return created;
    }

    /// <summary>
    /// Keys are grouped per timeline in first-seen order and sorted by time. At equal times,
    /// unmoved keys come first, then by Order. A run of keys each within TIME_EPSILON of the run's
    /// first key is collapsed to its last key, but only if the run holds a moved key. An unmoved
    /// key and a moved key both at 1.0 leave only the moved one.
    /// </summary>
    public void ResolveOverlaps(IEnumerable<Key> moved)
    {
        var movedSet = new HashSet<Key>();
        foreach (var key in moved)
            movedSet.Add(key);
        var groups = new Dictionary<EditorTimeline, List<Key>>();
        var ordered = new List<List<Key>>();
        foreach (var key in keys)
        {
            if (!groups.TryGetValue(key.Timeline, out var group))
            {
                group = [];
                groups[key.Timeline] = group;
                ordered.Add(group);
            }
            group.Add(key);
        }

        foreach (var keys in ordered)
        {
            // Sorting a copy keeps the per-timeline lists intact while Remove changes the key
            // list.
            var group = keys.ToList();
            group.Sort((left, right) =>
            {
                var time = left.Time.CompareTo(right.Time);
                if (time != 0) return time;

                var leftMoved = movedSet.Contains(left);
                var rightMoved = movedSet.Contains(right);
                var movement = leftMoved.CompareTo(rightMoved);
                return movement != 0 ? movement : left.Order.CompareTo(right.Order);
            });
            for (var start = 0; start < group.Count;)
            {
                var end = start + 1;
                while (end < group.Count && group[end].Time - group[start].Time <= TIME_EPSILON)
                    ++end;
                var movedKey = false;
                for (var index = start; index < end; ++index)
                {
                    if (!movedSet.Contains(group[index])) continue;
                    movedKey = true;
                    break;
                }
                if (end - start > 1 & movedKey)
                {
                    for (var index = start; index < end - 1; ++index)
                        Remove(group[index]);
                }
                start = end;
            }
        }

        Finish();
    }

    /// <summary>
    /// For each touched curve, the deform offsets are resynced first when the curve drives its
    /// deform timeline. Then every neighbouring float pair gets its stored segment reapplied. The
    /// editor is notified only if some curve was touched.
    /// </summary>
    public void Finish()
    {
        foreach (var curve in touched)
        {
            var count = curve.Count;
            if (count > 0) curve.KeyAt(0);
            if (curves.GetValueOrDefault(curve) is { } deform &&
                deform.Curve == curve)
                SyncDeform(deform);
            for (var index = 0; index + 1 < count; ++index)
            {
                if (curve.KeyAt(index) is not KeyframeRef<float> key ||
                    curve.KeyAt(index + 1) is not KeyframeRef<float> next)
                    continue;

                // A pair uses absolute offsets when either keyframe had its value set directly;
                // pairs without a stored segment get the default thirds.
                Apply(key, next, segments.TryGetValue(key, out var segment) ? segment : null,
                    valued.Contains(key) || valued.Contains(next));
            }
        }
        if (touched.Count == 0) return;

        ModelEditor.Active.File.NotifyAnimationEdited(Animation);
        ModelEditor.Active.QueueAnimationUpdate();
    }

    /// <summary>
    /// The curve is recomputed first, and then offsets are rebuilt in keyframe order, one entry per
    /// keyframe, with each keyframe value renumbered to its entry. Out-of-range indices get a zero
    /// array. An array used twice is cloned, so values 2,0,2 over offsets A,B,C become C, A and a
    /// copy of C, numbered 0, 1, 2.
    /// </summary>
    internal static void SyncDeform(DeformTimeline deform)
    {
        var offsets = deform.Offsets;
        var values = new List<float[]>();
        var used = new HashSet<float[]>();
        deform.Curve.Recompute();
        foreach (ref var keyframe in CollectionsMarshal
                     .AsSpan(deform.Curve.Keyframes))
        {
            var offset = (int)Math.Round(keyframe.Value);
            var value = offset >= 0 && offset < offsets.Count
                ? offsets[offset]
                : new float[
                    offsets.Count > 0 ? offsets[0].Length : 0];
            values.Add(used.Add(value) ? value : (float[])value.Clone());
            keyframe.Value = values.Count - 1;
        }
        deform.Offsets = values;
    }

    /// <summary>
    /// Handle times are stored as fractions of the pair's duration, or 1/3 when the duration is not
    /// positive. Handle values are stored as fractions of the value change, or as raw offsets when
    /// the change is below 1E-06. For a key at (0,0), a next key at (3,6) and a right handle at
    /// (1,4), this gives time 1/3, value 4/6 and absolute offset 4.
    /// </summary>
    private static Segment GetSegment(KeyframeRef<float> key,
        KeyframeRef<float> next)
    {
        var duration = next.Time - key.Time;
        var change = next.Value - key.Value;
        var flat = Math.Abs(change) < 1E-06;
        var rightTime = 1 / 3.0;
        var rightValue = flat ? 0 : 1 / 3.0;
        var leftTime = 1 / 3.0;
        var leftValue = flat ? 0 : 1 / 3.0;

        if (key.RightHandle is { } right)
        {
            if (duration > 0) rightTime = (right.Time - key.Time) / duration;
            rightValue = flat
                ? right.Value - key.Value
                : (right.Value - key.Value) / change;
        }
        if (next.LeftHandle is { } left)
        {
            if (duration > 0) leftTime = (next.Time - left.Time) / duration;
            leftValue = flat
                ? next.Value - left.Value
                : (next.Value - left.Value) / change;
        }
        // The absolute offsets default to a third of the change when a handle is missing.
        return new Segment(rightTime, rightValue, leftTime, leftValue, flat, (key.RightHandle?.Value ?? key.Value + change / 3) - key.Value, next.Value - (next.LeftHandle?.Value ?? next.Value - change / 3));
    }

    /// <summary>
    /// Only handles that exist are moved; handle times are placed at the stored fractions of the
    /// new duration. With fractions 1/3 and 2/3 and a new pair at (0,0) and (6,3), the right handle
    /// goes to (2,2).
    /// </summary>
    private static void Apply(KeyframeRef<float> key, KeyframeRef<float> next,
        Segment? segment, bool absolute)
    {
        var duration = next.Time - key.Time;
        var change = next.Value - key.Value;
        // Without a stored segment, the default thirds scale with the change, even when absolute
        // was requested.
        if (segment == null)
        {
            absolute = false;
            segment = new Segment(
                1 / 3.0, 1 / 3.0, 1 / 3.0, 1 / 3.0, false);
        }

        var relative = segment.Value;
        double rightValue, leftValue;
        if (absolute)
        {
            rightValue = relative.RightAbs;
            leftValue = relative.LeftAbs;
        }
        else if (relative.Flat)
        {
            rightValue = relative.RightValue;
            leftValue = relative.LeftValue;
        }
        else
        {
            rightValue = relative.RightValue * change;
            leftValue = relative.LeftValue * change;
        }

        if (key.RightHandle is { } right)
        {
            key.RightHandle = right with
            {
                Time = key.Time + relative.RightTime * duration,
                Value = (float)(key.Value + rightValue)
            };
        }
        if (next.LeftHandle is { } left)
        {
            next.LeftHandle = left with
            {
                Time = next.Time - relative.LeftTime * duration,
                Value = (float)(next.Value - leftValue)
            };
        }
    }

    /// <summary>
    /// One aligned keyframe per curve; the first curve's keyframe gives the key's identity and
    /// time.
    /// </summary>
    public class Key
    {
        /// <summary>
        /// Creation order from the owning KeyEdit, used to break ties when overlaps are resolved.
        /// </summary>
        internal int Order;
        public required EditorTimeline Timeline { get; init; }
        public required IFCurve[] Curves { get; init; }
        public required IKeyframe[] Keyframes { get; init; }
        public required double OriginalTime { get; init; }
        public IKeyframe Primary => Keyframes[0];
        public double Time => Keyframes[0].GetTime();
    }

    /// <summary>
    /// Copied keys, detached from their curves and stored with time offsets from the earliest
    /// copied key.
    /// </summary>
    public class Clip
    {
        internal readonly List<(EditorTimeline Timeline, IKeyframe[] Frame,
            Segment?[] Segments, double Offset, float[]? Vertices)> Keys = [];
        public int Count => Keys.Count;

        /// <summary>
        /// Each distinct source timeline, in the order it first appears among the keys.
        /// </summary>
        public IEnumerable<EditorTimeline> Timelines
        {
            get
            {
                var seen = new HashSet<EditorTimeline>();
                var ordered = new List<EditorTimeline>();
                foreach (var key in Keys)
                {
                    if (!seen.Add(key.Timeline)) continue;
                    ordered.Add(key.Timeline);
                }
                return ordered;
            }
        }
    }

    /// <summary>
    /// Handle shape of one keyframe pair: time fractions, value fractions or raw offsets when Flat,
    /// and the absolute value offsets used after direct value edits.
    /// </summary>
    internal record struct Segment(double RightTime, double RightValue,
        double LeftTime, double LeftValue, bool Flat,
        double RightAbs = 0, double LeftAbs = 0);
}

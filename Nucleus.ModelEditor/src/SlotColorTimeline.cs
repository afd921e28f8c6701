/*
 * Animates a slot's red, green, blue and alpha from four index-aligned float curves holding 0–1
 * values; times are read from CurveR, as in SlotColorRGBTimeline.
 */
using System;
using System.Collections.Generic;
using Nucleus.Common.Types;
using Nucleus.Models;

namespace Nucleus.ModelEditor
{
    public class SlotColorTimeline : CurveTimeline,
        ISlotProperty<Color>,
        IKeyframeQueryable<Color>
    {
        public FCurve<float> CurveR { get; set; } = new FCurve<float>();
        public FCurve<float> CurveG { get; set; } = new FCurve<float>();
        public FCurve<float> CurveB { get; set; } = new FCurve<float>();
        public FCurve<float> CurveA { get; set; } = new FCurve<float>();

        public EditorSlot Slot { get; set; }

        public override Color Color => TIMELINE_COLOR_SLOT_COLOR;

        /// <summary>
        /// Scales a 0–1 curve value to a 0–255 channel, clamping out-of-range values and truncating
        /// the fraction: 0.5 gives 127.5, which becomes 127; 1.2 gives 306, clamped to 255; -0.1
        /// gives 0.
        /// </summary>
        static int Channel(float value) => (int)Math.Clamp(value * 255f, 0f, 255f);

        public override void Apply(EditorModel model, double time)
        {
            // Samples all four curves at the same time, each on its own, and overwrites the slot's
            // current colour; the slot's setup colour is left unchanged.
            Slot.Color = new Color(
                Channel(CurveR.DetermineValueAtTime(time)),
                Channel(CurveG.DetermineValueAtTime(time)),
                Channel(CurveB.DetermineValueAtTime(time)),
                Channel(CurveA.DetermineValueAtTime(time)));
        }

        public Color GetSetupValue() => Slot.SetupColor;
        public Color GetValue() => Slot.Color;

        public bool Compare(Color a, Color b) =>
            a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;

        /// <summary>
        /// Only CurveR is checked, so a time counts as keyed whenever R has a key there, whatever
        /// the other three curves hold.
        /// </summary>
        public bool KeyframedAtTime(double time) => CurveR.TryFindKeyframe(time, out _);

        public bool TryGetKeyframedValueAtTime(double time, out Color value)
        {
            value = Color.Blank;
            // The || chain stops at the first curve with no key at this time, so all four must be
            // keyed for true; on false, value stays Color.Blank.
            if (!CurveR.TryFindKeyframe(time, out var r) ||
                !CurveG.TryFindKeyframe(time, out var g) ||
                !CurveB.TryFindKeyframe(time, out var b) ||
                !CurveA.TryFindKeyframe(time, out var a)) return false;
            // A found keyframe with a null value is read as 0, which gives a 0 channel.
            value = new Color(Channel(r?.Value ?? 0f), Channel(g?.Value ?? 0f), Channel(b?.Value ?? 0f), Channel(a?.Value ?? 0f));
            return true;
        }

        public void InsertKeyframe(double time, Color value)
        {
            // Each channel is stored as a 0–1 fraction, the inverse of Channel's scaling: 255
            // becomes 1 and 0 stays 0.
            CurveR.AddKeyframe(new Keyframe<float>(time, value.R / 255f));
            CurveG.AddKeyframe(new Keyframe<float>(time, value.G / 255f));
            CurveB.AddKeyframe(new Keyframe<float>(time, value.B / 255f));
            CurveA.AddKeyframe(new Keyframe<float>(time, value.A / 255f));
        }

        public override KeyframeState KeyframedAt(double time) => this.KeyframedAtCalc<SlotColorTimeline, Color>(this, time);

        /// <summary>
        /// The last R key's time; 0 when CurveR has no keys.
        /// </summary>
        public override double CalculateMaxTime() => CurveR.Last?.Time ?? 0;

        public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
        {
            // The loop count comes from CurveR alone, and each pair is made of the i-th key of
            // every curve, matched by index, not by time.
            for (int i = 0; i < CurveR.Count; i++)
                yield return new TimelineKeyframePairs(this, [CurveR, CurveG, CurveB, CurveA], [CurveR.KeyAt(i), CurveG.KeyAt(i), CurveB.KeyAt(i), CurveA.KeyAt(i)]);
        }

        public override IEnumerable<double> GetKeyframeTimes()
        {
            foreach (var kf in CurveR.GetKeyframes())
                yield return kf.Time;
        }
    }
}

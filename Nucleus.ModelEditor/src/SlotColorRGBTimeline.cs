/*
 * Animates a slot's red, green and blue from three float curves that hold 0–1 values, and leaves
 * alpha to whatever else sets it. InsertKeyframe adds a keyframe to each curve at the same time,
 * which keeps the three curves index-aligned. GetKeyframes and the keyframe queries rely on that
 * alignment and read times from CurveR alone.
 */
using System;
using System.Collections.Generic;
using Nucleus.Common.Types;
using Nucleus.Models;

namespace Nucleus.ModelEditor
{
    public class SlotColorRGBTimeline : CurveTimeline,
        ISlotProperty<Color>,
        IKeyframeQueryable<Color>
    {
        public FCurve<float> CurveR { get; set; } = new FCurve<float>();
        public FCurve<float> CurveG { get; set; } = new FCurve<float>();
        public FCurve<float> CurveB { get; set; } = new FCurve<float>();

        public EditorSlot Slot { get; set; }

        public override Color Color => TIMELINE_COLOR_SLOT_COLOR;

        /// <summary>
        /// Maps a 0–1 curve value to a byte channel by scaling, clamping and truncating: 0.5 gives
        /// 127.5 and then 127, 1.2 gives 255, and -0.1 gives 0.
        /// </summary>
        static int Channel(float value) => (int)Math.Clamp(value * 255f, 0f, 255f);

        public override void Apply(EditorModel model, double time)
        {
            // Copies alpha from the slot's current colour, so an alpha timeline keeps its value
            // whichever of the two is applied first.
            Slot.Color = new Color(
                Channel(CurveR.DetermineValueAtTime(time)),
                Channel(CurveG.DetermineValueAtTime(time)),
                Channel(CurveB.DetermineValueAtTime(time)),
                (int)Slot.Color.A);
        }

        public Color GetSetupValue() => Slot.SetupColor;
        public Color GetValue() => Slot.Color;

        /// <summary>
        /// Ignores alpha, because this timeline only owns red, green and blue.
        /// </summary>
        public bool Compare(Color a, Color b) =>
            a.R == b.R && a.G == b.G && a.B == b.B;

        public bool KeyframedAtTime(double time) => CurveR.TryFindKeyframe(time, out _);

        public bool TryGetKeyframedValueAtTime(double time, out Color value)
        {
            value = Color.Blank;
            // Short-circuits: a missing red keyframe returns false without probing green or blue.
            // A null keyframe reference maps to 0.
            if (!CurveR.TryFindKeyframe(time, out var r) ||
                !CurveG.TryFindKeyframe(time, out var g) ||
                !CurveB.TryFindKeyframe(time, out var b)) return false;
            value = new Color(Channel(r?.Value ?? 0f), Channel(g?.Value ?? 0f), Channel(b?.Value ?? 0f), 255);
            return true;
        }

        public void InsertKeyframe(double time, Color value)
        {
            CurveR.AddKeyframe(new Keyframe<float>(time, value.R / 255f));
            CurveG.AddKeyframe(new Keyframe<float>(time, value.G / 255f));
            CurveB.AddKeyframe(new Keyframe<float>(time, value.B / 255f));
        }

        public override KeyframeState KeyframedAt(double time) => this.KeyframedAtCalc<SlotColorRGBTimeline, Color>(this, time);

        public override double CalculateMaxTime() => CurveR.Last?.Time ?? 0;

        public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
        {
            // Indexes the G and B curves by R's position, which relies on the aligned layout that
            // InsertKeyframe keeps.
            for (int i = 0; i < CurveR.Count; i++)
                yield return new TimelineKeyframePairs(this, [CurveR, CurveG, CurveB], [CurveR.KeyAt(i), CurveG.KeyAt(i), CurveB.KeyAt(i)]);
        }

        public override IEnumerable<double> GetKeyframeTimes()
        {
            foreach (var kf in CurveR.GetKeyframes())
                yield return kf.Time;
        }
    }
}

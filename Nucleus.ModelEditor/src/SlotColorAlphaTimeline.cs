/*
 * Animates only a slot's alpha from one float curve of 0–1 values and keeps the slot's current
 * red, green and blue. Keyframe queries and inserts touch only this curve, and KeyframedAtCalc
 * combines them with Compare to report the keyframe state.
 */
using System;
using System.Collections.Generic;
using Nucleus.Common.Types;
using Nucleus.Models;

namespace Nucleus.ModelEditor
{
    public class SlotColorAlphaTimeline : CurveTimeline,
        ISlotProperty<Color>,
        IKeyframeQueryable<Color>
    {
        public FCurve<float> CurveA { get; set; } = new FCurve<float>();

        public EditorSlot Slot { get; set; }

        public override Color Color => TIMELINE_COLOR_SLOT_COLOR;

        public override void Apply(EditorModel model, double time)
        {
            var current = Slot.Color;
            Slot.Color = new Color(
                (int)current.R,
                (int)current.G,
                (int)current.B,
                (int)Math.Clamp(CurveA.DetermineValueAtTime(time) * 255f, 0f, 255f));
        }

        public Color GetSetupValue() => Slot.SetupColor;
        public Color GetValue() => Slot.Color;

        /// <summary>
        /// Only alpha matters here, so changes to red, green or blue are not counted as
        /// differences.
        /// </summary>
        public bool Compare(Color a, Color b) => a.A == b.A;

        public bool KeyframedAtTime(double time) => CurveA.TryFindKeyframe(time, out _);

        public bool TryGetKeyframedValueAtTime(double time, out Color value)
        {
            value = Color.Blank;
            if (!CurveA.TryFindKeyframe(time, out var a)) return false;
            // Fixes red, green and blue at 255 because only alpha is keyframed. A null keyframe
            // gives an alpha of 0.
            value = new Color(255, 255, 255, (int)Math.Clamp((a?.Value ?? 0f) * 255f, 0f, 255f));
            return true;
        }

        public void InsertKeyframe(double time, Color value)
        {
            // Dividing by 255 stores 255 as 1.0 and 0 as 0.0.
            CurveA.AddKeyframe(new Keyframe<float>(time, value.A / 255f));
        }

        public override KeyframeState KeyframedAt(double time) => this.KeyframedAtCalc<SlotColorAlphaTimeline, Color>(this, time);

        /// <summary>
        /// Returns the time of the last keyframe, or 0 when the curve is empty.
        /// </summary>
        public override double CalculateMaxTime() => CurveA.Last?.Time ?? 0;

        public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
        {
            foreach (var kf in CurveA.GetKeyframes())
                yield return new TimelineKeyframePairs(this, [CurveA], [kf]);
        }

        public override IEnumerable<double> GetKeyframeTimes()
        {
            foreach (var kf in CurveA.GetKeyframes())
                yield return kf.Time;
        }
    }
}

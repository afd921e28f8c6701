/*
 * Animates a slot's light colour (RGBA) and its dark tint (RGB) together from seven float curves
 * of 0–1 values. Apply samples all seven at one time and writes both slot colours. InsertKeyframe
 * adds a keyframe to every curve at once, which keeps them index-aligned, so keyframe times and
 * lists are read from CurveR and indexed in step. KeyframedAt is computed here rather than through
 * the shared helper, because the dark tint must also be checked.
 */
using System;
using System.Collections.Generic;
using Nucleus.Common.Types;
using Nucleus.Models;

namespace Nucleus.ModelEditor
{
    public class SlotTwoColorTimeline : CurveTimeline,
        ISlotProperty<Color>,
        IKeyframeQueryable<Color>
    {
        public FCurve<float> CurveR { get; set; } = new FCurve<float>();
        public FCurve<float> CurveG { get; set; } = new FCurve<float>();
        public FCurve<float> CurveB { get; set; } = new FCurve<float>();
        public FCurve<float> CurveA { get; set; } = new FCurve<float>();
        public FCurve<float> CurveR2 { get; set; } = new FCurve<float>();
        public FCurve<float> CurveG2 { get; set; } = new FCurve<float>();
        public FCurve<float> CurveB2 { get; set; } = new FCurve<float>();

        public EditorSlot Slot { get; set; }

        public override Color Color => TIMELINE_COLOR_SLOT_COLOR;

        /// <summary>
        /// Converts 0–1 to 0–255 by scaling, clamping and truncating: 0.25 gives 63.75 and then 63.
        /// </summary>
        static int Channel(float value) => (int)Math.Clamp(value * 255f, 0f, 255f);

        public override void Apply(EditorModel model, double time)
        {
            Slot.Color = new Color(
                Channel(CurveR.DetermineValueAtTime(time)),
                Channel(CurveG.DetermineValueAtTime(time)),
                Channel(CurveB.DetermineValueAtTime(time)),
                Channel(CurveA.DetermineValueAtTime(time)));
            // Keeps the dark tint fully opaque, because its alpha is not animated.
            Slot.DarkColor = new Color(
                Channel(CurveR2.DetermineValueAtTime(time)),
                Channel(CurveG2.DetermineValueAtTime(time)),
                Channel(CurveB2.DetermineValueAtTime(time)),
                255);
        }

        public Color GetSetupValue() => Slot.SetupColor;
        public Color GetValue() => Slot.Color;

        /// <summary>
        /// Counts all four light channels. The dark tint is checked separately in KeyframedAt.
        /// </summary>
        public bool Compare(Color a, Color b) =>
            a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;

        public bool KeyframedAtTime(double time) => CurveR.TryFindKeyframe(time, out _);

        public bool TryGetKeyframedValueAtTime(double time, out Color value)
        {
            value = Color.Blank;
            // All four light curves must hold a keyframe at this time. The first miss returns
            // false and leaves the value Blank.
            if (!CurveR.TryFindKeyframe(time, out var r) ||
                !CurveG.TryFindKeyframe(time, out var g) ||
                !CurveB.TryFindKeyframe(time, out var b) ||
                !CurveA.TryFindKeyframe(time, out var a)) return false;
            value = new Color(Channel(r?.Value ?? 0f), Channel(g?.Value ?? 0f), Channel(b?.Value ?? 0f), Channel(a?.Value ?? 0f));
            return true;
        }

        bool TryGetDarkAtTime(double time, out Color value)
        {
            // Falls back to Black, not Blank, when any dark curve lacks a keyframe.
            value = Color.Black;
            if (!CurveR2.TryFindKeyframe(time, out var r) ||
                !CurveG2.TryFindKeyframe(time, out var g) ||
                !CurveB2.TryFindKeyframe(time, out var b)) return false;
            value = new Color(Channel(r?.Value ?? 0f), Channel(g?.Value ?? 0f), Channel(b?.Value ?? 0f), 255);
            return true;
        }

        public void InsertKeyframe(double time, Color value)
        {
            // The incoming value carries only the light colour, so the dark-tint keyframe records
            // whatever tint the slot shows now.
            var current = Slot.DarkColor;
            CurveR.AddKeyframe(new Keyframe<float>(time, value.R / 255f));
            CurveG.AddKeyframe(new Keyframe<float>(time, value.G / 255f));
            CurveB.AddKeyframe(new Keyframe<float>(time, value.B / 255f));
            CurveA.AddKeyframe(new Keyframe<float>(time, value.A / 255f));
            CurveR2.AddKeyframe(new Keyframe<float>(time, current.R / 255f));
            CurveG2.AddKeyframe(new Keyframe<float>(time, current.G / 255f));
            CurveB2.AddKeyframe(new Keyframe<float>(time, current.B / 255f));
        }

        public override KeyframeState KeyframedAt(double time)
        {
            // A missing key on any light or dark curve at this time means there is no keyframe at
            // all.
            if (!this.TryGetKeyframedValueAtTime(time, out Color light) || !TryGetDarkAtTime(time, out Color dark))
                return KeyframeState.NotKeyframed;
            var current = Slot.DarkColor;
            // Reports a pending keyframe when the stored keys differ from what the slot shows: any
            // light channel including alpha, or the dark red, green or blue. Dark alpha is not
            // compared.
            if (!Compare(light, GetValue()) || dark.R != current.R || dark.G != current.G || dark.B != current.B)
                return KeyframeState.PendingKeyframe;
            return KeyframeState.Keyframed;
        }

        public override double CalculateMaxTime() => CurveR.Last?.Time ?? 0;

        public override IEnumerable<TimelineKeyframePairs> GetKeyframes()
        {
            // Relies on all seven curves having the same keyframe count and key order.
            for (int i = 0; i < CurveR.Count; i++)
                yield return new TimelineKeyframePairs(
                    this,
                    [CurveR, CurveG, CurveB, CurveA, CurveR2, CurveG2, CurveB2],
                    [CurveR.KeyAt(i), CurveG.KeyAt(i), CurveB.KeyAt(i), CurveA.KeyAt(i), CurveR2.KeyAt(i), CurveG2.KeyAt(i), CurveB2.KeyAt(i)]);
        }

        public override IEnumerable<double> GetKeyframeTimes()
        {
            foreach (var kf in CurveR.GetKeyframes())
                yield return kf.Time;
        }
    }
}

/*
 * Drives a bone's vertical scale from a single float curve. Apply samples the curve at a time and
 * writes ScaleY, while the getters and Compare feed the shared KeyframedAtCalc helper that reports
 * the keyframe state.
 */
using Nucleus.Common.Types;
using Nucleus.Models;

namespace Nucleus.ModelEditor
{
    public class ScaleYTimeline : CurveTimeline1, IBoneProperty<float>
    {
        public EditorBone Bone { get; set; }

        public override Color Color => TIMELINE_COLOR_SCALE;

        public override void Apply(EditorModel model, double time)
        {
            Bone.ScaleY = Curve.DetermineValueAtTime(time); 
        }

        public float GetSetupValue()
        {
            return Bone.SetupScaleY;
        }

        public float GetValue()
        {
            return Bone.ScaleY;
        }

        /// <summary>
        /// Uses exact float equality, so any difference at all counts as a change.
        /// </summary>
        public bool Compare(float a, float b)
        {
            return a == b;
        }

        public override KeyframeState KeyframedAt(double time)
        {
            return this.KeyframedAtCalc<ScaleYTimeline, float>(this, time);
        }
    }
}

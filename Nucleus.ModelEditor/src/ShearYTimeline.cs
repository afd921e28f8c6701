/*
 * Drives only a bone's vertical shear from one float curve. Apply writes the sampled value to
 * ShearY, and the getters and Compare supply the shared KeyframedAtCalc helper.
 */
using Nucleus.Common.Types;
using Nucleus.Models;

namespace Nucleus.ModelEditor
{
    public class ShearYTimeline : CurveTimeline1, IBoneProperty<float>
    {
        public EditorBone Bone { get; set; }

        public override Color Color => TIMELINE_COLOR_SHEAR;

        public override void Apply(EditorModel model, double time)
        {
            Bone.ShearY = Curve.DetermineValueAtTime(time);
        }

        public float GetSetupValue()
        {
            return Bone.SetupShearY;
        }

        public float GetValue()
        {
            return Bone.ShearY;
        }

        /// <summary>
        /// Uses exact equality, so any float difference counts as changed.
        /// </summary>
        public bool Compare(float a, float b)
        {
            return a == b;
        }

        public override KeyframeState KeyframedAt(double time)
        {
            return this.KeyframedAtCalc<ShearYTimeline, float>(this, time);
        }
    }
}

/*
 * Drives a bone's shear on both axes from two float curves, one per axis, combined into one
 * Vector2F value. The shared KeyframedAtCalc helper reports the keyframe state and is fed by the
 * getters and Compare.
 */
using Nucleus.Common.Types;
using Nucleus.Models;
using Nucleus.Types;

namespace Nucleus.ModelEditor
{
    public class ShearTimeline : CurveTimeline2, IBoneProperty<Vector2F>
    {
        public EditorBone Bone { get; set; }

        public override Color Color => TIMELINE_COLOR_SHEAR;

        public override void Apply(EditorModel model, double time)
        {
            // Samples both curves at the same time and writes them in a single assignment, so X
            // and Y never come from different times.
            Bone.Shear = new Vector2F(CurveX.DetermineValueAtTime(time), CurveY.DetermineValueAtTime(time));
        }

        public Vector2F GetSetupValue()
        {
            return Bone.SetupShear;
        }

        public Vector2F GetValue()
        {
            return Bone.Shear;
        }

        public bool Compare(Vector2F a, Vector2F b)
        {
            return a == b;
        }

        public override KeyframeState KeyframedAt(double time)
        {
            return this.KeyframedAtCalc<ShearTimeline, Vector2F>(this, time);
        }
    }
}

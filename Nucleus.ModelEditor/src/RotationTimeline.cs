/*
 * Drives one bone's local rotation from a single float curve and reports keyframe state against
 * the bone's live rotation.
 */
namespace Nucleus.ModelEditor;

public class RotationTimeline : CurveTimeline1, IBoneProperty<float>
{
    public override Color Color => TIMELINE_COLOR_ROTATION;

    public EditorBone Bone { get; set; }

    public override void Apply(EditorModel model, double time)
    {
        Bone.Rotation = Curve.DetermineValueAtTime(time);
    }

    public float GetSetupValue()
    {
        return Bone.SetupRotation;
    }

    public float GetValue()
    {
        return Bone.Rotation;
    }

    public bool Compare(float a, float b)
    {
        // Exact float equality, so any difference from the key reports PendingKeyframe.
        return a == b;
    }

    public override KeyframeState KeyframedAt(double time)
    {
        return KeyframedAtCalc<RotationTimeline, float>(this, time);
    }
}

/*
 * Bone scale timelines: ScaleTimeline keys both axes on two curves, ScaleXTimeline keys X alone on
 * one. Apply writes the sampled values to the bone's live scale, and KeyframedAt compares a key at
 * the time with that live scale.
 */
namespace Nucleus.ModelEditor;

public class ScaleTimeline : CurveTimeline2, IBoneProperty<Vector2F>
{
    public override Color Color => TIMELINE_COLOR_SCALE;

    public EditorBone Bone { get; set; }

    public override void Apply(EditorModel model, double time)
    {
        // Both axes are sampled at one time and set together as a vector.
        Bone.Scale = new Vector2F(CurveX.DetermineValueAtTime(time), CurveY.DetermineValueAtTime(time));
    }

    public Vector2F GetSetupValue()
    {
        return Bone.SetupScale;
    }

    public Vector2F GetValue()
    {
        return Bone.Scale;
    }

    public bool Compare(Vector2F a, Vector2F b)
    {
        return a == b;
    }

    public override KeyframeState KeyframedAt(double time)
    {
        return KeyframedAtCalc<ScaleTimeline, Vector2F>(this, time);
    }
}

public class ScaleXTimeline : CurveTimeline1, IBoneProperty<float>
{
    public override Color Color => TIMELINE_COLOR_SCALE;

    public EditorBone Bone { get; set; }

    public override void Apply(EditorModel model, double time)
    {
        // Only X is written, so scale Y keeps its current value.
        Bone.ScaleX = Curve.DetermineValueAtTime(time);
    }

    public float GetSetupValue()
    {
        return Bone.SetupScaleX;
    }

    public float GetValue()
    {
        return Bone.ScaleX;
    }

    public bool Compare(float a, float b)
    {
        return a == b;
    }

    public override KeyframeState KeyframedAt(double time)
    {
        return KeyframedAtCalc<ScaleXTimeline, float>(this, time);
    }
}

/*
 * Three bone position timelines: one keys X and Y on two curves, the others key X or Y alone on a
 * single curve. Each Apply samples its curves at the time and writes the bone's live position, and
 * keyframe state compares a key at that time with that live value.
 */
namespace Nucleus.ModelEditor;

public class TranslateTimeline : CurveTimeline2, IBoneProperty<Vector2F>
{
    public override Color Color => TIMELINE_COLOR_TRANSLATE;

    public EditorBone Bone { get; set; }

    public override void Apply(EditorModel model, double time)
    {
        // Both axes are sampled at the same time and written together as one vector.
        Bone.Position = new Vector2F(CurveX.DetermineValueAtTime(time), CurveY.DetermineValueAtTime(time));
    }

    public Vector2F GetSetupValue()
    {
        return Bone.SetupPosition;
    }

    public Vector2F GetValue()
    {
        return Bone.Position;
    }

    public bool Compare(Vector2F a, Vector2F b)
    {
        return a == b;
    }

    public override KeyframeState KeyframedAt(double time)
    {
        return KeyframedAtCalc<TranslateTimeline, Vector2F>(this, time);
    }
}

public class TranslateXTimeline : CurveTimeline1, IBoneProperty<float>
{
    public override Color Color => TIMELINE_COLOR_TRANSLATE;

    public EditorBone Bone { get; set; }

    public override void Apply(EditorModel model, double time)
    {
        // Only X is written, so Y keeps whatever value it already has, such as one set by a
        // TranslateYTimeline on the same bone.
        Bone.PositionX = Curve.DetermineValueAtTime(time);
    }

    public float GetSetupValue()
    {
        return Bone.SetupPositionX;
    }

    public float GetValue()
    {
        return Bone.PositionX;
    }

    public bool Compare(float a, float b)
    {
        return a == b;
    }

    public override KeyframeState KeyframedAt(double time)
    {
        return KeyframedAtCalc<TranslateXTimeline, float>(this, time);
    }
}

public class TranslateYTimeline : CurveTimeline1, IBoneProperty<float>
{
    public override Color Color => TIMELINE_COLOR_TRANSLATE;

    public EditorBone Bone { get; set; }

    public override void Apply(EditorModel model, double time)
    {
        // Only Y is written, leaving X as it is.
        Bone.PositionY = Curve.DetermineValueAtTime(time);
    }

    public float GetSetupValue()
    {
        return Bone.SetupPositionY;
    }

    public float GetValue()
    {
        return Bone.PositionY;
    }

    public bool Compare(float a, float b)
    {
        return a == b;
    }

    public override KeyframeState KeyframedAt(double time)
    {
        return KeyframedAtCalc<TranslateYTimeline, float>(this, time);
    }
}

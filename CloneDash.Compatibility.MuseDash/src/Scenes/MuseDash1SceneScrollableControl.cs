/*
 * Sets the Progress of each scrollable that the gear on this object collected, from the total
 * elapsed time, so every layer loops at its own speed.
 */
using CloneDash.Compatibility.Unity;

namespace CloneDash.Scenes;

public class MuseDash1SceneScrollableControl(float stepPerSecond) : SceneComponent
{
    public readonly float StepPerSecond = stepPerSecond;
    public float SpeedMultiplier = 1;

    private MuseDash1ScrollableGear? gear;
    private float tick;

    public override void Awake()
    {
        gear = Object.GetComponent<MuseDash1ScrollableGear>();
    }

    public override SceneComponent Clone()
    {
        return new MuseDash1SceneScrollableControl(StepPerSecond);
    }

    public void ResetScrollProgress()
    {
        tick = 0;
    }

    public void Update(float dt)
    {
        // Time keeps building up while the object is inactive or has no gear, so scrolling resumes
        // where the elapsed time puts it.
        tick += dt;
        if (gear is null || !UnitySimScene.IsActiveInHierarchy(Object))
            return;

        foreach (var scrollable in gear.Scrollables)
        {
            var progress = SpeedMultiplier * StepPerSecond * tick * scrollable.SpeedFactor;
            // Progress wraps into 0..1 of ScrollLength, with negative motion mirrored: with length
            // 4, a progress of 6 gives 0.5, and a progress of -5 gives -0.25, which becomes 0.75.
            var local = Math.Clamp((MathF.Abs(progress) % scrollable.ScrollLength) / scrollable.ScrollLength, 0, 1) *
                        MathF.Sign(progress);
            if (local < 0) local++;

            scrollable.Progress = Math.Clamp(local, 0, 1);
        }
    }
}

/*
 * Drives a sprite's vertical clip from an audio band buffer, like one bar of a spectrum
 * visualizer. When visualizing, Update recomputes the clip in Visualize each time UpdateInterval
 * of dt has built up; otherwise it forces the clip to MIN_SIZE. The result is kept at MIN_SIZE or
 * above, stored in shownClip and pushed to the renderer. Clone copies shownClip, so a copy starts
 * at the same height.
 */
using CloneDash.Compatibility.Unity;
using System.Numerics;

namespace CloneDash.Scenes;

public class MuseDash1GCClip : SceneComponent
{
    public const float CLIP_STEP = 6.7f;
    public const float MIN_SIZE = 0.268f;
    public const float SIZE_POWER = 20;

    public readonly int Index;
    public readonly float UpdateInterval;

    private float clip;
    private float passTime;
    private SceneSpriteRenderer? renderer;
    private float shownClip;

    public MuseDash1GCClip(int index, float updateInterval, float clipValue)
    {
        Index = index;
        UpdateInterval = updateInterval;
        shownClip = clipValue;
    }

    public override void Awake()
    {
        renderer = Object.GetComponent<SceneSpriteRenderer>();
        if (renderer is null)
            return;

        // Resets the tint to opaque white and applies the starting clip.
        renderer.Color = Vector4.One;
        renderer.VerticalClip = shownClip;
    }

    public override SceneComponent Clone()
    {
        return new MuseDash1GCClip(Index, UpdateInterval, shownClip);
    }

    public void Update(float dt, ReadOnlySpan<float> bandBuffer, bool visualizing)
    {
        if (!visualizing)
        {
            clip = MIN_SIZE;
        }
        else
        {
            passTime += dt;
            if (passTime >= UpdateInterval)
            {
                passTime = 0;
                Visualize(bandBuffer);
            }
        }

        shownClip = MathF.Max(clip, MIN_SIZE);
        if (renderer is not null)
            renderer.VerticalClip = shownClip;
    }

    /// <summary>
    /// Rounds to the nearest multiple of 0.067, with ties going to even: 0.5 is 7.46 steps, which
    /// rounds to 7 steps, or 0.469.
    /// </summary>
    private static float Snap(float value)
    {
        return MathF.Round((value * 100) / CLIP_STEP, MidpointRounding.ToEven) * CLIP_STEP / 100f;
    }

    private void Visualize(ReadOnlySpan<float> bandBuffer)
    {
        // An Index outside the buffer keeps the previous clip.
        if (Index < 0 || Index >= bandBuffer.Length)
            return;

        // The clip is the smaller scaled value divided by the larger one; bands of 0.1 and 0.2
        // scale to 2 and 4, giving 0.5, which snaps to 0.469.
        var absolute = bandBuffer[Index] * SIZE_POWER;
        var relative = bandBuffer[^1] * SIZE_POWER;
        clip = relative < absolute ? relative / absolute :
            relative > absolute ? absolute / relative : absolute;
        clip = Snap(clip);
        // Blends from the shown height toward the target with weight UpdateInterval*20 clamped to
        // 0..1; an interval of 0.02 moves 40% of the way, and 0.05 or more jumps fully.
        clip = Snap(float.Lerp(shownClip, clip, Math.Clamp(UpdateInterval * SIZE_POWER, 0, 1)));
    }
}

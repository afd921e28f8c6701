/*
 * Draws a full-window colour flash driven by a keyframed intensity curve. Chart flashes add
 * keyframes through AddFlashbang, and each overlay pass samples the curve at conductor time and
 * uses the result as alpha. The colour is set separately and returns to white on reset.
 */
using CloneDash.Common.Game;
using Nucleus.Common.Commands;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Models;
using Nucleus.Types;

namespace CloneDash.MD1_Compat.Game.Events;

public class FlashbangScreenEffect : ScreenEffect
{
    /// <summary>
    /// Intensity curve over conductor time, interpolated cubically between keyframes. Samples above
    /// 0 draw the overlay.
    /// </summary>
    private readonly FCurve<float> flashbangIntensity = new();
    private Color flashbangColor = new Color(255, 255, 255, 255);
    private FlashbangEffect? lastFlashbangEffect = null;

    public void AddFlashbang(FlashbangEffect flash)
    {
        // A High flash that starts a new sequence, with no prior flash or a prior End, gets a 0
        // keyframe 1 ms earlier and a 1 keyframe at its time. This makes intensity jump to full
        // almost instantly instead of easing in from the previous value.
        if ((lastFlashbangEffect == null || lastFlashbangEffect.Type == FlashbangParam.End) && flash.Type == FlashbangParam.High)
        {
            flashbangIntensity.AddKeyframe(new Keyframe<float>()
            {
                Time = flash.Time - 0.001,
                Value = 0,
                Interpolation = KeyframeInterpolation.Cubic
            });
            flashbangIntensity.AddKeyframe(new Keyframe<float>()
            {
                Time = flash.Time,
                Value = 1,
                Interpolation = KeyframeInterpolation.Cubic
            });
        }
        else
        {
            // Every other flash adds a keyframe toward its TargetValue at its time, and the curve
            // eases there from the previous keyframe.
            flashbangIntensity.AddKeyframe(new Keyframe<float>()
            {
                Time = flash.Time,
                Value = (float)flash.TargetValue,
                Interpolation = KeyframeInterpolation.Cubic
            });
        }
        lastFlashbangEffect = flash;
    }

    public override void RenderOverlay(FrameState frameState)
    {
        double strength = flashbangIntensity.DetermineValueAtTime(Conductor.GetTime());
        if (strength > 0)
        {
            // Pending batched draws are flushed before and after the rectangle, so the overlay is
            // submitted separately from other geometry.
            Raylib_cs.Rlgl.DrawRenderBatchActive();
            // Alpha is 255 times the strength, truncated: a strength of 0.5 gives 127.
            Graphics2D.SetDrawColor(flashbangColor.R, flashbangColor.G, flashbangColor.B, (int)(255 * strength));
            Graphics2D.DrawRectangle(0, 0, frameState.WindowWidth, frameState.WindowHeight);
            Raylib_cs.Rlgl.DrawRenderBatchActive();
        }
    }

    public void SetFlashbangColor(FlashbangColor color)
    {
        flashbangColor = color switch
        {
            FlashbangColor.White => new Color(255, 255, 255, 255),
            FlashbangColor.Black => new Color(0, 0, 0, 255),
            FlashbangColor.Red => new Color(255, 0, 0, 255),
            FlashbangColor.Green => new Color(0, 255, 0, 255),
            FlashbangColor.Blue => new Color(0, 0, 255, 255),
            FlashbangColor.Cyan => new Color(0, 255, 255, 255),
            FlashbangColor.Magenta => new Color(255, 0, 255, 255),
            FlashbangColor.Yellow => new Color(255, 255, 0, 255),
            _ => flashbangColor
        };
        
    }
    
    protected override void OnReset()
    {
        // Only the colour is reset; the keyframes already added stay on the curve.
        flashbangColor = new Color(255, 255, 255, 255);
    }
}

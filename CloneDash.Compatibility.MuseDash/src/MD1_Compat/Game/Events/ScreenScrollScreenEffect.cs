/*
 * Scrolls the whole rendered frame vertically in a loop. Render advances a pixel offset from the
 * conductor clock at a rate chosen by Target: 1 scrolls at full rate, and -1 scrolls at 0.7 in the
 * other direction. Present then draws the read texture twice at that offset, with a small gap, so
 * one copy fills the space the other leaves. When Target goes back to 0, the scroll finishes its
 * current loop of one window height and then stops. ResetScreenScroll and OnReset both clear the
 * offset and rate.
 */
using CloneDash.Common.Game;
using Nucleus.Common.Types;
using Nucleus.ManagedMemory;
using Nucleus.Types;
using Raylib_cs;
using Color = Nucleus.Common.Types.Color;

namespace CloneDash.MD1_Compat.Game.Events;

public class ScreenScrollScreenEffect : ScreenEffect
{
    /// <summary>
    /// Conductor time of the last advance; the next delta is measured from it.
    /// </summary>
    private double ScreenScrollLastTime;
    private double ScreenScrollProgress;
    private double ScreenScrollRate = 0;

    public override bool Present(FrameState frameState, RenderTexture read)
    {
        if (ScreenScrollRate == 0)
            return false;
        
        // The modulo keeps the draw offset within one window height, and the padding is 2% of that
        // height, 21.6 pixels at 1080.
        float scrollY = (float)(ScreenScrollProgress % frameState.WindowHeight);
        float padding = frameState.WindowHeight * 0.02f;
        if (ScreenScrollRate > 0)
        {
            // The second copy is drawn above the first, with the two separated by twice the
            // padding.
            read.Draw(new Rectangle(0, 0, frameState.WindowWidth, -frameState.WindowHeight), new Vector2F(0, scrollY + padding), Color.White);
            read.Draw(new Rectangle(0, 0, frameState.WindowWidth, -frameState.WindowHeight), new Vector2F(0, scrollY - frameState.WindowHeight - padding), Color.White);
        }
        else
        {
            // When the rate is negative, the second copy is drawn below the first instead, again
            // separated by twice the padding.
            read.Draw(new Rectangle(0, 0, frameState.WindowWidth, -frameState.WindowHeight), new Vector2F(0, scrollY - padding), Color.White);
            read.Draw(new Rectangle(0, 0, frameState.WindowWidth, -frameState.WindowHeight), new Vector2F(0, scrollY + frameState.WindowHeight + padding), Color.White);
        }
        
        return true;
    }

    public override void Render(FrameState frameState, ref RenderTexture read, ref RenderTexture write)
    {
        double screenScrollStrength = Target;
        if (screenScrollStrength == -1)
            ScreenScrollRate = -0.7;
        else if (screenScrollStrength == 1)
            ScreenScrollRate = 1;

        if (ScreenScrollRate != 0)
        {
            if (!Level.Paused)
            {
                double delta = Conductor.GetTime() - ScreenScrollLastTime;
                ScreenScrollLastTime = Conductor.GetTime();
                // Example: at 1080 high, rate 1, music speed 1 and a 10 ms delta, progress grows
                // by 0.01 × 1080 × 8 = 86.4 pixels, so one full loop takes 0.125 s. At rate -0.7 a
                // loop takes about 0.18 s.
                ScreenScrollProgress += ScreenScrollRate * delta * frameState.WindowHeight * 8 * RhythmGameLevel.musicspeed.GetDouble();

                double overflowLimit = frameState.WindowHeight;
                if (ScreenScrollRate > 0 && ScreenScrollProgress >= overflowLimit)
                {
                    ScreenScrollProgress = 0;
                    // The rate is cleared only at a loop boundary, so the scroll always stops with
                    // the frame back in place.
                    if (screenScrollStrength == 0) ScreenScrollRate = 0;
                }
                else if (ScreenScrollRate < 0 && ScreenScrollProgress <= -overflowLimit)
                {
                    ScreenScrollProgress = 0;
                    if (screenScrollStrength == 0) ScreenScrollRate = 0;
                }
            }
        }
    }

    public void ResetScreenScroll()
    {
        ScreenScrollProgress = 0;
        ScreenScrollRate = 0;
        ScreenScrollLastTime = Conductor.GetTime();
    }

    protected override void OnReset()
    {
        ScreenScrollLastTime = 0;
        ScreenScrollRate = 0;
        ScreenScrollProgress = 0;
    }
}

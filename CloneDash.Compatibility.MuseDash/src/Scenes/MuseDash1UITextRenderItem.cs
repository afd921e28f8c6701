/*
 * Per-frame animation functions for text pop-ups, plus a glow description type. Each function
 * takes the item and the current time and derives the elapsed time from the item's StartTime. It
 * maps that time to 0..1 progress ratios with NMath.Remap, shapes them with easing curves, and
 * writes Position, Scale and Color.A directly, so calling it every frame fully drives the item's
 * motion and fade.
 */
using System;
using Nucleus;
using Nucleus.Types;
using Color = Nucleus.Common.Types.Color;

namespace CloneDash.Scenes;

/// <summary>
/// The functions read only StartTime and Length from the item, so the same curtime gives the same
/// pose no matter how often they are called.
/// </summary>
public static class UITextAnimationFns
{
    public static void UpwardFadeout(TextImageRenderItem self, double curtime)
    {
        var itemTime  = curtime - self.StartTime;
        var itemLife  = self.Length;
        // The movement ratio spans the first 80% of the life, while scaleR uses a fixed 0.5-second
        // window regardless of Length.
        var moveR     = NMath.Remap(itemTime, 0.0, itemLife * 0.8, 0.0, 1.0);
        var scaleR    = NMath.Remap(itemTime, 0.0, 0.5, 0.0, 1.0);
        // The fade occupies the last quarter of the life; with Length 2 and 1.75 s elapsed,
        // fadeoutR is 0.5 and alpha becomes (byte)127.5, which is 127.
        var fadeoutR  = NMath.Remap(itemTime,
                                    itemLife * 0.75, itemLife, 0.0, 1.0);
        var strechR   = NMath.Ease.OutElastic(scaleR);
        // Shifting the input by 0.1 makes the vertical stretch trail the pop-in slightly.
        var strechR2  = NMath.Ease.OutElastic(scaleR - 0.1);
        var popin     = (float) NMath.Lerp(2, 1.0, strechR);
        var scaleY    = (float) NMath.Lerp(0.1, 1, strechR2);
        var movement  = (float) (NMath.Ease.OutCirc(moveR) * 1.5);
        self.Position = new Vector2F(0, 1 + movement);
        self.Color.A  = (byte) (255 * (1 - fadeoutR));
        self.Scale    = new (scaleY, popin);
    }

    public static void UpwardFadeoutCurved(TextImageRenderItem self, double curtime)
    {
        var itemTime  = curtime - self.StartTime;
        var itemLife  = self.Length;
        var moveR     = NMath.Remap(itemTime, 0.0, itemLife * 0.8, 0.0, 1.0);
        var scaleR    = NMath.Remap(itemTime, 0.0, 0.5, 0.0, 1.0);
        var fadeoutR  = NMath.Remap(itemTime,
                                    itemLife * 0.75, itemLife, 0.0, 1.0);
        var strechR   = NMath.Ease.OutElastic(scaleR);
        var strechR2  = NMath.Ease.OutElastic(scaleR - 0.1);
        var popin     = (float) NMath.Lerp(2, 1.0, strechR);
        var scaleY    = (float) NMath.Lerp(0.1, 1, strechR2);
        // Movement here is driven by raw elapsed seconds times 0.5 rather than by a ratio of
        // Length, so the rise rate does not change with lifetime.
        var movement  = (float) (NMath.Ease.InOutCirc(itemTime * 0.5) * 14.5);
        self.Position = new Vector2F(0, 1 + movement);
        self.Color.A  = (byte) (255 * (1 - fadeoutR));
        self.Scale    = new (scaleY, popin);
    }

    public static void FadeoutInv(TextImageRenderItem self, double curtime)
    {
        var itemTime  = curtime - self.StartTime;
        var itemLife  = self.Length;
        var moveR     = NMath.Remap(itemTime, 0.0, itemLife * 0.8, 0.0, 1.0);
        var scaleR    = NMath.Remap(itemTime, 0.0, 0.5, 0.0, 1.0);
        var fadeoutR  = NMath.Remap(itemTime,
                                    itemLife * 0.75, itemLife, 0.0, 1.0);
        var strechR   = NMath.Ease.OutElastic(scaleR);
        var strechR2  = NMath.Ease.OutElastic(scaleR - 0.1);
        var popin     = (float) NMath.Lerp(2, 1.0, strechR);
        var scaleY    = (float) NMath.Lerp(0.1, 1, strechR2);
        var movement  = -1.2f;
        // The position is fixed, and the scale below puts popin on X and scaleY on Y, the reverse
        // of UpwardFadeout.
        self.Position = new Vector2F(movement, (1.5f));
        self.Color.A  = (byte) (255 * (1 - fadeoutR));
        self.Scale    = new (popin, scaleY);
    }

    public static void UpwardFadeoutInv(TextImageRenderItem self, double curtime)
    {
        var itemTime  = curtime - self.StartTime;
        var itemLife  = self.Length;
        var moveR     = NMath.Remap(itemTime, 0.0, itemLife * 0.8, 0.0, 1.0);
        var scaleR    = NMath.Remap(itemTime, 0.0, 0.5, 0.0, 1.0);
        var fadeoutR  = NMath.Remap(itemTime,
                                    itemLife * 0.75, itemLife, 0.0, 1.0);
        var strechR   = NMath.Ease.OutElastic(scaleR);
        var strechR2  = NMath.Ease.OutElastic(scaleR - 0.1);
        var popin     = (float) NMath.Lerp(2, 1.0, strechR);
        var scaleY    = (float) NMath.Lerp(0.1, 1, strechR2);
        var movement  = (float) (NMath.Ease.OutCirc(moveR) * 1.5);
        // X is pinned at -1.2 while Y rises from 0, not from 1 as in UpwardFadeout.
        self.Position = new Vector2F(-1.2f, (movement));
        self.Color.A  = (byte) (255 * (1 - fadeoutR));
        self.Scale    = new (popin, scaleY);
    }

    public static void UpwardFadeoutMoveLeft(TextImageRenderItem self, double curtime)
    {
        // Must run first: UpwardFadeout rewrites the whole Position with X = 0, which the next
        // lines then override.
        UpwardFadeout(self, curtime) ;
        var itemTime  = curtime - self.StartTime;
        var itemLife  = self.Length;
        var moveLeftR = NMath.Remap(itemTime,
                                    itemLife * 0.6, itemLife, 0.0, 1.0);
        // X slides from 0 to -4.5 over the last 40% of the life, starting slowly because of the
        // quartic ease-in.
        self.Position.X = (float) (NMath.Ease.InQuart(moveLeftR) * -4.5);
    }


    public static void VibrateAndMoveLeft(TextImageRenderItem self, double curtime)
    {
        var itemTime  = curtime - self.StartTime;
        var itemLife  = self.Length;
        var moveLeftR = NMath.Remap(itemTime,
                                    itemLife * 0.5, itemLife, 0.0, 1.0);
        var moveR = NMath.Remap(itemTime,
                                    0, itemLife * 0.5, 0.0, 1.0);
        var fadeoutR  = NMath.Remap(itemTime,
                                    itemLife * 0.75, itemLife, 0.0, 1.0);

        var w = NMath.Ease.OutCirc(moveR);
        var scaleX = (float)NMath.Lerp(1.5, 1, w);
        // relTime falls from 1 to 0 over the first 0.5 s and damps both oscillations below.
        var relTime = 1 - NMath.Remap(itemTime, 0.0,
                                    0.5, 0.0, 1.0);
        // Despite its name, this oscillation is added to the X position rather than used as a
        // scale.
        var scaleY = (float) (Math.Sin(itemTime * 60) * 0.08 * relTime);
        var posY = (float) (Math.Sin(itemTime * 45 + 1.5) * 0.06 * relTime );


        var movementX = (float) (NMath.Ease.InQuart(moveLeftR) * -4.5);
        self.Position = new Vector2F(movementX + scaleY, 1 + posY);

        self.Scale    = new (scaleX, scaleX);
        self.Color.A  = (byte) (255 * (1 - fadeoutR));

    }
}


/// <summary>
/// Positional record struct, so two glows with equal components compare equal.
/// </summary>
public readonly record struct MuseDash1TextGlow(Color Top, Color Bottom, Color Color, float Offset, float Inner, float Outer, float Power);

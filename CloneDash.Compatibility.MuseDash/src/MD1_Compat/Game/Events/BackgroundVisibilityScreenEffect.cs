/*
 * Holds whether the background is shown; it starts visible and returns to visible on reset.
 */
using CloneDash.Common.Game;


namespace CloneDash.MD1_Compat.Game.Events;

public class BackgroundVisibilityScreenEffect : ScreenEffect
{
    public bool Visible = true;
    
    protected override void OnReset()
    {
        Visible = true;
    }
}

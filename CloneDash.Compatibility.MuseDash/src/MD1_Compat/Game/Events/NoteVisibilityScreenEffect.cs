/*
 * Holds whether notes are shown; it starts visible and returns to visible on reset.
 */
using CloneDash.Common.Game;


namespace CloneDash.MD1_Compat.Game.Events;

public class NoteVisibilityScreenEffect : ScreenEffect
{
    public bool Visible = true;
    
    protected override void OnReset()
    {
        Visible = true;
    }
}

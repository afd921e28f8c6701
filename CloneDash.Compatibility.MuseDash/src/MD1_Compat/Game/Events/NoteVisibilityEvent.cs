/*
 * Chart event that, when activated, copies its Visible flag into the shared note visibility
 * effect, where it stays until a later event or a reset.
 */
using CloneDash.Common.Game;
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class NoteVisibilityEvent : DashEvent
{
    public bool Visible;
    
    public NoteVisibilityEvent(DashEventComponents components, bool visible) : base(components)
    {
        Visible = visible;
    }
    
    public override void Activate()
    {
        Components.Effects.Get<NoteVisibilityScreenEffect>().Visible = Visible;
    }
}

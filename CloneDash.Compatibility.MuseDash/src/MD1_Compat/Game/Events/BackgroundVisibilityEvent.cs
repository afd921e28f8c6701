/*
 * Chart event that, when activated, copies its Visible flag into the shared background visibility
 * effect, which returns to visible when the effect is reset.
 */
using CloneDash.Common.Game;
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class BackgroundVisibilityEvent : DashEvent
{
    public bool Visible;
    
    public BackgroundVisibilityEvent(DashEventComponents components, bool visible) : base(components)
    {
        Visible = visible;
    }

    public override void Activate()
    {
        Components.Effects.Get<BackgroundVisibilityScreenEffect>().Visible = Visible;
    }
}

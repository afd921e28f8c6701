/*
 * Chart event that holds an autoplay on/off flag in Active, set by its constructor.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class AutoPlayEvent : DashEvent
{
    public bool Active;

    public AutoPlayEvent(DashEventComponents components, bool active) : base(components)
    {
        Active = active;
    }
}

/*
 * Chart event that, when activated, looks up the shared flashbang effect and sets its overlay
 * colour, which the effect keeps until it is reset.
 */
using CloneDash.Game;

namespace CloneDash.MD1_Compat.Game.Events;

public class FlashBangEffectColorChange : ScreenspaceEffectEvent<FlashbangScreenEffect>
{
    private DashEventComponents components;
    private FlashbangColor color;

    public FlashBangEffectColorChange(DashEventComponents components, FlashbangColor color) : base(components, 0)
    {
        this.components = components;
        this.color = color;
    }

    public override void Activate()
    {
        components.Effects.Get<FlashbangScreenEffect>().SetFlashbangColor(color);
    }
}

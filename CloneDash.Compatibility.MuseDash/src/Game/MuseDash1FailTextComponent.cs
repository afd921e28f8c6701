/*
 * Draws the fail text each render through the HUD's UI, doing nothing if that UI is null. Reset
 * has no state to clear.
 */
using CloneDash.Common.Game;
using Nucleus.Types;

namespace CloneDash.Game;

public class MuseDash1FailTextComponent : IRhythmGameComponent, IRhythmGameRenderer
{
    private MuseDash1HudComponent hud;
    public MuseDash1FailTextComponent(MuseDash1HudComponent hud) => this.hud = hud;
    public void Render(FrameState frameState) => hud.UI?.RenderFailText();

    public void Reset()
    {
    }
}

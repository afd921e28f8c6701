/*
 * Hosts a canvas and its overlay canvases in a panel with no border or background. Each paint
 * renders the base canvas and then the overlays in list order, so overlays draw on top, and each
 * think advances all of them with one shared delta.
 */
namespace CloneDash.Compatibility.Unity;

using Nucleus.Common.Input;
using Nucleus.Types;
using Nucleus.UI;

public class UnityCanvasPanel : Panel {

	public UnityCanvasPanel(Element parent, UnityCanvas canvas) : base(parent) {
		this.Canvas = canvas;

		base.BorderSize = 0;
		base.SetPaintBackgroundEnabled(false);
	}

	public UnityCanvas Canvas { get; }
	public List<UnityCanvas> Overlays { get; } = new();

	public Func<float, float, bool>? Clicked;

	public override void Paint(float width, float height) {
		this.Canvas.Render(width, height);

		foreach (var overlay in this.Overlays) {
			overlay.Render(width, height);
		}
	}

	protected override bool MouseRelease(Element self, FrameState state, ButtonCode button) {
		if (button != ButtonCode.L1)
			return true;

		if (this.Clicked == null)
			return true;
			
		var pos = base.GetMousePos();
		return this.Clicked(pos.x, pos.y);
	}

	protected override void OnThink() {
		// Capping the delta at 0.1 means a stalled frame, say 0.5, advances the canvases by only
		// 0.1.
		var delta = Math.Min(this.Level.RealtimeDeltaF, 0.1f);
		this.Canvas.Update(delta);

		foreach (var overlay in this.Overlays) {
			overlay.Update(delta);
		}
	}

}

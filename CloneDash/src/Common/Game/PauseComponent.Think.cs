/*
 * The second half of PauseComponent: the pause action opens and closes the pause menu.
 */
using CloneDash.Game.Input;

using Nucleus.Types;

namespace CloneDash.Common.Game;

public partial class PauseComponent {
	public void Think (FrameState frameState) {
		if (input.State.ClickCount(CommonActions.Pause) > 0)
			TogglePauseMenu();
	}
}

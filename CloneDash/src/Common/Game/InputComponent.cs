using CloneDash.Game.Input;
using Nucleus;
using Nucleus.Engine;
using Nucleus.Types;
using Nucleus.UI;

namespace CloneDash.Common.Game;

public class InputComponent : IRhythmGameThinker {
	public KeyBindSet Binds;

	/// <summary>
	/// Should be set to a function that returns whether game logic should run.
	/// Game inputs are ignored if this returns false.
	/// </summary>
	public Func<bool> CanPoll;

	/// <summary>
	/// Order matters: the first receiver that claims gameplay input wins.
	/// </summary>
	public readonly List<IInputReceiver> Receivers;

	// Preallocated to avoid the garbage collector shenanigans.
	private InputState state;

	/// <summary>
	/// This frame's input, read by the parts that act on it.
	/// </summary>
	public ref readonly InputState State => ref state;

	private Level level;

	public InputComponent (Level level) {
		this.level = level;
		CanPoll = () => true;
		Receivers = [];
	}

	public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Input;

	public void Initialize () {
		Receivers.Add(new BindInput(this));
	}

	public void Poll (FrameState frameState) {
		IInputReceiver gameplayReceiver = null;
		foreach (IInputReceiver receiver in Receivers) {
			if (receiver.ClaimsGameplayInput) {
				gameplayReceiver = receiver;
				break;
			}
		}

		if (gameplayReceiver != null) {
			// The claiming receiver gets full input. The rest may only report Pause, so the game
			// can still be paused.
			gameplayReceiver.Poll(frameState, ref state);
			foreach (IInputReceiver receiver in Receivers) {
				if (ReferenceEquals(receiver, gameplayReceiver)) continue;
				receiver.Poll(frameState, ref state, CommonActions.Pause);
			}
			return;
		}

		Element element = level.RootPanel.GetKeyboardFocusedElement();
		// Game input is read only when no UI element holds keyboard focus, so typing into a text
		// box doesn't trigger actions.
		bool canPollGameInput = !IValidatable.IsValid(ref element);
		if (canPollGameInput) {
			foreach (IInputReceiver receiver in Receivers) {
				receiver.Poll(
					frameState,
					ref state
				);
			}
		}
	}

	public void Reset () {
		state.Reset();
	}

	public void Think (FrameState frameState) {
		// State is cleared before polling, so an action pressed last frame doesn't carry over,
		// even on frames that skip polling.
		Reset();
		if (CanPoll()) Poll(frameState);
	}
}

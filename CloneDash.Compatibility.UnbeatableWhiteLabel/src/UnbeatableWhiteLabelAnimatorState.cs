/*
 * Remembers the last state played on a scene animator, so Play skips a repeat unless restart is
 * set; without an animator, Play does nothing, but Reset still clears State.
 */
using CloneDash.Compatibility.Unity;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public sealed class UnbeatableWhiteLabelAnimatorState(SceneAnimator animator)
{
	public string State { get; private set; }

	public void Play(string state, bool restart = false)
	{
		if (animator is null || (!restart && state == State))
			return;

		State = state;
		animator.Play(state);
	}

	public void Reset()
	{
		State = default;
		animator?.Rebind();
	}
}

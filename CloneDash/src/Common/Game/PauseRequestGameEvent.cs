namespace CloneDash.Common.Game;
/// <summary>
/// Fired by <see cref="PauseComponent"/> before the pause state changes.
/// Set <see cref="Cancel"/> to true to keep the current state.
/// </summary>
public record struct PauseRequestGameEvent (
	bool Paused,
	bool FromMenu,
	bool Cancel = false
) : IGameEvent;

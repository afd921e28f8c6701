/*
 * Game event with a single Hurt flag for observers to read.
 */
namespace CloneDash.Common.Game;
public record struct PlayerDamagedGameEvent(
	bool Hurt
) : IGameEvent;

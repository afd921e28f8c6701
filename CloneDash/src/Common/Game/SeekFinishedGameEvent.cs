/*
 * Game event that carries a single time value as a double.
 */
namespace CloneDash.Common.Game;

public record struct SeekFinishedGameEvent(double Time) : IGameEvent;

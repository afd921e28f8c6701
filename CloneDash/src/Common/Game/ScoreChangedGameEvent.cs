/*
 * Game event that carries a single integer score value.
 */
namespace CloneDash.Common.Game;

public record struct ScoreChangedGameEvent(int Score) : IGameEvent;

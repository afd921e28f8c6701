/*
 * Declares a data-less game event type implementing IGameEvent.
 */
namespace CloneDash.Common.Game;

public record struct UnpauseStartGameEvent : IGameEvent;

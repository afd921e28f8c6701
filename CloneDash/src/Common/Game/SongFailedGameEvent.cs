/*
 * Game event with no payload; its type alone carries the meaning.
 */
namespace CloneDash.Common.Game;

public record struct SongFailedGameEvent : IGameEvent;

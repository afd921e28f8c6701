/*
 * A field-free game event; observers react only to its type being fired.
 */
namespace CloneDash.Common.Game;
public record struct LevelLoadedGameEvent() : IGameEvent;

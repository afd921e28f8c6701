/*
 * Fired when the level's active scene changes, with the scene before and after (either may be
 * none).
 */
using CloneDash.Common.Game;

namespace CloneDash.Scenes;

public record struct SceneChangedGameEvent(IMuseDash1SceneInstance? From, IMuseDash1SceneInstance? To) : IGameEvent;

/*
 * Game event with no data, fired by the fever system when fever mode ends and its gauge is
 * emptied.
 */
namespace CloneDash.Common.Game;

public record struct FeverEndGameEvent : IGameEvent;

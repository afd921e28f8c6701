/*
 * Game event fired when fever mode begins, carrying how long it lasts in seconds.
 */
namespace CloneDash.Common.Game;

public record struct FeverStartGameEvent(double Duration) : IGameEvent;

/*
 * Field-free game event; only its type carries meaning to observers.
 */
namespace CloneDash.Common.Game;
public record struct PlayerDeathGameEvent() : IGameEvent;

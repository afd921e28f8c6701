/*
 * Event that carries a health value for when the player is healed.
 */
namespace CloneDash.Common.Game;

public record struct PlayerHealedGameEvent(float Health) : IGameEvent;

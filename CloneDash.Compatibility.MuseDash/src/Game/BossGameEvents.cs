/*
 * Game events of the boss's actions: coming in, going out, and its far attacks starting, ending
 * and changing, each carrying the action's name.
 */
using CloneDash.Common.Game;

namespace CloneDash.Game;

public record struct BossInGameEvent : IGameEvent;
public record struct BossOutGameEvent : IGameEvent;
public record struct BossAttackStartGameEvent(string Action) : IGameEvent;
public record struct BossAttackEndGameEvent(string Action) : IGameEvent;
public record struct BossAttackChangeGameEvent(string Action) : IGameEvent;

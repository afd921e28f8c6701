/*
 * Game event of a bonus (a heart, a score note) collected on a lane.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;

namespace CloneDash.Game;

public record struct BonusCollectedGameEvent(DashEnemy Note, PathwayId Pathway) : IGameEvent;

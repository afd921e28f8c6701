/*
 * Value-type game event that hands its DashEnemy note to listeners when raised.
 */
using CloneDash.Common.Game;

namespace CloneDash.Game;

public record struct MashStartGameEvent(DashEnemy Note) : IGameEvent;

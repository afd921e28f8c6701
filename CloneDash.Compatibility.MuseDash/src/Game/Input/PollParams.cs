/*
 * Value struct carrying a pathway and two hit counters, copied on assignment.
 */
using CloneDash.Common.Gamemodes.MuseDash;

namespace CloneDash.Game.Input;

public struct PollParams
{
    public PathwayId Pathway;
    public int AmountOfTimesHit;
    public int HitsRemaining;
}

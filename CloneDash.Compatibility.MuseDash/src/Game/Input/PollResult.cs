/*
 * What a poll of a lane found: the note the press would hit, how far from its hit time, and
 * whether that lies in its perfect window.
 */
using CloneDash.Common.Game;

namespace CloneDash.Game.Input;

public readonly record struct PollResult(bool Hit, RhythmNote? HitEntity, double Precision, bool IsPerfect)
{
    public static readonly PollResult Empty = new(false, null, 0, false);

    /// <summary>
    /// timeUntilHit is above 0 before the hit time; the perfect window runs from PrePerfectRange
    /// after it to PostPerfectRange before it.
    /// </summary>
    public static PollResult Create(RhythmNote entity, double timeUntilHit)
        => new(true, entity, timeUntilHit, timeUntilHit >= -entity.PrePerfectRange && timeUntilHit <= entity.PostPerfectRange);

    public EarlyLate EarlyLate => !Hit || IsPerfect ? EarlyLate.None : Precision > 0 ? EarlyLate.Early : EarlyLate.Late;
}

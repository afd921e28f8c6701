/*
 * Enums for hit accuracy, per-enemy outcome and the overall clear grade.
 */
namespace CloneDash.Game.Statistics;

public enum EnemyStatisticsAccuracy
{
    NotApplicable = 0,
    Early = 1,
    Precise = 2,
    Late = 3,
}

public enum EnemyStatisticsState
{
    InPlay = 0,
    Missed = 1,
    Passed = 2,
    Great = 3,
    Perfect = 4,
}

/// <summary>
/// Values are nested bit masks: FullCombo 3 is Cleared 1 plus bit 2, and AllPerfect 7 adds bit 4,
/// so each higher grade contains the lower ones' bits.
/// </summary>
public enum StatisticsImpressiveness
{
    Failed = 0,
    Cleared = 1,
    FullCombo = 3,
    AllPerfect = 7,
}

/*
 * The grade a cleared level earns, from its accuracy.
 */
namespace CloneDash.Game.Statistics;

public enum StatisticsGrade
{
    SSS,
    SS,
    S,
    A,
    B,
    C,
    D,
}

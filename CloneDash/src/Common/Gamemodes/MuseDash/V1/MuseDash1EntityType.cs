/*
 * The kinds of Muse Dash 1 chart enemies, one bit each, so a lookup array can hold a value per kind
 * (EntityTypeLookupArray) and a mask can test several kinds at once.
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1;

[Flags]
public enum MuseDash1EntityType
{
    UNKNOWN = 0,
    /// <summary>An enemy hit once.</summary>
    SINGLE = 1 << 0,
    /// <summary>A ghost: an enemy hit once, seen only as it nears the player.</summary>
    NOTE = 1 << 1,
    /// <summary>An enemy the boss throws.</summary>
    EnemyAttack = 1 << 2,
    /// <summary>A gear on the road, to be avoided.</summary>
    Ground = 1 << 3,
    HpBonus = 1 << 4,
    Triple = 1 << 5,
    ScoreBonus = 1 << 6,
    /// <summary>A sustain, held like a key.</summary>
    Piano = 1 << 7,
    /// <summary>A masher, hit many times.</summary>
    Structure = 1 << 8,
}

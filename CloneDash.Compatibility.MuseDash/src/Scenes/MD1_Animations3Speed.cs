/*
 * Stores up to three spine animation controllers per speed 1 to 3, one per enter direction,
 * indexed by the speed minus one and the direction's integer value.
 */
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Compatibility.MuseDash;

namespace CloneDash.Scenes;

public class MD1_Animations3Speed {
    public readonly MD1_SpineActionControllerData[][] Speeds = [
        new MD1_SpineActionControllerData[3],
        new MD1_SpineActionControllerData[3],
        new MD1_SpineActionControllerData[3],
    ];
    /// <summary>
    /// A missing direction entry falls back to the first slot of the same speed's row; speeds
    /// outside 1 to 3 throw. GetSpeedForEdit returns a ref to the slot itself, so callers can
    /// assign into the table.
    /// </summary>
    public MD1_SpineActionControllerData GetSpeed(int speed, EntityEnterDirection dir = EntityEnterDirection.Normal) => Speeds[speed - 1][(int)dir] ?? Speeds[speed - 1][0];
    public ref MD1_SpineActionControllerData GetSpeedForEdit(int speed, EntityEnterDirection dir = EntityEnterDirection.Normal) => ref Speeds[speed - 1][(int)dir];
}

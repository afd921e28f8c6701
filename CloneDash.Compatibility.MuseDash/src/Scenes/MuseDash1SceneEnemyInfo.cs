/*
 * Builds the asset names of Muse Dash scene enemies, and of the heart and score pickups, from a
 * scene's map index, an enemy code and the enemy's lane, direction and speed. Each enemy name
 * joins the map index as two digits, a two-character enemy code, a two-digit variant number and a
 * suffix built from the pathway or direction text and the speed clamped to 1 to 3. The variant
 * number starts at the speed and adds fixed offsets for air, direction, reversal or second gear,
 * so each combination gets its own number. For example, MapIdx 3 with GetGear(air: true, speed: 2)
 * gives "03", "03", 2+3 = "05" and "_air_nor_2", that is "030305_air_nor_2".
 */
using CloneDash.Common.Gamemodes.MuseDash.V1;
using System.Runtime.CompilerServices;

namespace CloneDash.Scenes;

public static class MuseDash1SceneEnemyInfo {
    public const string CODE_BOSS = "01";
    public const string CODE_SUSTAIN = "02";
    public const string CODE_GEARS = "03";
    public const string CODE_MASHERS = "04";
    public const string CODE_DOUBLES = "05";
    public const string CODE_BOSS1 = "06";
    public const string CODE_BOSS2 = "07";
    public const string CODE_BOSS3 = "08";
    public const string CODE_BOSSGEARS = "09";
    public const string CODE_SMALL = "10";
    public const string CODE_MEDIUM1 = "11";
    public const string CODE_MEDIUM2 = "12";
    public const string CODE_LARGE1 = "13";
    public const string CODE_LARGE2 = "14";
    public const string CODE_HAMMER = "15";
    public const string CODE_RAIDER = "16";
    public const string CODE_GHOST = "17";


    public const string PATHWAY_AIR = "air";
    public const string PATHWAY_GROUND = "road";
    /// <summary>
    /// Air lanes use "air" and ground lanes "road" in every name below.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static string PATHWAY(bool air) => air ? PATHWAY_AIR : PATHWAY_GROUND;
    /// <summary>
    /// Only Normal, Down and Up have a name part; any other value throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static string DIRECTION(EntityEnterDirection dir) => dir switch { EntityEnterDirection.Normal => "nor", EntityEnterDirection.Down => "down", EntityEnterDirection.Up => "up", _ => throw new ArgumentOutOfRangeException() };
    /// <summary>
    /// Clamps only the trailing speed suffix; the two-digit variant number in each name adds the
    /// speed as passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static int SPEED(int speed) => Math.Clamp(speed, 1, 3);

    public static string GetBoss(MuseDash1SceneInfo scene) => $"{scene.MapIdx:00}{CODE_BOSS}_boss";

    public static string GetSustainTop(MuseDash1SceneInfo scene, bool air) => $"{scene.MapIdx:00}{CODE_SUSTAIN}_{PATHWAY(air)}_top";
    public static string GetSustainBody(MuseDash1SceneInfo scene, bool air) => $"{scene.MapIdx:00}{CODE_SUSTAIN}_{PATHWAY(air)}_body";
    public static string GetSustainNoteUp(MuseDash1SceneInfo scene, bool air) => $"{scene.MapIdx:00}{CODE_SUSTAIN}_{PATHWAY(air)}_note_up";
    public static string GetSustainNoteDown(MuseDash1SceneInfo scene, bool air) => $"{scene.MapIdx:00}{CODE_SUSTAIN}_{PATHWAY(air)}_note_down";
    public static string GetGear(MuseDash1SceneInfo scene, bool air, int speed) => $"{scene.MapIdx:00}{CODE_GEARS}{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
    /// <summary>
    /// Mashers have no air variant; Down adds 3 instead, so Down at speed 1 gives variant "04" with
    /// suffix "_down_1".
    /// </summary>
    public static string GetMasher(MuseDash1SceneInfo scene, EntityEnterDirection direction, int speed) => $"{scene.MapIdx:00}{CODE_MASHERS}{speed + (direction == EntityEnterDirection.Down ? 3 : 0):00}_{DIRECTION(direction)}_{SPEED(speed)}";
    public static string GetDouble(MuseDash1SceneInfo scene, bool air, int speed) => $"{scene.MapIdx:00}{CODE_DOUBLES}{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
    public static string GetBoss1(MuseDash1SceneInfo scene, bool air, int speed) => $"{scene.MapIdx:00}{CODE_BOSS1}{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
    public static string GetBoss2(MuseDash1SceneInfo scene, bool air, int speed) => $"{scene.MapIdx:00}{CODE_BOSS2}{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
    public static string GetBoss3(MuseDash1SceneInfo scene, bool air, int speed) => $"{scene.MapIdx:00}{CODE_BOSS3}{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
    /// <summary>
    /// The second gear adds 6 and air adds 3, so a second air gear at speed 1 gives 1+6+3 = "10"
    /// and "_air_2_nor_1".
    /// </summary>
    public static string GetBossGear(MuseDash1SceneInfo scene, bool air, int speed, bool second) => $"{scene.MapIdx:00}{CODE_BOSSGEARS}{speed + (second ? 6 : 0) + (air ? 3 : 0):00}_{PATHWAY(air)}_{(second ? 2 : 1)}_nor_{SPEED(speed)}";
    /// <summary>
    /// Direction offsets are Normal 0, Up 6 and Down 12, plus 3 for air, so Down in the air at
    /// speed 1 gives variant 1+12+3 = "16" with "_air_down_1". Medium1 and Medium2 use the same
    /// scheme.
    /// </summary>
    public static string GetSmall(MuseDash1SceneInfo scene, bool air, EntityEnterDirection dir, int speed) => $"{scene.MapIdx:00}{CODE_SMALL}{speed + dir switch { EntityEnterDirection.Normal => 0, EntityEnterDirection.Down => 12, EntityEnterDirection.Up => 6, _ => throw new ArgumentOutOfRangeException() } + (air ? 3 : 0):00}_{PATHWAY(air)}_{DIRECTION(dir)}_{SPEED(speed)}";
    public static string GetMedium1(MuseDash1SceneInfo scene, bool air, EntityEnterDirection dir, int speed) => $"{scene.MapIdx:00}{CODE_MEDIUM1}{speed + dir switch { EntityEnterDirection.Normal => 0, EntityEnterDirection.Down => 12, EntityEnterDirection.Up => 6, _ => throw new ArgumentOutOfRangeException() } + (air ? 3 : 0):00}_{PATHWAY(air)}_{DIRECTION(dir)}_{SPEED(speed)}";
    public static string GetMedium2(MuseDash1SceneInfo scene, bool air, EntityEnterDirection dir, int speed) => $"{scene.MapIdx:00}{CODE_MEDIUM2}{speed + dir switch { EntityEnterDirection.Normal => 0, EntityEnterDirection.Down => 12, EntityEnterDirection.Up => 6, _ => throw new ArgumentOutOfRangeException() } + (air ? 3 : 0):00}_{PATHWAY(air)}_{DIRECTION(dir)}_{SPEED(speed)}";
    public static string GetLarge1(MuseDash1SceneInfo scene, bool air, int speed) => $"{scene.MapIdx:00}{CODE_LARGE1}{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
    public static string GetLarge2(MuseDash1SceneInfo scene, bool air, int speed) => $"{scene.MapIdx:00}{CODE_LARGE2}{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
    /// <summary>
    /// Reversal adds 6 and flips the direction text: hammers read "down" normally and "up"
    /// reversed, while raiders below are the other way round.
    /// </summary>
    public static string GetHammer(MuseDash1SceneInfo scene, bool air, int speed, bool reversed) => $"{scene.MapIdx:00}{CODE_HAMMER}{speed + (reversed ? 6 : 0) + (air ? 3 : 0):00}_{PATHWAY(air)}_{(reversed ? "up" : "down")}_{SPEED(speed)}";
    public static string GetRaider(MuseDash1SceneInfo scene, bool air, int speed, bool reversed) => $"{scene.MapIdx:00}{CODE_RAIDER}{speed + (reversed ? 6 : 0) + (air ? 3 : 0):00}_{PATHWAY(air)}_{(reversed ? "down" : "up")}_{SPEED(speed)}";
    public static string GetGhost(MuseDash1SceneInfo scene, bool air, int speed) => $"{scene.MapIdx:00}{CODE_GHOST}{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";

    /// <summary>
    /// Heart and score names take no scene, so they start with a fixed "00" prefix in place of a
    /// map index.
    /// </summary>
    internal static string GetHeart(bool air, int speed) => $"0002{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
    internal static string GetScore(bool air, int speed) => $"0003{speed + (air ? 3 : 0):00}_{PATHWAY(air)}_nor_{SPEED(speed)}";
}

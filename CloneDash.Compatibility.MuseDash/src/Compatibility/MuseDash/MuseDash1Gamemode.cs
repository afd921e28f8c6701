/*
 * Declares a callback that receives a chart cover, plus enums for chart note kinds and difficulty
 * levels.
 */
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;

namespace CloneDash.Compatibility.MuseDash
{
    public delegate void ChartCoverAvailableToMainThreadFn(MD1_SongCover cover);

    /// <summary>
    /// Values are explicit and contiguous from 0 to 17, so a raw uint above 17 still casts without
    /// error but matches no named member.
    /// </summary>
    public enum NoteType : uint
    {
        None = 0,
        Monster = 1,
        Block = 2,
        Press = 3,
        Hide = 4,

        Boss = 5,
        Hp = 6,

        Music = 7,
        Mul = 8,
        SceneChange = 9,
        AutoOn = 10,
        AutoOff = 11,
        DisappearOn = 12,
        DisappearOff = 13,
        DisappearBossOn = 14,
        DisappearBossOff = 15,
        SceneHideOn = 16,
        SceneHideOff = 17,
    }
    public enum MuseDashDifficulty
    {
        /// <summary>
        /// Unknown is the zero value, so an unset difficulty reads as Unknown.
        /// </summary>
        Unknown,
        Easy,
        Hard,
        Master,
        Supreme,
        Touhou,
    }
}

/*
 * The kinds of chart events a Muse Dash 1 chart holds; DashEvent.CreateFromType makes each one's
 * event.
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public enum EventType
{
    BossAction,
    /// <summary>A boss action on a masher: the boss is mashed.</summary>
    BossMasher,
    BossHide,
    BossShow,
    AutoPlayOn,
    AutoPlayOff,
    NotesHide,
    NotesShow,
    BackgroundHide,
    BackgroundShow,
    SepiaOn,
    SepiaOff,
    ChromaticAberrationOn,
    ChromaticAberrationOff,
    MosaicOn,
    MosaicOff,
    ScanlinesOn,
    ScanlinesOff,
    FilmGrainOn,
    FilmGrainOff,
    VignetteOn,
    VignetteOff,
    InvertedVignetteOn,
    InvertedVignetteOff,
    ScreenScrollUp,
    ScreenScrollDown,
    ScreenScrollOff,
    TVStaticOn,
    TVStaticOff,
    FlashbangStart,
    FlashbangHigh,
    FlashbangEnd,
    /// <summary>The flashbang's colour, White to Yellow in the order of FlashbangColor.</summary>
    FlashbangWhite,
    FlashbangBlack,
    FlashbangRed,
    FlashbangGreen,
    FlashbangBlue,
    FlashbangCyan,
    FlashbangMagenta,
    FlashbangYellow,
    FocusLinesWhite,
    FocusLinesBlack,
    FocusLinesOff,
    NoteFreezeOn,
    NoteFreezeOff,
    BackgroundFreezeOn,
    BackgroundFreezeOff,
}

/*
 * Holds the sound names a Muse Dash scene uses, one nullable field per game event plus sixteen
 * numbered hit sounds. Default fills every event with its common name and then generates the
 * hit-sound names. The + operator layers a scene's overrides onto a base set, field by field.
 */
using CloneDash.Settings;
using Nucleus.Common.Audio;
using Nucleus.Scenes.SceneElements;
using Nucleus.UI.Utility;
using Nucleus.Util;

namespace CloneDash.Scenes;

public struct MuseDash1SceneSounds {
    public string? Begin;
    public string? Fever;
    public string? Unpause;
    public string? FullCombo;
    public string? Block;
    public string? Crystal;
    public string? FailBgm;
    public string? Forte2;
    public string? Forte3;
    public string? Ghost;
    public string? Hp;
    public string? Jump;
    public string? Mezzo1;
    public string? Mezzo3;
    public string? Piano2;
    public string? PressIdle;
    public string? PressTop;
    public string? Score;
    public string? VictoryBgm;
    /// <summary>
    /// Sixteen hit-sound names, set by AutoGenHitSounds rather than one by one.
    /// </summary>
    public InlineArray16<string> HitSounds;

    /// <summary>
    /// AutoGenHitSounds runs on the initializer's copy and returns it, so Default ends up with both
    /// the event names and the hit sounds.
    /// </summary>
    public static readonly MuseDash1SceneSounds Default = new MuseDash1SceneSounds() {
        Begin = "sfx_readygo",
        Fever = "char_common_fever",
        Unpause = "sfx_pause321",
        FullCombo = "sfx_full_combo",
        PressIdle = "sfx_press",
        PressTop = "sfx_press_top",
        Block = "sfx_block",
        Crystal = "sfx_crystal",
        FailBgm = "sfx_fail_bgm",
        Forte2 = "sfx_forte_2",
        Forte3 = "sfx_forte_3",
        Ghost = "sfx_mezzo_3",
        Hp = "sfx_hp",
        Jump = "sfx_jump",
        Mezzo1 = "sfx_mezzo_1",
        Mezzo3 = "sfx_mezzo_3",
        Piano2 = "sfx_piano_2",
        Score = "sfx_score",
        VictoryBgm = "sfx_victory_bgm",
    }.AutoGenHitSounds();

    /// <summary>
    /// Names each slot after its index in three digits, so slot 7 gets "hitsound_007". The struct
    /// is changed in place and a copy is returned, which lets the call be chained onto an
    /// initializer.
    /// </summary>
    public MuseDash1SceneSounds AutoGenHitSounds() {
        for (int i = 0; i < ((Span<string>)HitSounds).Length; i++) {
            HitSounds[i] = $"hitsound_{i:000}";
        }
        return this;
    }

    /// <summary>
    /// Each non-null field of b replaces a's, and null fields keep a's value. a arrives by value,
    /// so the caller's left operand is left unchanged. HitSounds is not merged and always comes
    /// from a.
    /// </summary>
    public static MuseDash1SceneSounds operator +(MuseDash1SceneSounds a, MuseDash1SceneSounds b) {
        if (b.Begin != null) a.Begin = b.Begin;
        if (b.Fever != null) a.Fever = b.Fever;
        if (b.Unpause != null) a.Unpause = b.Unpause;
        if (b.FullCombo != null) a.FullCombo = b.FullCombo;
        if (b.Block != null) a.Block = b.Block;
        if (b.Crystal != null) a.Crystal = b.Crystal;
        if (b.FailBgm != null) a.FailBgm = b.FailBgm;
        if (b.Forte2 != null) a.Forte2 = b.Forte2;
        if (b.Forte3 != null) a.Forte3 = b.Forte3;
        if (b.Ghost != null) a.Ghost = b.Ghost;
        if (b.Hp != null) a.Hp = b.Hp;
        if (b.Jump != null) a.Jump = b.Jump;
        if (b.Mezzo1 != null) a.Mezzo1 = b.Mezzo1;
        if (b.Mezzo3 != null) a.Mezzo3 = b.Mezzo3;
        if (b.Piano2 != null) a.Piano2 = b.Piano2;
        if (b.PressIdle != null) a.PressIdle = b.PressIdle;
        if (b.PressTop != null) a.PressTop = b.PressTop;
        if (b.Score != null) a.Score = b.Score;
        if (b.VictoryBgm != null) a.VictoryBgm = b.VictoryBgm;
        return a;
    }
}

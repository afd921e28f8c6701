/*
 * The numbers and switches a Muse Dash 1 level plays by. A level starts from the defaults; the
 * character, then the elfin change them before the rules read them. The modifiers see a snapshot
 * of the game as a value passes through them.
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1;

public struct MuseDash1GameplayQuirks()
{
    public enum Judgement
    {
        Accurate,
    }

    public record struct GameSnapshot(int Difficulty, int CurrentCombo, int CurrentScore, bool InFever, float Health,
        float MaxHealth, Judgement Judgement, int EntityBlood, MuseDash1EntityType EntityType, bool EntityWarning);

    public delegate void ValueModifier(ref GameSnapshot snapshot, ref double value);

    /// <summary>Percent of the notes judged, from their counts.</summary>
    public delegate double AccuracyFn(int perfects, int greats, int passes, int misses);

    /// <summary>
    /// A perfect, a passed avoid note and a collected bonus count whole, a great half.
    /// </summary>
    public static double DefaultAccuracy(int perfects, int greats, int passes, int misses) {
        int total = perfects + greats + passes + misses;
        return total == 0 ? 100 : (perfects + greats * 0.5 + passes) * 100.0 / total;
    }

    public int MissComboForgiveness = 0;
    public float MaxHP = 250;
    public double IFrameLength = 1.25;
    public double HealthBonusGranted = 1, HealthBonusThreshold = 0;
    public int HealthBonusTimes = 0;
    public double DyingSeconds = 0;

    public float MaxFever = 120;
    public double FeverDuration = 6;
    public double PostFeverDismissalTime = 0;

    public AccuracyFn AccuracyFunction = DefaultAccuracy;
    public EntityTypeLookupArray<double> ScoreMultipliers = EntityTypeLookupArray.Create(1d);
    public ValueModifier? FeverModifier, ScoreModifier, DamageModifier;

    public bool BreaksAvoids, InvincibleInFever, ConsumeFeverBeforeHealth, PlayableAfterDeath, AutoHoldsSustains;
    public bool BloodGivesIFrame;
    public float PerfectHpRevive, MusicNoteAddHp;

    // Elfin skills
    public int MissToGreat;
    public bool HoldMissToGreat, RhythmElfin, NeonEgg;
    /// <summary>Below ReviveDeadline health, heals ReviveHeal every ReviveTick for ReviveDuration seconds.</summary>
    public float ReviveDeadline, ReviveHeal;
    public double ReviveDuration, ReviveTick, ReviveIFrame;

    public const string ELFIN_UID_PREFIX = "elfin/musedash1/";

    /// <summary>
    /// Sets the skill of the elfin with the given unique ID ("elfin/musedash1/" and its prefab);
    /// elfins without a skill of play leave the quirks as they are.
    /// </summary>
    public static void ApplyElfinQuirks(ReadOnlySpan<char> uid, ref MuseDash1GameplayQuirks quirks) {
        if (!uid.StartsWith(ELFIN_UID_PREFIX))
            return;

        switch (uid[ELFIN_UID_PREFIX.Length..]) {
            case "elfin_carrot_robot": quirks.MissToGreat = 5; break;
            case "elfin_doctor": quirks.RhythmElfin = true; break;
            case "elfin_egg": quirks.NeonEgg = true; break;
            case "elfin_lin": quirks.HoldMissToGreat = true; break;
            case "elfin_devil":
                quirks.PerfectHpRevive = 1;
                quirks.MusicNoteAddHp = 1;
                break;
            case "elfin_fan_robot":
                quirks.ReviveDeadline = 40;
                quirks.ReviveDuration = 3;
                quirks.ReviveTick = 0.5;
                quirks.ReviveHeal = 10;
                quirks.ReviveIFrame = 3;
                break;
        }
    }

    /// <summary>
    /// Applies the player's gameplay mods over the character's and elfin's quirks. The game names no
    /// mods, so the quirks stay as they are.
    /// </summary>
    public static void ApplyMods(ref MuseDash1GameplayQuirks quirks) { }
}

/*
 * Runs the partner elfin's skills for a song from three game events subscribed in the constructor,
 * from per-frame Think, and from public note methods for hits, misses and great upgrades. Think
 * shows the elfin once the clock allows it, steps the after-death emoji overlays, and ticks the
 * revive heal. Skill switches are read from the rules component's quirks through a ref. Load takes
 * a snapshot of them and Reset writes it back, because hatching the Neon Egg rewrites them in
 * place. Per-song counters such as upgrades left, the revive flag and the rhythm shield last until
 * Reset.
 */
using System;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Elfins;
using CloneDash.Game.Entities;
using CloneDash.Game.Logic;
using Nucleus.Types;

namespace CloneDash.Game;

/// <summary>
/// MD1's partner elfins: each drives its own model timeline, revives the player before
/// death, and hatches the Neon Egg at Fever.
/// </summary>
public class MuseDash1ElfinComponent : IRhythmGameComponent, IRhythmGameThinker
{
    public const float AIR_EFFECT_Y = 1.3f;
    public const float BETAGO_FIRST_EMOJI = 3.332f;
    public const float BETAGO_EMOJI = 4.116f;
    public const float BETAGO_LONG_EMOJI = 4.746f;
    public const float DOCTOR_EFFECT_X = -5.4f;
    public const float DOCTOR_EFFECT_Y = 1.7f;
    public const float GROUND_EFFECT_Y = -0.85f;
    public const string HP_EFFECT = "fx_hp_ground";
    public const float LANE_EFFECT_Y = 0.94f;
    public const int RHYTHM_HITS = 6;
    public const float RHYTHM_HEAL = 2f;
    private const int BETAGO_EMOJIS = 4;
    private const string NEON_EGG_R6 = "elfin_r6";

    private static readonly string[] NeonEggForms = ["elfin_r6", "elfin_saya", "elfin_lin"];

    private readonly ContentSlot<MuseDash1ElfinInstance> slot;
    private readonly Conductor conductor;
    private readonly GameEventManager events;
    private readonly HealthComponent health;
    private readonly PathwaysComponent pathways;
    private readonly MuseDash1RulesComponent rules;
    private readonly ISustainManager sustains;
    private int emoji;
    private string? hatchedForm;
    private bool linActive;
    private MuseDash1GameplayQuirks loadedQuirks;
    private int missToGreatLeft;                   // miss-to-great upgrades left this song
    private double nextReviveTick;
    private int reviveTicksLeft;
    private bool reviveUsed;                       // once per song
    private bool rhythmBuff;                       // pending shield
    private int rhythmCounter;                     // hits counted toward the shield
    private double emojiAt = double.MaxValue;

    public MuseDash1ElfinComponent(
        ContentSlot<MuseDash1ElfinInstance> slot,
        Conductor conductor,
        GameEventManager events,
        HealthComponent health,
        PathwaysComponent pathways,
        MuseDash1RulesComponent rules,
        ISustainManager sustains)
    {
        this.slot = slot;
        this.conductor = conductor;
        this.events = events;
        this.health = health;
        this.pathways = pathways;
        this.rules = rules;
        this.sustains = sustains;
        events.Listen<FeverStartGameEvent>(Hatch);
        events.Listen<PlayerDeathGameEvent>(KeepPlaying);
        events.Listen<SustainStateChangedGameEvent>(CountSustain);
    }

    public MuseDash1ElfinInstance? Elfin => slot.Value;
    /// <summary>
    /// Returns the rules component's field by reference, so assignments through it, including in
    /// Reset and Hatch, change the rules for every reader.
    /// </summary>
    private ref MuseDash1GameplayQuirks Quirks => ref rules.Quirks; // hatching rewrites these

    public void Prepare() => Elfin?.Prepare();

    /// <summary>Restart and seek: the quirks as loaded, and every skill unused again; hiding the
    /// elfin puts back the model a hatch swapped in, and it appears again as at the start.</summary>
    public void Reset()
    {
        // Writing the Load snapshot back through the ref undoes any ApplyElfinQuirks changes a
        // hatch made.
        Quirks = loadedQuirks;
        missToGreatLeft = Quirks.MissToGreat;
        hatchedForm = null;
        linActive = reviveUsed = rhythmBuff = false;
        reviveTicksLeft = rhythmCounter = emoji = 0;
        emojiAt = double.MaxValue;
        Elfin?.Hide();
    }

    public void Load()
    {
        Elfin?.Initialize();
        // The snapshot is taken before any fever can hatch the egg, so it holds the unhatched
        // quirks.
        loadedQuirks = Quirks;
        missToGreatLeft = Quirks.MissToGreat;
    }

    public void Think(FrameState frameState)
    {
        if (Elfin == null) return;
        // The elfin appears once the conductor time plus the pre-start time reaches 2.5.
        if (conductor.Time + conductor.PreStartTime >= 2.5)
            Elfin.Appear();
        ThinkEmoji();
        ThinkRevive();
    }

    public void CountHit(DashEnemy note, int combo)
    {
        if (!Quirks.RhythmElfin) return;
        if (rhythmBuff)
        {
            // SustainBeam and Masher leave the shield waiting for a real hit.
            if (note is SustainBeam or Masher) return;
            rhythmBuff = false;
            rhythmCounter = 0;
            // Consuming the shield heals 2, resets the counter and plays the skill. The lane
            // effect goes above or below depending on whether the note is air-side.
            health.Heal(2);
            Elfin?.PlayAnimation("skill");
            events.Fire(new ElfinSkillGameEvent(HP_EFFECT, null,
                IsAir(note) ? +LANE_EFFECT_Y : -LANE_EFFECT_Y));
            events.Fire(new ElfinSkillGameEvent("elfin_doctor_fx_skill", DOCTOR_EFFECT_X, DOCTOR_EFFECT_Y));
            return;
        }
        // For example, a hit with a combo of 4 followed by one with a combo of 2 reaches 6 and
        // arms the shield. The next qualifying hit consumes it.
        rhythmCounter += combo; // every note of a multi-note hit counts
        if (rhythmCounter >= RHYTHM_HITS)
            rhythmBuff = true;
    }

    /// <summary>The hatched Neon Egg's on-hit effect.</summary>
    public void Hurt(DashEnemy note)
    {
        if (hatchedForm == "elfin_r6")
            events.Fire(new ElfinSkillGameEvent("elfin_r6_fx_skill", null,
                IsAir(note) ? +LANE_EFFECT_Y : -LANE_EFFECT_Y));
    }

    public bool TrySaveMiss(DashEnemy note)
    {
        // SustainBeam, Masher and Ground notes are never saved.
        if (rhythmBuff && note is not SustainBeam and not Masher && note.Type != MuseDash1EntityType.Ground)
        {
            // A pending shield saves the miss without clearing rhythmBuff, so the shield stays up
            // until CountHit consumes it.
            return true;
        }
        if (missToGreatLeft > 0 && note is not SustainBeam and not Masher
            && note.Type != MuseDash1EntityType.Ground)
        {
            // Each save uses one of the upgrades copied from Quirks.MissToGreat. Load and Reset
            // refill the count.
            missToGreatLeft--;
            var air = IsAir(note);
            // A double-hit note whose partner still lives also fires the effect at the partner's lane.
            if (note is DoubleHitEnemy { Partner: { Dead: false } tail })
            {
                Elfin?.PlayAnimation("skill_double");
                events.Fire(new ElfinSkillGameEvent("elfin_carrot_robot_fx_skill", null,
                    IsAir(tail) ? AIR_EFFECT_Y : GROUND_EFFECT_Y));
            }
            else
                Elfin?.PlayAnimation(air ? "skill_air" : "skill_ground");
            events.Fire(new ElfinSkillGameEvent("elfin_carrot_robot_fx_skill", null,
                air ? AIR_EFFECT_Y : GROUND_EFFECT_Y));
            return true;
        }
        // The end animation plays only when a miss is checked while no sustain is live, not at the
        // moment the sustains finish.
        if (Quirks.HoldMissToGreat)
        {
            // saves only while any sustain is live, and ends once they all resolve
            if (sustains.ActiveSustains() == 0)
            {
                if (linActive)
                {
                    linActive = false;
                    Elfin?.PlayAnimation("skill_end");
                }
                return false;
            }
            if (note is not SustainBeam and not Masher && note.Type != MuseDash1EntityType.Ground)
            {
                if (!linActive)
                {
                    linActive = true;
                    Elfin?.PlayAnimation("skill_start", "skill_loop");
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True only while a shield is pending and the note is Triple, Piano or Structure. It does not
    /// use up the shield.
    /// </summary>
    public bool TryUpgradeGreat(DashEnemy note)
        => rhythmBuff && note.Type is MuseDash1EntityType.Triple or MuseDash1EntityType.Piano or MuseDash1EntityType.Structure;

    /// <summary>Hatches the Neon Egg into a random form as a FEVER opens.</summary>
    private void Hatch(ref FeverStartGameEvent ev)
    {
        if (!Quirks.NeonEgg || hatchedForm != null) return;
        // Picks one of the three forms with equal chance. The hatchedForm guard limits hatching to
        // once until Reset.
        var form = hatchedForm = NeonEggForms[Random.Shared.Next(NeonEggForms.Length)];
        // Builds the elfin path by putting the form after the prefix, for example
        // elfin/musedash1/elfin_saya. ApplyElfinQuirks then rewrites the shared quirks from that
        // path.
        var imported = new Span<char>(new char[form.Length + "elfin/musedash1/".Length]);
        "elfin/musedash1/".CopyTo(imported.Slice(0, "elfin/musedash1/".Length));
        form.CopyTo(imported.Slice("elfin/musedash1/".Length));
        MuseDash1GameplayQuirks.ApplyElfinQuirks(imported, ref this.Quirks);
        Elfin?.SwapModel(form);
        events.Fire(new ElfinSkillGameEvent("elfin_egg_fx_skill"));
    }

    private bool IsAir(DashEnemy note)
        => pathways.Layout.IsAirSide(pathways.PrimaryPathway(note.Pathway));

    private void CountSustain(ref SustainStateChangedGameEvent ev)
    {
        // a completed or held sustain counts as one hit
        if (ev.Completed || ev.Sustain.HeldState) CountHit(ev.Sustain, 1);
    }

    private void KeepPlaying(ref PlayerDeathGameEvent ev)
    {
        // "Playable After Death" keeps the elfin on its die animation with random emoji overlays
        if (!Quirks.PlayableAfterDeath || Elfin?.HasAnimation("normal_die") != true) return;
        // Elfin is known to be non-null here, because HasAnimation returned true.
        Elfin.PlayAnimation("normal_die", "die_standby");
        emoji = 1;
        emojiAt = conductor.Time + BETAGO_FIRST_EMOJI;
    }

    private void ThinkEmoji()
    {
        if (conductor.Time < emojiAt) return;
        // The first overlay comes 3.332 after death. After that the interval is 4.116, except
        // after overlay 3, when it is 4.746. Overlays cycle 1, 2, 3, 4, 1, and Reset stops them by
        // pushing emojiAt to MaxValue.
        emojiAt = conductor.Time + (emoji == 3 ? BETAGO_LONG_EMOJI : BETAGO_EMOJI);
        Elfin?.PlayOverlay($"die_random_0{emoji}");
        emoji = emoji % BETAGO_EMOJIS + 1;
    }

    private void ThinkRevive()
    {
        // No revive is started or ticked while the player is dead.
        if (health.Dead) return;
        var time = conductor.Time;
        if (Quirks.ReviveDeadline > 0 && !reviveUsed
            && health.Value < Quirks.ReviveDeadline)
        {
            reviveUsed = true;
            // For example, a duration of 3 with a tick of 0.5 gives 6 heals. The first heal lands
            // on the next multiple of the tick, so a time of 10.2 gives 10.5.
            reviveTicksLeft = (int)Math.Round(Quirks.ReviveDuration / Quirks.ReviveTick);
            nextReviveTick = Math.Ceiling(time / Quirks.ReviveTick) * Quirks.ReviveTick;
            health.SetIFrameTime(Quirks.ReviveIFrame);
            events.Fire(new ElfinSkillGameEvent("elfin_fan_robot_fx_skill"));
            events.Fire(new ElfinSkillGameEvent("elfin_fan_robot_fx_role_skill"));
        }
        // A slow frame pays out every tick it skipped, one heal per tick, until the scheduled
        // count runs out.
        while (reviveTicksLeft > 0 && time >= nextReviveTick)
        {
            health.Heal(Quirks.ReviveHeal);
            reviveTicksLeft--;
            nextReviveTick += Quirks.ReviveTick;
        }
    }
}

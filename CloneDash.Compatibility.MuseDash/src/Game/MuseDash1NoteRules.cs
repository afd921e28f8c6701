/*
 * Applies the combo, fever, health and score consequences of note outcomes for the MuseDash 1
 * rules. Kill adds combo and fever and may heal on perfects. Reward turns health pickups into
 * healing, or into a flat score when HP is already full. Punish breaks the combo. Damage routes
 * through the rules and tells the elfin only when HP actually dropped.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game.Entities;
using CloneDash.Scenes;

namespace CloneDash.Game;

public class MuseDash1NoteRules(
    ComboComponent combo,
    MuseDash1ElfinComponent elfin,
    HealthComponent health,
    MuseDash1HudComponent hud,
    MashComponent mash,
    MuseDash1RulesComponent rules,
    MuseDash1ScenesComponent scenes
) : INoteRules<DashEnemy> {
    private readonly ComboComponent combo = combo;
    private readonly MuseDash1ElfinComponent elfin = elfin;
    private readonly HealthComponent health = health;
    private readonly MuseDash1HudComponent hud = hud;
    private readonly MashComponent mash = mash;
    private readonly MuseDash1RulesComponent rules = rules;
    private readonly MuseDash1ScenesComponent scenes = scenes;

    /// <summary>
    /// Flat score awarded in place of healing when a health pickup arrives at full HP.
    /// </summary>
    public const int FULL_HEALTH_SCORE = 300;

    /// <summary>
    /// While mashing, no note can affect the player.
    /// </summary>
    public bool CanAffectPlayer(DashEnemy note) {
        return !mash.InMashState;
    }

    public void Damage(DashEnemy note) {
        // HP is compared before and after, so damage that leaves HP unchanged does not trigger the
        // elfin's hurt reaction.
        var healthBeforeDamage = health.Value;

        rules.Damage(note.DamageTaken, note);

        if (health.Value < healthBeforeDamage) {
            elfin.Hurt(note);
        }
    }

    public void Kill(DashEnemy note) {
        if (note.DeathAddsToCombo) {
            combo.Add();
            // A double-hit note with a partner counts as two hits for the elfin.
            elfin.CountHit(
                note,
                note is DoubleHitEnemy { Partner: not null }
                    ? 2
                    : 1
            );
        }

        // Health notes give fever only when HP is already full; every other note always gives
        // fever.
        if (note is not Health || HealthFull()) {
            rules.AddFever(
                CDUtils.DetermineFever(
                    note.FeverGiven,
                    note.KilledPerfect
                ),
                note,
                note.JudgedTime
            );
        }

        // Perfect kills heal by the quirk amount, except on bonus entities.
        if (rules.Quirks.PerfectHpRevive > 0 && note.KilledPerfect && note is not DashBonusEntity) {
            health.Heal(rules.Quirks.PerfectHpRevive);
        }
    }

    public void Punish(DashEnemy note) {
        combo.Break();
    }

    public void Reward(DashEnemy note) {
        if (note is Score && rules.Quirks.MusicNoteAddHp > 0) {
            health.Heal(rules.Quirks.MusicNoteAddHp);
        }

        if (note is Health) {
            if (rules.Quirks.BloodGivesIFrame) {
                health.SetIFrameTime();
            }

            if (HealthFull()) {
                GiveFullHealthScore(note, note);
            }
            else {
                health.Heal(note.HealthGiven);
                hud.UI?.CreateHealthText(note.HealthGiven, note.Pathway);
            }
        }

        if (note.Blood) {
            if (rules.Quirks.BloodGivesIFrame) {
                health.SetIFrameTime();
            }

            // Fullness is checked before the fixed 80-point heal. At 250 of 250 HP, the heal still
            // runs but 300 score is awarded with no responsible note, and no health text is shown.
            var full = HealthFull();

            health.Heal(80);

            if (full) {
                GiveFullHealthScore(note, null);
            }
            else {
                hud.UI?.CreateHealthText(80, note.Pathway);
            }

            scenes.GetActiveScene()?.PlaySound(SceneSound.GetHpBonus);
        }
    }

    private void GiveFullHealthScore(DashEnemy note, DashEnemy? responsible) {
        rules.AddScore(FULL_HEALTH_SCORE, responsible);

        hud.UI?.CreateScoreText(FULL_HEALTH_SCORE, note.Pathway);
    }

    private bool HealthFull() {
        return health.Value >= health.Max;
    }
}

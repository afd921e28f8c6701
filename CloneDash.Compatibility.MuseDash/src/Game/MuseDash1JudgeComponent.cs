/*
 * Judges the player's presses and the passage of time against the notes the enemy manager last
 * marked visible. Poll finds the first visible interactive note on a pathway whose time until hit
 * lies within its great window, and records it in LastPollResult. Think runs in the Judge phase.
 * It first calls HitLogic for every layout pathway, from the last index to the first. It then
 * sweeps the visible entities to miss overdue notes, auto-collect free bonuses and resolve contact
 * with avoidable obstacles. EnterHitState and ExitHitState bracket the InHit flag.
 */
using CloneDash.Common;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game.Entities;
using CloneDash.Game.Input;
using CloneDash.Game.Logic;
using Nucleus;
using Nucleus.Types;

namespace CloneDash.Game;

public partial class MuseDash1JudgeComponent : IRhythmGameThinker {
    private GameEventManager events;

    private RhythmGameLevel level;

    /// <summary>
    /// Set by Poll and by SaveMiss; it holds PollResult.Empty when the last poll matched nothing.
    /// </summary>
    public PollResult LastPollResult;

    private readonly MuseDash1CharacterComponent Character;
    private readonly MuseDash1ChartComponent Chart;
    private readonly Conductor Conductor;
    private readonly MuseDash1ElfinComponent Elfin;
    private readonly FeverComponent Fever;
    private readonly HitsoundComponent Hitsounds;
    private readonly InputComponent Input;
    private readonly MashComponent Mash;
    private readonly PathwaysComponent Pathways;
    private readonly MuseDash1RulesComponent Rules;
    private readonly ISustainManager Sustains;
    private PathwayId LastAttackPathway;
    private double LastAttackTime;

    /// <summary>
    /// Looked up from the level on first use through ??= and reused afterwards.
    /// </summary>
    private AutoPlayer? autoPlayer;

    public MuseDash1JudgeComponent(
        MuseDash1CharacterComponent character,
        MuseDash1ChartComponent chart,
        Conductor conductor,
        MuseDash1ElfinComponent elfin,
        GameEventManager events,
        FeverComponent fever,
        HitsoundComponent hitsounds,
        InputComponent input,
        RhythmGameLevel level,
        MashComponent mash,
        PathwaysComponent pathways,
        MuseDash1RulesComponent rules,
        ISustainManager sustains
    ) {
        this.events = events;
        this.level = level;

        LastPollResult = PollResult.Empty;
        Character = character;
        Chart = chart;
        Conductor = conductor;
        Elfin = elfin;
        Fever = fever;
        Hitsounds = hitsounds;
        Input = input;
        Mash = mash;
        Pathways = pathways;
        Rules = rules;
        Sustains = sustains;
    }

    public bool InHit { get; private set; }

    public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Judge;

    public bool SuppressHitMessages { get; set; }

    /// <summary>
    /// A pathway that is currently sustaining a hold can never take a new hit.
    /// </summary>
    public bool CanHit(PathwayId pathway) {
        if (Sustains.IsSustaining(pathway)) {
            return false;
        }

        // Don't allow the player to hit notes anywhere they can't reach.
        if (Pathways.Layout.IsAirSide(pathway)
            && Character.InAir
        ) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each entry into the hit state also re-enables hit messages.
    /// </summary>
    public void EnterHitState() {
        InHit = true;
        SuppressHitMessages = false;
    }

    public void ExitHitState() {
        InHit = false;
    }

    /// <summary>
    /// With autoplay off, the judged time is the conductor's current time. With autoplay on, it is
    /// the note's own judgement hit time, so autoplay timing is recorded as exact.
    /// </summary>
    private double GetJudgedTime(DashEnemy entity) {
        if (!(
            autoPlayer
            ??= level.Component<AutoPlayer>()
        ).Enabled) {
            return Conductor.Time;
        }

        return entity.GetJudgementHitTime();
    }

    /// <summary>
    /// Turns a would-be miss into a great hit on the primary pathway. The offset sits halfway
    /// across the combined early ranges: with PrePerfectRange 0.05 and PreGreatRange 0.13 it is
    /// -0.09. No hit event fires while seeking.
    /// </summary>
    private void SaveMiss(DashEnemy entity) {
        var pathway = Pathways.PrimaryPathway(entity.Pathway);
        double timeOffset = -(entity.PrePerfectRange + entity.PreGreatRange) / 2f;

        LastPollResult = PollResult.Create(entity, timeOffset);

        entity.WasHitPerfect = false;
        entity.JudgedTime = GetJudgedTime(entity);
        entity.Hit(pathway, timeOffset);

        if (!level.IsSeeking) {
            events.Fire(
                new NoteHitGameEvent(entity, pathway, false, LastPollResult.Precision, Fever.InFever, EarlyLate.None)
            );
        }
    }

    public PollResult Poll(in PollParams parms) {
        var lastVisible = Chart.EnemyManager.GetLastVisible();

        // Returns the first match in the enumeration order of the visible list, not necessarily
        // the closest note.
        foreach (var entity in lastVisible) {
            if (!entity.Interactive) {
                continue;
            }

            if (entity.Dead) {
                continue;
            }

            var interactivity = entity.Interactivity;

            if (interactivity
                is not EntityInteractivity.Press and not EntityInteractivity.HoldCritEffect
            ) {
                continue;
            }

            // For hold-crit beams, a beam that is already held is skipped so it cannot be pressed
            // again.
            if (interactivity == EntityInteractivity.HoldCritEffect
                ? (entity as SustainBeam)!.HeldState
                : entity.Dead
            ) {
                continue;
            }

            if (!entity.Pathway.Contains(parms.Pathway)) {
                continue;
            }

            var time = entity.GetJudgementTimeUntilHit();

            // Autoplay presses a due note at its own hit time, however long the frame was.
            if (time < 0 && (autoPlayer ??= level.Component<AutoPlayer>()).Enabled) {
                time = 0;
            }

            // Accepts a note only while its time until hit lies between -PreGreatRange and
            // PostGreatRange. With ranges of 0.13 and 0.1, a time of -0.05 matches and 0.2 does
            // not.
            var earlyGreat = -entity.PreGreatRange;
            var lateGreat = entity.PostGreatRange;

            _ = entity.PrePerfectRange;
            _ = entity.PostPerfectRange;

            if (!NMath.InRange(time, earlyGreat, lateGreat)) {
                continue;
            }

            LastPollResult = PollResult.Create(entity, time);

            return LastPollResult;
        }

        LastPollResult = PollResult.Empty;

        return LastPollResult;
    }

    public void Think(FrameState frameState) {
        var lastVisible = Chart.EnemyManager.GetLastVisible();

        // Pathways are processed from the highest layout index down to index 0.
        for (var i = Pathways.Layout.Count - 1; i >= 0; i--) {
            var pathway = Pathways.Layout.PathwayAt(i);

            HitLogic(pathway);
        }

        foreach (var entity in lastVisible) {
            var time = entity.GetJudgementTimeUntilHit();

            switch (entity.Interactivity) {
                case EntityInteractivity.Press:
                case EntityInteractivity.HoldCritEffect:
                    // Only notes whose time has passed below -PreGreatRange are treated as
                    // overdue. With PreGreatRange 0.13, a time of -0.2 is overdue and -0.1 is not.
                    if (entity.Dead || time >= -entity.PreGreatRange) {
                        continue;
                    }

                    // Beams still being held and mashers that already took a hit are never counted
                    // as misses.
                    if (entity is SustainBeam { HeldState: true }) {
                        continue;
                    }

                    if (entity is Masher { Hits: > 0 }) {
                        continue;
                    }

                    // When the elfin saves the miss, the note becomes a great hit. A living
                    // double-hit partner is saved together with it.
                    if (Elfin.TrySaveMiss(entity)) {
                        SaveMiss(entity);

                        if (entity is not DoubleHitEnemy { Partner: { Dead: false } doublePartner }) {
                            continue;
                        }

                        SaveMiss(doublePartner);

                        continue;
                    }

                    // Unlike SaveMiss, the missed event here fires even while seeking.
                    entity.Miss();

                    events.Fire(
                        new NoteMissedGameEvent(entity)
                    );

                    continue;

                case EntityInteractivity.Free: {
                    // Free bonuses are collected automatically from -PreGreatRange up to their hit
                    // time.
                    if (!NMath.InRange(time, -entity.PreGreatRange, 0)) {
                        continue;
                    }

                    var primaryPathway = Character.CharacterPathways;
                    var bonusPrimaryPathway = Pathways.PrimaryPathway(entity.Pathway);

                    // Since && binds tighter than ||, the bonus is skipped when it was already
                    // hit. It is also skipped when the character occupies a single pathway and is
                    // neither on the bonus's pathway nor near its primary one.
                    if (primaryPathway.Count < 2
                        && !Character.IsCharacterOn(entity.Pathway)
                        && !Character.IsCharacterNear(bonusPrimaryPathway)
                        || entity.Hits != 0
                    ) {
                        continue;
                    }

                    entity.JudgedTime = GetJudgedTime(entity);

                    entity.Hit(bonusPrimaryPathway);

                    if (!level.IsSeeking) {
                        events.Fire(
                            new BonusCollectedGameEvent(entity, bonusPrimaryPathway)
                        );
                    }

                    // Any type other than an HP bonus plays the score-bonus sound.
                    Hitsounds.Play(
                        entity.Type switch {
                            MuseDash1EntityType.HpBonus => SceneSound.GetHpBonus,
                            MuseDash1EntityType.ScoreBonus => SceneSound.GetScoreBonus,
                            _ => SceneSound.GetScoreBonus
                        }
                    );
                    continue;
                }

                // Only avoidable obstacles fall through to the contact checks below; every other
                // interactivity is skipped.
                case EntityInteractivity.Avoid:
                    break;

                default:
                    continue;
            }

            // An obstacle on a pathway with an active sustain is left alone.
            if (Sustains.IsSustaining(Pathways.Layout.Clamp(entity.Pathway))) {
                continue;
            }

            var isStillHoldable = false;

            var didMiss = time < -entity.PreGreatRange;

            // Contact counts once time has passed -PrePerfectRange but not -PreGreatRange, with
            // the character on the obstacle's pathway and no reward already given. Under
            // BreaksAvoids rules the obstacle is hit once instead of damaging the player.
            if (Character.IsCharacterOn(entity.Pathway)
                && time < -entity.PrePerfectRange
                && !didMiss
                && !entity.DidRewardPlayer
            ) {
                if (Rules.BreaksAvoids()) {
                    if (entity.Hits == 0) {
                        entity.Hit(Pathways.PrimaryPathway(entity.Pathway));
                    }

                    isStillHoldable = true;
                }
                else {
                    entity.DamagePlayer();
                }
            }

            // Obstacles that leave the window without having damaged the player are passed.
            if (!isStillHoldable && didMiss && !entity.DidDamagePlayer) {
                entity.Pass();
            }
        }

        level.AddDebugString(
            "HoldingTopPathwaySustain",
            Sustains.GetSustainsActiveCount(Pathways.JumpPathway)
        );

        level.AddDebugString(
            "HoldingBottomPathwaySustain",
            Sustains.GetSustainsActiveCount(Pathways.GroundPathway)
        );
    }
}

/*
 * Picks animation clips for the Beat and Quaver actors on each think, using the player's state,
 * its last-frame records and the judge. Think derives a time step from the conductor clock, finds
 * both scene animators once, then runs UpdateBeat and UpdateQuaver. UpdateBeat gives a miss window
 * priority, then hold intros, idle, attacks and jumps, cycling clip lists through attackVariation
 * and jumpVariation. UpdateQuaver only replays the assist's published animation when its version
 * changes.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using CloneDash.Unbeatable.Internal;
using Nucleus.Types;
using System;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;
public class UnbeatableWhiteLabelPlayerVisualsComponent : IRhythmGameComponent, IRhythmGameThinker
{
    /// <summary>
    /// Indexed by attackVariation modulo length, so successive attacks cycle through the clips.
    /// </summary>
    private static readonly string[] HitAttacks = ["BeatCombatAttack05", "BeatCombatAttack01", "BeatCombatAttack02", "BeatCombatAttack03", "BeatCombatAttack08", "BeatCombatAttack09", "BeatCombatAttack10"];
    private static readonly string[] HurtAnimations = ["BeatCombatHurt01", "BeatCombatHurt02", "BeatCombatHurt03"];
    private static readonly string[] SwingAttacks = ["BeatCombatAttack01", "BeatCombatAttack02", "BeatCombatAttack03", "BeatCombatAttack04", "BeatCombatAttack05", "BeatCombatAttack06", "BeatCombatAttack07"];
    private readonly Conductor conductor;
    private readonly UnbeatableWhiteLabelJudgeComponent judge;
    private readonly UnbeatableWhiteLabelPlayerComponent player;
    private readonly UnbeatableWhiteLabelStageComponent stage;
    /// <summary>
    /// Seconds after the judge's last miss during which Beat shows a hurt clip.
    /// </summary>
    private const double HURT_TIME = 0.1;
    /// <summary>
    /// Seconds Beat must stay Standing before the idle clip plays again.
    /// </summary>
    private const double IDLE_RESET_TIME = 0.25;
    /// <summary>
    /// Conductor time at which the intro clip plays.
    /// </summary>
    private const double INTRO_TIME = -1.0;
    private int attackVariation;
    private UnbeatableWhiteLabelAnimatorState? beat;
    private bool holdingLow;
    private bool holdingTop;
    private bool hurt;
    private double idleResetTimer;
    private bool introIdle;
    private int jumpVariation;
    private double lastTime;
    private UnbeatableWhiteLabelAnimatorState? quaver;
    private int quaverAnimationVersion;
    public UnbeatableWhiteLabelPlayerVisualsComponent
    (
        Conductor conductor,
        UnbeatableWhiteLabelJudgeComponent judge,
        UnbeatableWhiteLabelPlayerComponent player,
        UnbeatableWhiteLabelStageComponent stage
    )
    {
        this.conductor = conductor;
        this.judge = judge;
        this.player = player;
        this.stage = stage;

        introIdle = true;
        // NaN marks that no think has run yet, so the first step's deltaTime is 0.
        lastTime = double.NaN;
    }
    public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.PostComposite;
    public void Reset()
    {
        attackVariation = 0;
        beat?.Reset();
        holdingLow = false;
        holdingTop = false;
        hurt = false;
        idleResetTimer = 0;
        introIdle = true;
        jumpVariation = 0;
        lastTime = double.NaN;
        quaver?.Reset();
        quaverAnimationVersion = 0;
    }
    public void Think(FrameState frameState)
    {
        double time = conductor.Time;
        // Math.Max keeps the step at 0 if the clock moves backwards.
        double deltaTime = double.IsNaN(lastTime) ? 0 : Math.Max(0, time - lastTime);
        lastTime = time;
        // The lookup runs only while the field is null. Reset keeps the existing states, so it
        // happens on the first think only.
        beat ??= new UnbeatableWhiteLabelAnimatorState(UnbeatableWhiteLabelStageComponent.Find(stage.Player, "Beat")?.GetComponent<SceneAnimator>());
        quaver ??= new UnbeatableWhiteLabelAnimatorState(UnbeatableWhiteLabelStageComponent.Find(stage.Assist, "Quaver")?.GetComponent<SceneAnimator>());
        UpdateBeat(beat, time, deltaTime);
        UpdateQuaver(quaver);
    }
    private void UpdateBeat(UnbeatableWhiteLabelAnimatorState beat, double time, double deltaTime)
    {
        UnbeatableWhiteLabelPlayerState state = player.State;
        // True while the player is in either hold state; later checks use it to block the jump,
        // land and hurt clips.
        bool wasHolding = state is UnbeatableWhiteLabelPlayerState.HoldingTop or UnbeatableWhiteLabelPlayerState.HoldingLow;
        // Clearing these latches when a hold ends lets the next hold play its intro again.
        if (holdingLow && state != UnbeatableWhiteLabelPlayerState.HoldingLow)
        {
            holdingLow = false;
        }
        if (holdingTop && state != UnbeatableWhiteLabelPlayerState.HoldingTop)
        {
            holdingTop = false;
        }
        // For example, Position 5.05 with LastMissTime 5.0 gives 0.05 < 0.1, so Beat is hurt. The
        // first frame after the window skips the move logic and only advances attackVariation.
        if ((judge.Position - judge.LastMissTime) < HURT_TIME)
        {
            hurt = true;
        }

        else if (hurt)
        {
            attackVariation++;
            hurt = false;
        }
        else
        {
            // Any non-Standing state ends the intro idle and rearms the idle countdown to 0.25 s.
            if (state != UnbeatableWhiteLabelPlayerState.Standing)
            {
                introIdle = false;
                idleResetTimer = IDLE_RESET_TIME;
            }
            if (state == UnbeatableWhiteLabelPlayerState.HoldingTop)
            {
                if (!holdingTop)
                {
                    beat.Play("BeatCombatAirBlockIntro", false);
                    holdingTop = true;
                }
            }

            else if (state == UnbeatableWhiteLabelPlayerState.HoldingLow)
            {
                if (!holdingLow)
                {
                    beat.Play("BeatCombatGroundBlockIntro", false);
                    holdingLow = true;
                }
            }

            else
            {
                // After the intro, Standing counts the idle timer down and plays the idle clip
                // once the timer is at or below 0.
                if (state == UnbeatableWhiteLabelPlayerState.Standing && !introIdle)
                {
                    if (idleResetTimer <= 0)
                    {
                        beat.Play("BeatCombatIdle01", false);
                    }

                    else
                    {
                        idleResetTimer -= deltaTime;
                    }
                }
                // A Top hit last frame, or a hold that ended between the last two EndFrames, plays
                // the next hit clip.
                if (player.DidHitLastFrame(UnbeatableWhiteLabelPathways.Top) || (player.FrameWasHeld && !player.FrameHeldAny))
                {
                    beat.Play(HitAttacks[attackVariation % HitAttacks.Length], false);
                    attackVariation++;
                }

                else if (judge.PressedLow)
                {
                    // A Low press that brings Beat down from another lane alternates Attack04 and
                    // Attack02 by parity.
                    if (player.Height == UnbeatableWhiteLabelPathways.Low && player.FramePreviousHeight != UnbeatableWhiteLabelPathways.Low)
                    {
                        if (attackVariation % 2 == 0)
                        {
                            beat.Play("BeatCombatAttack04", false);
                            // Steps past the SwingAttacks slot that holds the clip just played.
                            // For example, 10 is even and 10 % 7 = 3, the index of Attack04, so
                            // the value moves to 11 and the next swing is Attack05.
                            if (attackVariation % 7 == 3)
                            {
                                attackVariation++;
                            }
                        }

                        else
                        {
                            beat.Play("BeatCombatAttack02", false);
                            // In the same way, SwingAttacks[1] is Attack02.
                            if (attackVariation % 7 == 1)
                            {
                                attackVariation++;
                            }
                        }
                    }

                    else
                    {
                        beat.Play(SwingAttacks[attackVariation % SwingAttacks.Length], false);
                        attackVariation++;
                    }
                }
            }
            if (!wasHolding)
            {
                // True when Beat is at Low now but was on another lane as of the earlier EndFrame.
                bool fall = player.Height == UnbeatableWhiteLabelPathways.Low && player.FramePreviousHeight != UnbeatableWhiteLabelPathways.Low;
                if
                (
                    state == UnbeatableWhiteLabelPlayerState.Airborne && player.Height != UnbeatableWhiteLabelPathways.Low
                    && player.FramePreviousHeight == UnbeatableWhiteLabelPathways.Low && !player.DidHitLastFrame(UnbeatableWhiteLabelPathways.Top)
                )
                {
                    // The up and land clips both pick 01 or 02 by jumpVariation parity. The value
                    // advances only on landing, so a jump's up and land clips match.
                    beat.Play(jumpVariation % 2 == 0 ? "BeatCombatJump01Up" : "BeatCombatJump02Up", false);
                }
                if (!judge.PressedLow && fall)
                {
                    beat.Play(jumpVariation % 2 == 0 ? "BeatCombatJump01Land" : "BeatCombatJump02Land", false);
                    jumpVariation++;
                }
            }
        }
        // Played after the branches above, on every frame of the hurt window unless Beat is
        // holding.
        if (hurt && !wasHolding)
        {
            beat.Play(HurtAnimations[attackVariation % HurtAnimations.Length], false);
        }
        // Plays once, when time reaches -1 while introIdle is still set. A non-Standing state
        // before then clears introIdle, and the intro is skipped.
        if (introIdle && time >= INTRO_TIME)
        {
            introIdle = false;
            beat.Play("BeatCombatIntro", false);
        }
    }
    private void UpdateQuaver(UnbeatableWhiteLabelAnimatorState quaver)
    {
        UnbeatableWhiteLabelAssist assist = player.Quaver;
        // A null animation returns without recording the version, so it plays once a non-null
        // animation appears under that version. After Reset sets the version to 0, the current
        // animation replays if its version is not 0.
        if (assist.AnimationVersion == quaverAnimationVersion || assist.Animation == null)
        {
            return;
        }

        quaver.Play(assist.Animation, true);
        quaverAnimationVersion = assist.AnimationVersion;
    }
}

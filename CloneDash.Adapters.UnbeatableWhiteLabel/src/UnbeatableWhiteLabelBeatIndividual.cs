/*
 * Animates one character over a shared model by turning game animation requests into named clips
 * and timing them against the conductor's clock. The isQuaver flag picks between two roles. The
 * Beat role plays Beat clips, and Update moves it through timed changes: jump to fall, air block
 * to ground block, and back to running. The Quaver role plays Quaver clips, skips Update, and is
 * not drawn once Alpha reaches zero. PlayAnimation routes to PlayBeat or PlayQuaver, which call
 * Play to store the clip, its duration, flags and start time; the timing queries compare
 * conductor.Time with that start.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CloneDash.Compatibility.UnbeatableWhiteLabel;
using CloneDash.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Compatibility.Unity;

namespace CloneDash.Adapters.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelBeatIndividual : IMuseDash1CharacterIndividual
{
    private const string AIR_BLOCK = "BeatCombatAirBlockIntro";
    private const string AIR_BLOCK_LOOP = "BeatCombatAirBlockLoop";
    private const string FALL = "BeatCombatJump01Down";
    private const string GROUND_BLOCK = "BeatCombatGroundBlockIntro";
    private const string GROUND_BLOCK_LOOP = "BeatCombatGroundBlockLoop";
    private const string JUMP = "BeatCombatJump01Up";
    private const string QUAVER_BLOCK = "QuaverCombatAirBlockLoop";
    private const string QUAVER_IDLE = "QuaverCombatIdle01";
    private const string RUN = "BeatCombatRun01";

    /// <summary>
    /// Next cycles through these arrays with one attackVariation counter shared by all of them, so
    /// switching between air and ground attacks also moves the other sequence along.
    /// </summary>
    private static readonly string[] AirAttacks = ["BeatCombatAttack05", "BeatCombatAttack08", "BeatCombatAttack09", "BeatCombatAttack10"];
    private static readonly string[] GroundAttacks = ["BeatCombatAttack01", "BeatCombatAttack02", "BeatCombatAttack03", "BeatCombatAttack04", "BeatCombatAttack06", "BeatCombatAttack07"];
    private static readonly string[] Hurts = ["BeatCombatHurt01", "BeatCombatHurt02", "BeatCombatHurt03"];
    private static readonly string[] QuaverAttacks = ["QuaverCombatAttack01", "QuaverCombatAttack02"];
    /// <summary>
    /// Asked whether the character should block in the air. Block requests use it to pick the
    /// starting clip, and Update uses it while holding to switch sides.
    /// </summary>
    private readonly Func<bool> holdingAir;
    private readonly bool isQuaver;
    private readonly UnbeatableWhiteLabelBeatModel model;
    private readonly Conductor conductor;
    /// <summary>
    /// air, duration, holding and returnToRun are all set together by Play; state stays null until
    /// Play or Reset runs, and Update does nothing while it is null.
    /// </summary>
    private bool air;
    private int attackVariation;
    private double duration;
    private bool holding;
    private bool returnToRun;
    private Nucleus.Types.Vector2F position;
    private float scale;
    private string? state;

    public UnbeatableWhiteLabelBeatIndividual(Conductor conductor, UnbeatableWhiteLabelBeatModel model, bool isQuaver, Func<bool> holdingAir)
    {
        this.conductor = conductor;
        this.model = model;
        this.isQuaver = isQuaver;
        this.holdingAir = holdingAir;
        Alpha = 1f;
        // An infinitely old start time makes elapsed time infinite, so IsInAir is false and
        // GetTimeToAnimationEnd is 0 before anything plays.
        LastAnimationTime = double.NegativeInfinity;
    }

    public float Alpha { get; set; }

    public double LastAnimationTime { get; private set; }

    public float? GetAnimatedHeight()
    {
        return null;
    }

    public double GetAnimationDuration()
    {
        return duration;
    }

    public double GetTimeToAnimationEnd()
    {
        // Example: with a duration of 0.5 started at 10.0, at time 10.2 this returns 0.3; after
        // 10.5 it stays 0.
        return Math.Max(0d, duration - (conductor.Time - LastAnimationTime));
    }

    public bool IsInAir()
    {
        // Air clips count as airborne only while their timed duration runs, so a JUMP_DURATION
        // clip keeps the character in the air for 0.5 seconds.
        return air && conductor.Time - LastAnimationTime < duration;
    }

    public void PlayAnimation(CharacterAnimationType type)
    {
        if (isQuaver)
        {
            PlayQuaver(type);
        }
        else
        {
            PlayBeat(type);
        }
    }

    public void Render()
    {
        // Alpha is driven by the owning character's fade, so a fully faded Quaver skips drawing.
        if (isQuaver && Alpha <= 0f)
        {
            return;
        }

        if (isQuaver)
        {
            // Only the X scale is kept, multiplied by SCALE; a scale of 1 draws at 225.
            model.RenderQuaver(position, scale * UnbeatableWhiteLabelBeatMuseDash1Character.SCALE, false, Alpha);
        }
        else
        {
            model.RenderBeat(position, scale * UnbeatableWhiteLabelBeatMuseDash1Character.SCALE);
        }
    }

    public void Reset()
    {
        attackVariation = 0;
        LastAnimationTime = double.NegativeInfinity;
        if (isQuaver)
        {
            // Quaver sets its state directly rather than through Play, so LastAnimationTime stays
            // at negative infinity and it starts invisible.
            Alpha = 0f;
            state = QUAVER_IDLE;
            duration = 0d;
            model.PlayQuaver(QUAVER_IDLE);
        }
        else
        {
            // Running has no hold and no return-to-run, so it loops until another request arrives.
            Play(RUN, 0d, false, false, false);
        }
    }

    public void SetPos(Nucleus.Types.Vector2F vector2F)
    {
        position = vector2F;
    }

    public void SetScale(Nucleus.Types.Vector2F value)
    {
        scale = value.X;
    }

    public void Update()
    {
        if (isQuaver || state is null)
        {
            return;
        }

        double time = conductor.Time - LastAnimationTime;

        // Only the clip switches to FALL. Swap leaves LastAnimationTime and duration alone, so the
        // fall uses the rest of the jump's timing.
        if (state is JUMP && time >= Length(JUMP))
        {
            Swap(FALL);
        }

        if (holding)
        {
            // The block side follows the air state only while a hold is active. Intro clips jump
            // straight to the other side's loop clip.
            bool airborne = holdingAir();
            if (airborne && state is GROUND_BLOCK or GROUND_BLOCK_LOOP)
            {
                Swap(AIR_BLOCK_LOOP);
            }
            else if (!airborne && state is AIR_BLOCK or AIR_BLOCK_LOOP)
            {
                Swap(GROUND_BLOCK_LOOP);
            }
        }

        // Holding clips set returnToRun to false, so this only fires for finished attacks, jumps,
        // hurts and falls.
        if (returnToRun && !holding && time >= duration)
        {
            Play(RUN, 0d, false, false, false);
        }
    }

    private string Next(string[] clips)
    {
        // Post-increment then modulo. Example: with the counter at 7 and six ground attacks, index
        // 1 is chosen and the counter becomes 8.
        return clips[attackVariation++ % clips.Length];
    }

    private double Length(string clip)
    {
        // A missing animator gives a length of 0.
        return isQuaver ? model.QuaverAnimator?.GetStateLength(clip) ?? 0f : model.BeatAnimator?.GetStateLength(clip) ?? 0f;
    }

    private void Play(string clip, double length, bool inAir, bool hold, bool thenRun)
    {
        state = clip;
        air = inAir;
        holding = hold;
        returnToRun = thenRun;
        // Zero or negative means use the clip's own length. Example: Play(RUN, 0d, …) takes RUN's
        // state length, while a jump passes 0.5 explicitly.
        duration = length > 0d ? length : Length(clip);
        LastAnimationTime = conductor.Time;

        if (isQuaver)
        {
            model.PlayQuaver(clip);
        }
        else
        {
            model.PlayBeat(clip);
        }
    }

    private void PlayBeat(CharacterAnimationType type)
    {
        // Types not listed here leave the current clip playing unchanged.
        switch (type)
        {
            case CharacterAnimationType.AirAcknowledge:
            case CharacterAnimationType.AirWin:
                Play(RUN, 0d, false, false, false);
                break;
            case CharacterAnimationType.AirJump:
                // The jump uses the fixed jump length rather than the clip's own, so IsInAir and
                // the later switch to run line up with the game's jump timing.
                Play(JUMP, UnbeatableWhiteLabelBeatMuseDash1Character.JUMP_DURATION, true, false, true);
                break;
            case CharacterAnimationType.AirNote:
            case CharacterAnimationType.AirNoteHold:
            case CharacterAnimationType.HoldUp:
            case CharacterAnimationType.AirStartHold:
                Play(Next(AirAttacks), UnbeatableWhiteLabelBeatMuseDash1Character.JUMP_DURATION, true, false, true);
                break;
            case CharacterAnimationType.LandStartHold:
            case CharacterAnimationType.LaneNote:
            case CharacterAnimationType.LaneNoteHold:
            case CharacterAnimationType.LanePress:
                Play(Next(GroundAttacks), 0d, false, false, true);
                break;
            case CharacterAnimationType.Hit:
            case CharacterAnimationType.Hurt:
            case CharacterAnimationType.HurtLoop:
                Play(Next(Hurts), 0d, false, false, true);
                break;
            case CharacterAnimationType.Die:
                // Death reuses the last hurt clip and does not return to running.
                Play(Hurts[^1], 0d, false, false, false);
                break;
            case CharacterAnimationType.AirLoop:
            case CharacterAnimationType.EndAirHold:
            case CharacterAnimationType.RectangleHeavyHold:
            case CharacterAnimationType.RectangleHold:
            case CharacterAnimationType.RefightHold:
                // These holds always start with the air block but are not flagged as in air.
                // Update may then move them to the ground loop.
                Play(AIR_BLOCK, 0d, false, true, false);
                break;
            case CharacterAnimationType.Block:
            case CharacterAnimationType.BlockHold:
            case CharacterAnimationType.EndHold:
                // The side is chosen from the sustain state at the moment the hold starts.
                Play(holdingAir() ? AIR_BLOCK : GROUND_BLOCK, 0d, false, true, false);
                break;
            case CharacterAnimationType.PressLoop:
            case CharacterAnimationType.RectanglePress:
            case CharacterAnimationType.TotalVictory:
                Play(GROUND_BLOCK, 0d, false, true, false);
                break;
            case CharacterAnimationType.Transition:
                Play(FALL, 0d, false, false, true);
                break;
        }
    }

    private void PlayQuaver(CharacterAnimationType type)
    {
        switch (type)
        {
            case CharacterAnimationType.PressLoop:
            case CharacterAnimationType.BlockHold:
            case CharacterAnimationType.EndAirHold:
            case CharacterAnimationType.EndHold:
            case CharacterAnimationType.RectangleHold:
                Play(QUAVER_BLOCK, 0d, false, true, false);
                break;
            case CharacterAnimationType.AirJump:
            case CharacterAnimationType.AirNote:
            case CharacterAnimationType.AirNoteHold:
            case CharacterAnimationType.AirStartHold:
                Play(Next(QuaverAttacks), UnbeatableWhiteLabelBeatMuseDash1Character.JUMP_DURATION, true, false, false);
                break;
            // None is ignored, so the current Quaver clip keeps playing.
            case CharacterAnimationType.None:
                break;
            default:
                // Any other request plays a ground-length Quaver attack. Quaver never returns to
                // idle; the owner fades it out instead.
                Play(Next(QuaverAttacks), 0d, false, false, false);
                break;
        }
    }

    private void Swap(string clip)
    {
        // Changes only the visible clip. Start time, duration and the air, hold and run flags stay
        // as they were, and it always drives the Beat animator.
        state = clip;
        model.PlayBeat(clip);
    }
}

/*
 * Turns judge input into moves for two actors, Beat and Quaver, and keeps per-frame records that
 * the visuals read. BeginFrame moves Beat to a lane from the judge's presses, and MarkHit records
 * the lanes hit during the frame. CheckAttack then turns presses into attacks, jumps, wide attacks
 * or holds, pairing Top and Low presses that fall within TWIN_LENIENCY seconds through a shared
 * twin timer. UpdateFrame counts that timer down before updating both actors. EndFrame copies the
 * frame's hits, held state and height into the Frame* properties and clears the live hit set.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Unbeatable.Internal;
using System.Collections.Generic;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;
public class UnbeatableWhiteLabelPlayerComponent : IRhythmGameComponent
{
    /// <summary>
    /// Hits marked before the most recent EndFrame, read through DidHitLastFrame.
    /// </summary>
    private readonly HashSet<PathwayId> FrameHitPathways = new HashSet<PathwayId>();
    /// <summary>
    /// Lanes hit since the last EndFrame. CheckAttack consults this set, so a hit must be marked
    /// before the press is checked in the same frame.
    /// </summary>
    private readonly HashSet<PathwayId> HitPathways = new HashSet<PathwayId>();
    /// <summary>
    /// Chooses which lane CheckAttack tests first; it flips each time a twin hold is completed.
    /// </summary>
    private bool LowAttackFirst = true;
    /// <summary>
    /// Window in seconds for the second press of a twin pair.
    /// </summary>
    private const float TWIN_LENIENCY = 0.05f;
    private PathwayId TwinPathway;

    private UnbeatableWhiteLabelTwinKind TwinKind;
    /// <summary>
    /// Seconds left for the pending half of a twin. -1 means nothing is pending, and every check
    /// tests for a value above 0.
    /// </summary>
    private float TwinTimer = -1f;
    public UnbeatableWhiteLabelBeat Beat { get; } = new UnbeatableWhiteLabelBeat();
    public bool CameraCentered { get; set; }
    public bool FrameHeldAny { get; private set; }
    /// <summary>
    /// After EndFrame this holds Beat's height as of the EndFrame before it, one frame behind
    /// PreviousHeight.
    /// </summary>
    public PathwayId FramePreviousHeight { get; private set; } = UnbeatableWhiteLabelPathways.Low;
    /// <summary>
    /// Lags FrameHeldAny by one EndFrame, so true here with FrameHeldAny false means a hold ended
    /// between the last two EndFrames.
    /// </summary>
    public bool FrameWasHeld { get; private set; }
    public UnbeatableWhiteLabelHoldNote HeldNote => Beat.HeldNote;
    public PathwayId Height => Beat.Height;
    public UnbeatableWhiteLabelAssist Quaver { get; } = new UnbeatableWhiteLabelAssist();
    public PathwayId PreviousHeight { get; private set; } = UnbeatableWhiteLabelPathways.Low;
    public UnbeatableWhiteLabelHoldNote SecondHeldNote => Quaver.HeldNote;
    public CloneDash.Unbeatable.Internal.Side Side => Beat.Side;
    public UnbeatableWhiteLabelPlayerState State => Beat.State;
    /// <summary>
    /// Low wins when both are pressed; with no press, Beat's height stays as it was.
    /// </summary>
    public void BeginFrame(UnbeatableWhiteLabelJudgeComponent judge)
    {
        if (judge.PressedLow)
        {
            Beat.Height = UnbeatableWhiteLabelPathways.Low;
        }

        else if (judge.PressedTop)
        {
            Beat.Height = UnbeatableWhiteLabelPathways.Top;
        }
    }
    public void ChangeSide(CloneDash.Unbeatable.Internal.Side side)
    {
        Beat.ChangeSide(side);
        Quaver.ChangeSide(side);
    }
    public bool DidHitAt(PathwayId pathway) => HitPathways.Contains(pathway);
    public bool DidHitLastFrame(PathwayId pathway) => FrameHitPathways.Contains(pathway);
    /// <summary>
    /// The old PreviousHeight and FrameHeldAny must be copied out before they are overwritten
    /// below.
    /// </summary>
    public void EndFrame()
    {
        FrameHitPathways.Clear();
        FrameHitPathways.UnionWith(HitPathways);
        FramePreviousHeight = PreviousHeight;
        FrameWasHeld = FrameHeldAny;
        FrameHeldAny = Beat.HeldAny;
        PreviousHeight = Beat.Height;
        HitPathways.Clear();
    }
    public void MarkHit(PathwayId pathway) => HitPathways.Add(pathway);
    public void Reset()
    {
        FrameHitPathways.Clear();
        HitPathways.Clear();
        LowAttackFirst = true;
        ResetTwinTimer();
        Beat.Reset(1f);
        CameraCentered = false;
        FrameHeldAny = false;
        FramePreviousHeight = UnbeatableWhiteLabelPathways.Low;
        FrameWasHeld = false;
        PreviousHeight = UnbeatableWhiteLabelPathways.Low;
        Quaver.Reset(0f);
    }
    /// <summary>
    /// The first hold goes to Beat. While Beat already holds, a new note goes to Quaver and
    /// replaces any note Quaver held.
    /// </summary>
    public void StartHold(UnbeatableWhiteLabelHoldNote note)
    {
        if (!Beat.HeldAny)
        {
            Beat.HeldNote = note;
        }

        else
        {
            Quaver.HeldNote = note;
        }
    }
    /// <summary>
    /// Releases only the actor holding this exact note; a note neither actor holds is ignored.
    /// </summary>
    public void StopHold(UnbeatableWhiteLabelHoldNote note)
    {
        if (Beat.HeldAny && Beat.HeldNote == note)
        {
            Beat.HeldNote = null;
        }

        else if (Quaver.HeldAny && Quaver.HeldNote == note)
        {
            Quaver.HeldNote = null;
        }
    }
    public void UpdateFrame(UnbeatableWhiteLabelJudgeComponent judge, float deltaTime)
    {
        // When the window runs out with no partner press, the single pending action is carried
        // out: a lone Twin press jumps on Top or attacks on Low, and a lone Hold press holds its
        // lane. With deltaTime 0.016, a 0.05 s timer expires on the fourth frame (0.034, 0.018,
        // 0.002, then -0.014).
        if (TwinTimer > 0f)
        {
            TwinTimer -= deltaTime;
            if (TwinTimer <= 0f)
            {
                if (TwinKind == UnbeatableWhiteLabelTwinKind.Twin)
                {
                    if (TwinPathway == UnbeatableWhiteLabelPathways.Top)
                    {
                        Beat.Jump();
                    }

                    else if (TwinPathway == UnbeatableWhiteLabelPathways.Low)
                    {
                        Beat.Attack();
                    }
                }

                else if (TwinKind == UnbeatableWhiteLabelTwinKind.Hold)
                {
                    Beat.Hold(TwinPathway, false);
                }

                ResetTwinTimer();
            }
        }
        Beat.Update(this, judge, deltaTime);
        Quaver.Update(deltaTime);
        Beat.UpdateMotion(deltaTime);
        Quaver.UpdateMotion(deltaTime);
    }
    /// <summary>
    /// Both lanes are always checked. The first check to see a twin press starts the timer, and the
    /// second, if its lane was also pressed, completes the pair at once. For example, with Twin
    /// upcoming and both lanes pressed, Low sets the timer to (Low, Twin), then Top finds it and
    /// calls AttackWide.
    /// </summary>
    internal void CheckAttack(UnbeatableWhiteLabelJudgeComponent judge, bool allowEmptyAttack, bool allowEmptyJump)
    {
        if (LowAttackFirst)
        {
            CheckLowAttack(judge, allowEmptyAttack);
            CheckTopAttack(judge, allowEmptyJump);
        }

        else
        {
            CheckTopAttack(judge, allowEmptyJump);
            CheckLowAttack(judge, allowEmptyAttack);
        }
    }
    internal bool CheckLowAttack(UnbeatableWhiteLabelJudgeComponent judge, bool allowEmptyAttack)
    {
        if (!judge.PressedLow)
        {
            return false;
        }
        // UpcomingTwins decides whether this press is half of a twin, half of a twin hold, or a
        // plain press.
        switch (judge.UpcomingTwins())
        {
            case UnbeatableWhiteLabelTwinKind.Twin:
                {
                    // The Top half is pending, so both lanes were pressed within the window.
                    // Otherwise this press waits, and a repeated Low press only restarts the
                    // window.
                    if (TwinTimer > 0f && TwinPathway == UnbeatableWhiteLabelPathways.Top)
                    {
                        Beat.AttackWide();
                        ResetTwinTimer();
                    }

                    else
                    {
                        SetTwinTimer(UnbeatableWhiteLabelPathways.Low, UnbeatableWhiteLabelTwinKind.Twin);
                    }

                    return true;
                }

            case UnbeatableWhiteLabelTwinKind.Hold:
                {

                    if (TwinTimer > 0f && TwinPathway == UnbeatableWhiteLabelPathways.Top)
                    {
                        // Beat must end up holding the Low-lane note. If its note is on another
                        // lane, Beat and Quaver trade notes, and Quaver then takes the Top side.
                        if (Beat.HeldNote != null && Beat.HeldNote.CurrentPathway != UnbeatableWhiteLabelPathways.Low)
                        {
                            (Quaver.HeldNote, Beat.HeldNote) = (Beat.HeldNote, Quaver.HeldNote);
                        }
                        Beat.Hold(UnbeatableWhiteLabelPathways.Low, false);
                        Quaver.TopAttack();
                        LowAttackFirst = !LowAttackFirst;
                        ResetTwinTimer();
                    }

                    else
                    {
                        SetTwinTimer(UnbeatableWhiteLabelPathways.Low, UnbeatableWhiteLabelTwinKind.Hold);
                    }

                    return true;
                }

            default:
                {
                    // Quaver's Low hold gets its attack without ending the check, so Beat's
                    // handling below still runs.
                    if (Quaver.HeldLow)
                    {
                        Quaver.LowAttack();
                    }

                    // A plain Low press also completes a pending Top twin half.
                    if (TwinTimer > 0f && TwinPathway == UnbeatableWhiteLabelPathways.Top)
                    {
                        Beat.AttackWide();
                        ResetTwinTimer();
                        return true;
                    }

                    // While Beat holds Low, the press calls Hold on Low instead of attacking.
                    if (Beat.HeldLow)
                    {
                        Beat.Hold(UnbeatableWhiteLabelPathways.Low, false);
                        return true;
                    }
                    // Attacks only if a Low hit was marked this frame or empty attacks are
                    // allowed. Otherwise the press does nothing and false is returned.
                    if (DidHitAt(UnbeatableWhiteLabelPathways.Low) || allowEmptyAttack)
                    {
                        Beat.Attack();
                        return true;
                    }
                    return false;
                }
        }
    }
    /// <summary>
    /// Mirrors CheckLowAttack with the lanes swapped: Jump replaces Attack, and Quaver's LowAttack
    /// replaces TopAttack in the twin hold.
    /// </summary>
    internal bool CheckTopAttack(UnbeatableWhiteLabelJudgeComponent judge, bool allowEmptyJump)
    {
        if (!judge.PressedTop)
        {
            return false;
        }
        switch (judge.UpcomingTwins())
        {
            case UnbeatableWhiteLabelTwinKind.Twin:
                {
                    if (TwinTimer > 0f && TwinPathway == UnbeatableWhiteLabelPathways.Low)
                    {
                        Beat.AttackWide();
                        ResetTwinTimer();
                    }

                    else
                    {
                        SetTwinTimer(UnbeatableWhiteLabelPathways.Top, UnbeatableWhiteLabelTwinKind.Twin);
                    }

                    return true;
                }

            case UnbeatableWhiteLabelTwinKind.Hold:
                {
                    if (TwinTimer > 0f && TwinPathway == UnbeatableWhiteLabelPathways.Low)
                    {
                        if (Beat.HeldNote != null && Beat.HeldNote.CurrentPathway != UnbeatableWhiteLabelPathways.Top)
                        {
                            (Quaver.HeldNote, Beat.HeldNote) = (Beat.HeldNote, Quaver.HeldNote);
                        }
                        Beat.Hold(UnbeatableWhiteLabelPathways.Top, false);
                        Quaver.LowAttack();
                        LowAttackFirst = !LowAttackFirst;
                        ResetTwinTimer();
                    }

                    else
                    {
                        SetTwinTimer(UnbeatableWhiteLabelPathways.Top, UnbeatableWhiteLabelTwinKind.Hold);
                    }

                    return true;
                }

            default:
                {
                    if (Quaver.HeldTop)
                    {
                        Quaver.TopAttack();
                    }

                    if (TwinTimer > 0f && TwinPathway == UnbeatableWhiteLabelPathways.Low)
                    {
                        Beat.AttackWide();
                        ResetTwinTimer();
                        return true;
                    }

                    if (Beat.HeldTop)
                    {
                        Beat.Hold(UnbeatableWhiteLabelPathways.Top, false);
                        return true;
                    }
                    if (DidHitAt(UnbeatableWhiteLabelPathways.Top) || allowEmptyJump)
                    {
                        Beat.Jump();
                        return true;
                    }
                    return false;
                }
        }
    }
    private void ResetTwinTimer()
    {
        // Mid acts as neutral: every check compares TwinPathway with Top or Low, so Mid matches
        // neither.
        TwinPathway = UnbeatableWhiteLabelPathways.Mid;
        TwinKind = UnbeatableWhiteLabelTwinKind.None;
        TwinTimer = -1f;
    }
    private void SetTwinTimer(PathwayId pathway, UnbeatableWhiteLabelTwinKind kind)
    {
        TwinPathway = pathway;
        TwinKind = kind;
        // Restarts the full window, so a second press on the same lane only delays the pending
        // action.
        TwinTimer = TWIN_LENIENCY;
    }
}

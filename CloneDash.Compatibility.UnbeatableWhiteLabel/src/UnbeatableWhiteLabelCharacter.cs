/*
 * Holds a player character's position, alpha, lane height and state, and moves it with eased
 * tweens, fades and simple gravity. Subclasses drive it through the protected MoveTo, Place,
 * SetState and UpdateFalling methods. UpdateMotion must be called every frame to advance tweens
 * and fades. StateTimer counts down while resting or attacking, but counts up during falling,
 * where it gives a short hang before gravity applies.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Unbeatable.Internal;
using System.Numerics;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelCharacter {

    /// <summary>
    /// Horizontal offsets are magnitudes and are mirrored through Side.Pick.
    /// </summary>
    private const float ATTACK_X = 1.2f;
    private const float GRAVITY = 60f;
    private const float HOLD_X = 1f;
    private const float MID_JUMP_Y = 1.2f;
    private const float TOP_JUMP_Y = 2.4f;
    protected const float JUMP_SPEED = 10f;

    private float fadeDuration;

    private float fadeElapsed;
    private float fadeFrom;

    private float fadeTo;

    private float moveDuration;

    private float moveElapsed;

    private float moveFromX;

    private float moveFromY;

    private bool moving;

    private float moveToX;

    private float moveToY;

    public float Alpha { get; private set; } = 1f;

    public UnbeatableWhiteLabelHoldNote? HeldNote { get; set; }
    public PathwayId Height { get; set; } = UnbeatableWhiteLabelPathways.Low;
    public bool Airborne => State == UnbeatableWhiteLabelPlayerState.Airborne;
    /// <summary>
    /// A hold counts only while the note exists and is not dead; HeldLow and HeldTop further
    /// require the note's current lane.
    /// </summary>
    public bool HeldAny => HeldNote != null && !HeldNote.Dead;
    public bool HeldLow => HeldAny && HeldNote!.CurrentPathway == UnbeatableWhiteLabelPathways.Low;

    public bool HeldTop => HeldAny && HeldNote!.CurrentPathway == UnbeatableWhiteLabelPathways.Top;

    public bool HoldingAny => State == UnbeatableWhiteLabelPlayerState.HoldingTop || State == UnbeatableWhiteLabelPlayerState.HoldingLow;
    
    protected float FallSpeed { get; set; }
    /// <summary>
    /// Resting X is ±0.9, mirrored by Side.
    /// </summary>
    protected float RestX => Side.Pick(-0.9f, 0.9f);
    public Side Side { get; private set; } = Side.Right;
    public UnbeatableWhiteLabelPlayerState State { get; private set; }
    protected bool SideChanged { get; set; }
    protected float StateTimer { get; set; }
    public float X { get; private set; } = 0.9f;
    public float Y { get; private set; }

    /// <summary>
    /// On the ground the character snaps to rest first, so the 0.03 s lunge always starts from the
    /// same point. In the air it keeps its current height, and the tween pulls it down to y = 0
    /// over the lunge.
    /// </summary>
    public void Attack() {
        if (!Airborne) {
            Place(RestX, 0f);
        }

        SetState(UnbeatableWhiteLabelPlayerState.Attacking, 0.03f);
        Height = UnbeatableWhiteLabelPathways.Low;
        MoveTo(Side.Pick(-ATTACK_X, ATTACK_X), 0f, 0.03f);
    }

    /// <summary>
    /// From the ground it tweens up to MID_JUMP_Y with a timer of 0.025. Because UpdateFalling
    /// waits until the timer passes 0.05, this gives 0.025 s of hang. In the air it snaps there
    /// with a timer of 0.05, so falling starts on the next update.
    /// </summary>
    public void AttackWide() {
        FallSpeed = 5f;

        if (!Airborne) {
            SetState(UnbeatableWhiteLabelPlayerState.AttackingWide, 0.025f);
            MoveTo(RestX, MID_JUMP_Y, 0.025f);
        }
        else {
            SetState(UnbeatableWhiteLabelPlayerState.AttackingWide, 0.05f);
            Place(RestX, MID_JUMP_Y);
        }
    }

    public void ChangeSide(Side side) {
        Side = side;
        SideChanged = true;
    }

    /// <summary>
    /// A non-positive duration applies the alpha at once and leaves fadeDuration non-positive, so
    /// UpdateMotion skips the fade.
    /// </summary>
    public void FadeTo(float alpha, float duration) {
        fadeFrom = Alpha;
        fadeTo = alpha;
        fadeDuration = duration;
        fadeElapsed = 0f;
        if (duration <= 0f) {
            Alpha = alpha;
        }
    }

    /// <summary>
    /// Low holds first snap to rest so the slide to the hold spot starts from a fixed point. Lanes
    /// other than Top and Low are ignored.
    /// </summary>
    public void Hold(PathwayId pathway, bool instant = false) {
        if (pathway == UnbeatableWhiteLabelPathways.Top) {
            MoveTo(Side.Pick(-HOLD_X, HOLD_X), TOP_JUMP_Y, instant ? 0f : 0.025f);
            SetState(UnbeatableWhiteLabelPlayerState.HoldingTop);
        }
        else if (pathway == UnbeatableWhiteLabelPathways.Low) {
            Place(RestX, 0f);
            MoveTo(Side.Pick(-HOLD_X, HOLD_X), 0f, instant ? 0f : 0.03f);
            SetState(UnbeatableWhiteLabelPlayerState.HoldingLow);
        }
    }

    /// <summary>
    /// This uses the same hang timing as AttackWide, but jumps to TOP_JUMP_Y and sets a faster
    /// upward speed of 10.
    /// </summary>
    public void Jump() {
        FallSpeed = JUMP_SPEED;

        if (!Airborne) {
            SetState(UnbeatableWhiteLabelPlayerState.Airborne, 0.025f);
            MoveTo(RestX, TOP_JUMP_Y, 0.025f);
        } else {
            SetState(UnbeatableWhiteLabelPlayerState.Airborne, 0.05f);
            Place(RestX, TOP_JUMP_Y);
        }
    }

    public virtual void Reset(float alpha) {
        Alpha = alpha;
        fadeDuration = 0f;
        FallSpeed = 0f;
        HeldNote = null;
        Height = UnbeatableWhiteLabelPathways.Low;
        moving = false;
        // Side is reset before X is set so that RestX resolves to the right-hand value.
        Side = Side.Right;
        SideChanged = false;
        State = UnbeatableWhiteLabelPlayerState.AtRest;
        StateTimer = 0f;
        X = RestX;
        Y = 0f;
    }

    public void UpdateMotion(float deltaTime) {
        if (moving) {
            moveElapsed += deltaTime;
            // A zero duration gives linear = 1, so the tween lands at once and moving turns off.
            float linear = moveDuration <= 0f ? 1f : Math.Min(1f, moveElapsed / moveDuration);
            // Quadratic ease-out, 1 − (1 − t)²: at t = 0.5 the character has covered 0.75 of the
            // distance.
            float position = 1f - (1f - linear) * (1f - linear);
            X = moveFromX + (moveToX - moveFromX) * position;
            Y = moveFromY + (moveToY - moveFromY) * position;
            moving = linear < 1f;
        }
        if (fadeDuration > 0f) {
            fadeElapsed += deltaTime;
            float fade = Math.Min(1f, fadeElapsed / fadeDuration);
            // The fade uses the same ease-out curve. Clearing fadeDuration at the end stops
            // further updates.
            Alpha = fadeFrom + (fadeTo - fadeFrom) * (1f - (1f - fade) * (1f - fade));
            if (fade >= 1f) {
                fadeDuration = 0f;
            }
        }
    }

    protected void MoveTo(float x, float y, float duration) {
        moveFromX = X;
        moveFromY = Y;
        moveToX = x;
        moveToY = y;
        moveDuration = duration;
        moveElapsed = 0f;
        moving = true;
        // A zero-duration move is applied immediately, so X and Y are final before the caller
        // continues. The zero-time call also advances any running fade by nothing.
        if (duration <= 0f) {
            UpdateMotion(0f);
        }
    }

    protected void MoveToRest(float duration) {
        MoveTo(RestX, 0f, duration);
    }

    /// <summary>
    /// Any running tween is cancelled so it cannot overwrite the placed position.
    /// </summary>
    protected void Place(float x, float y) {
        moving = false;
        X = x;
        Y = y;
    }

    protected void SetState(UnbeatableWhiteLabelPlayerState state, float timer = 0f) {
        State = state;
        StateTimer = timer;
    }

    /// <summary>
    /// Semi-implicit Euler fall. With FallSpeed 10 and gravity 60, the character rises for about
    /// 0.167 s before descending. Reaching y ≤ 0 clamps to the ground, returns to rest with a zero
    /// timer and resets the lane to Low.
    /// </summary>
    protected void UpdateFalling(float deltaTime) {
        StateTimer += deltaTime;
        if (StateTimer <= 0.05f) {
            return;
        }

        Y += FallSpeed * deltaTime;
        FallSpeed -= GRAVITY * deltaTime;

        if (Y > 0f) {
            return;
        }

        Y = 0f;
        SetState(UnbeatableWhiteLabelPlayerState.AtRest);
        Height = UnbeatableWhiteLabelPathways.Low;
    }
}

using System;

namespace CloneDash.Common.Game;

/// <summary>
/// Health with I-frames after hits and a one-time dying window at 0 that keeps the player alive at
/// 1 health.
/// </summary>
public class HealthComponent : IRhythmGameComponent
{
    private IConductor conductor;
    private GameEventManager events;

    /// <summary>
    /// The amount that healing is multiplied by while the health is below the threshold.
    /// </summary>
    public double BonusGranted;
    /// <summary>
    /// When the health goes under this threshold, any next heal will be given the bonus.
    /// </summary>
    public double BonusThreshold;
    /// <summary>
    /// The maximum amount of times a bonus can be given.
    /// </summary>
    public int BonusTimes;
    /// <summary>
    /// How long the player stays alive past reaching 0, in seconds. Only happens once, until the player
    /// is healed after the window is over. Set to 0 to die right away.
    /// </summary>
    public double DyingSeconds;
    /// <summary>
    /// How long an I-frame lasts, in seconds.
    /// </summary>
    public double IFrameLength;
    /// <summary>
    /// The maximum health until it's normalized.
    /// </summary>
    public float Max;

    private int BonusesGiven;

    /// <summary>
    /// Whether the dying window has been spent.
    /// </summary>
    private bool DyingUsed;
    /// <summary>
    /// Both are set far in the past so the player starts neither dying nor in an I-frame.
    /// </summary>
    private double DyingUntil, LastIFrameGivenTime;
    public HealthComponent(IConductor conductor, GameEventManager events)
    {
        this.conductor = conductor;
        this.events = events;
        BonusGranted = 1;
        IFrameLength = 1.25;
        DyingUntil = -200000;
        LastIFrameGivenTime = -200000;
    }

    /// <summary>
    /// Checks if the player is totally dead.
    /// </summary>
    public bool Dead { get; private set; }
    /// <summary>
    /// Checks if the player is in the window between reaching 0 and actually dying.
    /// </summary>
    public bool Dying => conductor.GetTime() < DyingUntil;
    /// <summary>
    /// Checks if the player is in their I-frame.
    /// </summary>
    public bool InIFrame => TimeSinceLastIFrame < IFrameLength;
    /// <summary>
    /// Checks if the player is currently invincible.
    /// </summary>
    public bool Invincible => InIFrame || Dying;
    /// <summary>
    /// Checks how much time has passed since an I-frame was given.
    /// </summary>
    public double TimeSinceLastIFrame => conductor.GetTime() - LastIFrameGivenTime;
    /// <summary>
    /// Holds the player health.
    /// </summary>
    public float Value { get; private set; }
    /// <summary>
    /// Damages the player by the given amount. Does take into account I-frames, and actually kills the player at 0.
    /// </summary>
    /// <returns>`true` if the player was damaged. Otherwise, `false`.</returns>
    public bool Damage(float damage)
    {
        // Dying counts as invincible, so hits during the dying window are ignored.
        if (Invincible)
            return false;
        Value = Math.Clamp(Value - damage, 0, Max);
        // Every successful hit starts a new I-frame, including the one that triggers the dying
        // window.
        SetIFrameTime();
        if (Value <= 0)
            TriggerDeath();
        return true;
    }
    /// <summary>
    /// Damages the player, without setting an I-frame and without protecting against I-frames. For continuous hazards that drain over time.
    /// </summary>
    public void Drain(double damage)
    {
        // A dying player doesn't take any more damage.
        if (Dying)
            return;
        // Drain ignores I-frames but respects the dying window.
        Value = Math.Clamp(Value - (float)damage, 0, Max);
        if (Value <= 0)
            TriggerDeath();
    }
    /// <summary>
    /// Heals the player. If there's a defined bonus when the health is under the threshold, it'll apply it.
    /// </summary>
    public void Heal(float health)
    {
        if (BonusesGiven < BonusTimes &&
            Value < BonusThreshold)
        {
            // With BonusGranted 2 and BonusThreshold 30, a heal of 10 at 20 health restores 20,
            // until BonusTimes bonuses have been used.
            health = (float)(health * BonusGranted);
            BonusesGiven++;
        }
        // Getting healed after the dying window makes it available again.
        if (DyingUsed && !Dying && health > 0)
            DyingUsed = false;
        Value = Math.Clamp(Value + health, 0, Max);
        if (health > 0)
            events.Fire(new PlayerHealedGameEvent(Value));
    }
    /// <summary>
    /// Resets the HP and I-frames to its original value.
    /// </summary>
    public void Reset()
    {
        // Max must be set before Reset, or health starts at 0.
        Value = Max;
        LastIFrameGivenTime = -10000;
        Dead = false;
        BonusesGiven = 0;
        DyingUsed = false;
        DyingUntil = -200000;
    }
    /// <summary>
    /// Sets the time when the player's I-frame was last given.
    /// </summary>
    public void SetIFrameTime()
    {
        LastIFrameGivenTime = conductor.GetTime();
    }
    /// <summary>
    /// Sets the last given time to be as long as the I-frame in the current conductor time, plus another length. Useful for negating the I-frame length.
    /// </summary>
    public void SetIFrameTime(double length)
    {
        // Adds length seconds of protection from now, never shortening an existing I-frame. A
        // length of 0 cancels none of the current I-frame.
        LastIFrameGivenTime = Math.Max(LastIFrameGivenTime, conductor.GetTime() + length - IFrameLength);
    }
    private void TriggerDeath()
    {
        if (Dead)
            return;
        if (Value <= 0)
        {
            // One more moment to pull back from the edge, before going for good.
            if (DyingSeconds > 0 && !DyingUsed)
            {
                // The player stays at 1 health rather than 0 during the window, so Value <= 0
                // checks don't fire again.
                Value = 1;
                DyingUsed = true;
                DyingUntil = conductor.GetTime() + DyingSeconds;
                return;
            }
            Dead = true;
            // Fired at most once until Reset, because of the Dead check.
            events.Fire(new PlayerDeathGameEvent());
        }
    }
}

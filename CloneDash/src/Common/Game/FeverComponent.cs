using System;
using Nucleus.Types;

namespace CloneDash.Common.Game;

/// <summary>
/// Fired whenever the gauge value changes through Add or Consume. Max is included so listeners can
/// work out the ratio.
/// </summary>
public record struct FeverChangedGameEvent(float Value, float Max) : IGameEvent;
/// <summary>
/// Fever gauge. Filling it to Max starts a timed fever window, unless Manual is set. Once fever
/// ends, filling is blocked for DismissalTime.
/// </summary>
public class FeverComponent : IRhythmGameComponent, IRhythmGameThinker
{
    private IConductor conductor;
    private GameEventManager events;

    /// <summary>
    /// How much time needs to pass before the system becomes active again, after getting dismissed.
    /// </summary>
    public double DismissalTime;
    /// <summary>
    /// The length of the fever mode, in seconds.
    /// </summary>
    public double Duration;
    /// <summary>
    /// When true, a full gauge waits for TryEnter instead of starting fever on its own.
    /// </summary>
    public bool Manual;
    public float Max;

    /// <summary>
    /// windowStart survives Exit, so late notes from an ended window are still recognised as
    /// belonging to it.
    /// </summary>
    private double LastExitTime, windowStart;
    public FeverComponent(IConductor conductor, GameEventManager events)
    {
        this.conductor = conductor;
        this.events = events;
        Duration = 6;
        // -1e6 places these times far in the past, so nothing counts as dismissed or active at the
        // start.
        LastExitTime = -1e6;
        windowStart = -1e6;
        WhenDidFeverStart = -1e6;
    }

    /// <summary>
    /// Checks whether the system has been dismissed from getting triggered.
    /// </summary>
    public bool Dismissed => conductor.GetTime() - LastExitTime < DismissalTime;
    /// <summary>
    /// Checks whether the system is in fever mode.
    /// </summary>
    public bool InFever { get; private set; }
    /// <summary>
    /// Calculates the remaining percentage of time for the fever mode.
    /// </summary>
    public double Ratio => 1 - ((conductor.GetTime() - WhenDidFeverStart) / Duration);
    /// <summary>
    /// Checks if the system went long enough for it to be exited.
    /// </summary>
    public bool ShouldExit => conductor.GetTime() - WhenDidFeverStart >= Duration;
    /// <summary>
    /// Calculates how much remaining time is left for the fever, in seconds..
    /// </summary>
    public double TimeLeft => Duration - (conductor.GetTime() - WhenDidFeverStart);
    /// <summary>
    /// The fever gauge value.
    /// </summary>
    public float Value { get; private set; }

    /// <summary>
    /// Checks when did fever mode start. If the gauge is still being filled, it won't show the correct timing.
    /// </summary>
    public double WhenDidFeverStart { get; private set; }
    /// <summary>
    /// Adds to the fever gauge. If the user tries to add past the max, it'll be clamped. Dismissed systems won't add, and if the system is filled to the max, fever will be triggered immediately.
    /// </summary>
    public void Add(float fever)
    {
        Add(fever, conductor.GetTime());
    }
    /// <summary>
    /// Adds to the fever gauge at a given time, so it lands along with the note that gave it.
    /// Notes that land while fever is on its way (within the duration of the start) are ignored.
    /// </summary>
    public void Add(float fever, double time)
    {
        // Notes inside the current or last fever window never refill the gauge.
        if (IsActiveAt(time))
            return;
        if (InFever)
        {
            // Something that landed before the fever this is still filling up.
            if (time < windowStart)
                return;
            // The fever's window is over, so this is the start of a new run.
            Exit();
        }
        if (Dismissed || IsFull)
            return;
        // Negative amounts can drain the gauge, but it never drops below 0.
        Value = Math.Clamp(Value + fever, 0, Max);
        events.Fire(new FeverChangedGameEvent(Value, Max));
        // The start is backdated to the note's time, so the window lines up with the music rather
        // than with the frame.
        if (IsFull && !Manual)
            Enter(time);
    }

    /// <summary>
    /// Checks whether fever is, or is on its way to be, happening at the given time. This covers the
    /// start of the window the fever started at through to the end of its duration, regardless of
    /// whether it had time to get going, since it's already committed by then.
    /// Times before that window started and times not yet reached don't count yet.
    /// </summary>
    public bool IsActiveAt(double time)
    {
        // Both ends are inclusive. With a start at 10 and a Duration of 6, any time from 10 to 16
        // counts.
        return time >= windowStart && time <= windowStart + Duration;
    }
    /// <summary>
    /// Checks whether there's any fever stocked up to turn it loose.
    /// </summary>
    public bool IsFull => Value >= Max;

    /// <summary>
    /// Turns the charged-up fever loose, if there's any to do.
    /// </summary>
    public bool TryEnter()
    {
        if (InFever || !IsFull)
            return false;
        Enter();
        return true;
    }
    /// <summary>
    /// Spends the fever on something else, if there's enough of it.
    /// Returns how much of it was actually spent.
    /// </summary>
    public float Consume(float amount)
    {
        // While fever is running, nothing is spent and no event fires.
        if (InFever)
            return 0;
        float spent = Math.Min(Value, amount);
        Value -= spent;
        events.Fire(new FeverChangedGameEvent(Value, Max));
        return spent;
    }
    /// <summary>
    /// Enters fever mode.
    /// </summary>
    public void Enter()
    {
        Enter(conductor.GetTime());
    }
    /// <summary>
    /// Enters fever mode as if it had started at the given time.
    /// </summary>
    public void Enter(double time)
    {
        InFever = true;
        WhenDidFeverStart = time;
        windowStart = time;
        // Value is left full during fever and only cleared on Exit.
        events.Fire(new FeverStartGameEvent(Duration));
    }
    /// <summary>
    /// Exits fever mode. Dismisses it from opening again for a while.
    /// </summary>
    public void Exit()
    {
        InFever = false;
        Value = 0;
        WhenDidFeverStart = -1e6;
        // The dismissal runs from the actual exit time, not from the window's end.
        LastExitTime = conductor.GetTime();
        events.Fire(new FeverEndGameEvent());
    }
    /// <summary>
    /// Resets the fever system to how it originally was.
    /// </summary>
    public void Reset()
    {
        // No events are fired here, so listeners have to refresh on their own after a reset.
        InFever = false;
        WhenDidFeverStart = -1e6;
        windowStart = -1e6;
        Value = 0;
        LastExitTime = -1e6;
    }
    public void Think(FrameState frameState)
    {
        // Exit only happens here or from Add, so fever can run past its Duration until the next
        // Think.
        if (ShouldExit && InFever)
            Exit();
    }
}

/*
 * A timed chart event: active from its time less its length to its time (or, by its trigger
 * type, from its time for its length). The chart component activates and deactivates it as the
 * song passes; each kind says what that does. CreateFromType makes the event of a chart kind.
 */
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Game.Events;
using CloneDash.MD1_Compat.Game.Events;

namespace CloneDash.Game;

public class DashEvent(DashEventComponents components) : ITimeBasedChunkedEntry
{
	/// <summary>How long past its end an event can still be seen to deactivate.</summary>
	public const double VISIBLE_AFTER_END = 1;

	public readonly DashEventComponents Components = components;
	public EventTriggerType TriggerType;
	public double Time, Length, Dt;
	public double LeftGreatRange, LeftPerfectRange, RightGreatRange, RightPerfectRange;
	public int? Score, Fever, Damage;
	public int Speed;
	public string? BossAction;

	public double VisibleFrom => Time - Length;
	public double VisibleUntil => Time + Length + VISIBLE_AFTER_END;

	public virtual void Activate() { }
	public virtual void Deactivate() { }
	/// <summary>Runs once the chart's enemies are loaded.</summary>
	public virtual void Build() { }
	public virtual bool ShouldDebug() => true;

	public static DashEvent CreateFromType(DashEventComponents components, EventType type) => type switch {
		EventType.BossMasher => new BossMasher(components),
		EventType.BossHide or EventType.BossShow => new BossVisibilityEvent(components, type == EventType.BossShow),
		EventType.AutoPlayOn or EventType.AutoPlayOff => new AutoPlayEvent(components, type == EventType.AutoPlayOn),
		EventType.NotesHide or EventType.NotesShow => new NoteVisibilityEvent(components, type == EventType.NotesShow),
		EventType.BackgroundHide or EventType.BackgroundShow => new BackgroundVisibilityEvent(components, type == EventType.BackgroundShow),
		// A boss action is read by the boss component from the event itself.
		_ => new DashEvent(components),
	};
}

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
		EventType.SepiaOn or EventType.SepiaOff => new SepiaEffect(components, type == EventType.SepiaOn),
		EventType.ChromaticAberrationOn or EventType.ChromaticAberrationOff => new ChromaticAberrationEffect(components, type == EventType.ChromaticAberrationOn),
		EventType.MosaicOn or EventType.MosaicOff => new MosaicEffect(components, type == EventType.MosaicOn),
		EventType.ScanlinesOn or EventType.ScanlinesOff => new ScanlinesEffect(components, type == EventType.ScanlinesOn),
		EventType.FilmGrainOn or EventType.FilmGrainOff => new FilmGrainEffect(components, type == EventType.FilmGrainOn),
		EventType.VignetteOn or EventType.VignetteOff => new VignetteEffect(components, type == EventType.VignetteOn, false),
		EventType.InvertedVignetteOn or EventType.InvertedVignetteOff => new VignetteEffect(components, type == EventType.InvertedVignetteOn, true),
		EventType.ScreenScrollUp => new ScreenScrollEffect(components, ScreenScrollDirection.Up),
		EventType.ScreenScrollDown => new ScreenScrollEffect(components, ScreenScrollDirection.Down),
		EventType.ScreenScrollOff => new ScreenScrollEffect(components, ScreenScrollDirection.NoScroll),
		EventType.TVStaticOn or EventType.TVStaticOff => new TVStaticEffect(components, type == EventType.TVStaticOn),
		>= EventType.FlashbangStart and <= EventType.FlashbangEnd => new FlashbangEffect(components, (FlashbangParam)(type - EventType.FlashbangStart)),
		>= EventType.FlashbangWhite and <= EventType.FlashbangYellow => new FlashBangEffectColorChange(components, (FlashbangColor)(type - EventType.FlashbangWhite)),
		EventType.FocusLinesWhite => new FocusLinesEffect(components, FocusLineMode.White),
		EventType.FocusLinesBlack => new FocusLinesEffect(components, FocusLineMode.Black),
		EventType.FocusLinesOff => new FocusLinesEffect(components, FocusLineMode.Off),
		EventType.NoteFreezeOn or EventType.NoteFreezeOff => new NoteFreezeEvent(components, type == EventType.NoteFreezeOn),
		EventType.BackgroundFreezeOn or EventType.BackgroundFreezeOff => new BgFreezeEvent(components, type == EventType.BackgroundFreezeOn),
		// A boss action is read by the boss component from the event itself.
		_ => new DashEvent(components),
	};
}

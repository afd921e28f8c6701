/*
 * Drives the boss's animations from a chart-derived timeline and from live hit events. Load
 * gathers boss actions from notes and chart events, along with show, hide and mash-outcome cues,
 * into one time-sorted array. Think and SeekTo walk that array with the nextCue cursor, so Load
 * must run before either of them, and Reset rewinds the cursor. The mash and note-hit listeners
 * play hurt and outcome clips directly, but do nothing while the level is seeking. Clips started
 * by Play, PlayOutcome and the hurt handlers go through Track, which records currentAction and
 * playTime so that a finished seek or a scene change can resume the animation.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game.Entities;
using CloneDash.Game.Events;
using CloneDash.Scenes;
using CloneDash.Settings;
using Nucleus.Types;

namespace CloneDash.Game;

public class MuseDash1BossComponent : IRhythmGameComponent, IRhythmGameThinker
{
	/// <summary>
	/// Kinds of timeline entry: Action plays a clip, Hide and Show toggle the boss, and MashOutcome
	/// plays a masher's success clip after its hold window.
	/// </summary>
	enum Cue
	{
		Action,
		Hide,
		MashOutcome,
		Show
	}

	readonly Boss boss;
	readonly MuseDash1ChartComponent chart;
	readonly Conductor conductor;
	readonly GameEventManager events;
	readonly RhythmGameLevel level;
	(double Time, DashEnemy? Note, string? Action, Cue Cue)[] cues = [];
	/// <summary>
	/// The last clip passed to Track, which SyncScenes replays; it stays null until something has
	/// played.
	/// </summary>
	string? currentAction;
	/// <summary>
	/// Records that a BossInGameEvent was fired without a matching out, so repeated in or out
	/// actions fire only once.
	/// </summary>
	bool isIn;
	/// <summary>
	/// Index of the first cue that has not run yet.
	/// </summary>
	int nextCue;
	/// <summary>
	/// Conductor time at which the current clip began; FinishSeek fast-forwards the animation from
	/// this point.
	/// </summary>
	double playTime;

	public MuseDash1BossComponent(
		Boss boss,
		MuseDash1ChartComponent chart,
		Conductor conductor,
		GameEventManager events,
		RhythmGameLevel level
	)
	{
		this.boss = boss;
		this.chart = chart;
		this.conductor = conductor;
		this.events = events;
		this.level = level;
		events.Listen<MashEndGameEvent>(EndMash);
		// MashStart and MashHit share one handler, so the first press and every later hit replay
		// the same hurt clip.
		events.Listen<MashHitGameEvent>(HurtMash);
		events.Listen<MashStartGameEvent>(HurtMash);
		events.Listen<NoteHitGameEvent>(Hurt);
		events.Listen<SceneChangedGameEvent>(SyncScenes);
		events.Listen<SeekFinishedGameEvent>(FinishSeek);
	}

	/// <summary>
	/// Actions that are null, empty or "0" mean no boss action.
	/// </summary>
	public static bool IsBossAction(string? action)
		=> !string.IsNullOrEmpty(action) && action != "0";

	public void Load()
	{
		var cues = new List<(double Time, DashEnemy? Note, string? Action, Cue Cue)>();
		foreach (var note in chart.EnemyManager.GetAll()) {
			if (IsBossAction(note.BossAction))
				cues.Add((note.GetVisualHitTime() - note.Dt, note, note.BossAction, Cue.Action));
		}
		foreach (var ev in chart.Events) {
			var time = ev.Time + InputSettings.VisualOffset - ev.Dt;
			if (ev is BossVisibilityEvent visibility)
				cues.Add((time, null, null, visibility.Visible ? Cue.Show : Cue.Hide));
			else if (IsBossAction(ev.BossAction)) {
				var masher = ev is BossMasher boss ? boss.Masher : null;
				cues.Add((time, masher, ev.BossAction, Cue.Action));
				// A boss masher also gets an outcome cue at the end of its hold. For example, a
				// hit at 10.0 s with Length 1.5 puts the cue at 11.5 s.
				if (IsBossMasher(masher)) cues.Add((masher!.GetVisualHitTime() + masher.Length, masher, null, Cue.MashOutcome));
			}
		}
		// OrderBy is stable, so cues with equal times keep their insertion order: note cues come
		// first, then event cues in chart order.
		this.cues = [.. cues.OrderBy(cue => cue.Time)];
	}

	public void Reset()
	{
		// Clears playback state but keeps the cues built by Load.
		currentAction = null;
		isIn = false;
		nextCue = 0;
		playTime = 0;
	}

	public void SeekTo(double time)
	{
		// Runs each cue strictly before the target with seeking set to true, which lets
		// MashOutcome cues play. A cue exactly at the target is left for Think, whose test is <=.
		while (nextCue < cues.Length && cues[nextCue].Time < time)
			Run(cues[nextCue++], true);
	}

	public void Think(FrameState frameState)
	{
		// Several cues can run in one frame if the conductor has passed more than one of them.
		while (nextCue < cues.Length && cues[nextCue].Time <= conductor.Time)
			Run(cues[nextCue++], false);
	}

	private void EndMash(ref MashEndGameEvent ev)
	{
		// Only boss mashers, meaning the Delayed or DelayedSuper variants, end with an outcome
		// clip.
		if (level.IsSeeking || !IsBossMasher(ev.Note)) return;
		PlayOutcome(ev.Note, ev.Success);
		playTime = conductor.Time;
	}

	private void FinishSeek(ref SeekFinishedGameEvent ev)
	{
		// Fast-forwards the current clip by the time since it started. For example, a clip started
		// at 12.0 with a seek ending at 15.5 advances by 3.5 s.
		if (currentAction is not null)
			boss.Advance(ev.Time - playTime);
	}

	private void Fire<T>(T ev) where T : struct, IGameEvent
	{
		// While the level is seeking, no boss event is fired.
		if (!level.IsSeeking) events.Fire(ev);
	}

	private void Hurt(ref NoteHitGameEvent ev)
	{
		// Only Fever and Super note hits make the boss flinch.
		if (level.IsSeeking || ev.Note.Variant is not (EntityVariant.Fever or EntityVariant.Super)) return;
		boss.Play("boss_hurt", false);
		Track("boss_hurt", true);
		playTime = conductor.Time;
	}

	private void HurtMash(ref MashHitGameEvent ev) => HurtMash(ev.Note);

	private void HurtMash(ref MashStartGameEvent ev) => HurtMash(ev.Note);

	private void HurtMash(DashEnemy note)
	{
		if (level.IsSeeking || !IsBossMasher(note)) return;
		// Uses the one-shot multi_atk_hurt clip when the boss has it, and otherwise falls back to
		// looping boss_multi_hurt. Neither path notifies, so isIn stays as it was.
		if (boss.HasClip("multi_atk_hurt")) {
			boss.PlayClip("multi_atk_hurt", false, 0);
			Track("multi_atk_hurt", false);
		} else {
			boss.Play("boss_multi_hurt", true);
			Track("boss_multi_hurt", false);
		}
		playTime = conductor.Time;
	}

	private static bool IsBossMasher(DashEnemy? note) => note is Masher && note.Variant is EntityVariant.Delayed or EntityVariant.DelayedSuper;

	private void Notify(string action)
	{
		switch (action) {
		case "in":
			if (isIn) return;
			isIn = true;
			Fire(new BossInGameEvent());
			break;
		// Any of these three endings counts as the boss leaving.
		case "out" or "multi_atk_end" or "multi_atk_hurt_end":
			if (!isIn) return;
			isIn = false;
			Fire(new BossOutGameEvent());
			break;
		case "boss_far_atk_1_start" or "boss_far_atk_2_start":
			Fire(new BossAttackStartGameEvent(action));
			break;
		case "boss_far_atk_1_end" or "boss_far_atk_2_end":
			Fire(new BossAttackEndGameEvent(action));
			break;
		case "atk_1_to_2" or "atk_2_to_1":
			Fire(new BossAttackChangeGameEvent(action));
			break;
		}
	}

	private void Play(DashEnemy? note, string action)
	{
		// Ordinary actions use boss.Play and notify listeners. Masher actions use PlayClip and do
		// not notify.
		if (!IsBossMasher(note)) {
			boss.Play(action, false);
			Track(action, true);
		} else {
			boss.PlayClip(action, false, 0);
			Track(action, false);
			// Delayed mashers then idle on a looping standby clip; DelayedSuper mashers do not.
			if (note!.Variant == EntityVariant.Delayed) {
				boss.QueueClip("standby", true);
				Track("standby", false);
			}
		}
	}

	private void PlayOutcome(DashEnemy note, bool success)
	{
		bool fever = note.Variant == EntityVariant.DelayedSuper;
		// DelayedSuper success gives multi_atk_hurt_end, Delayed success gives hurt, DelayedSuper
		// failure gives multi_atk_end, and Delayed failure gives multi_atk_out.
		var action = success
			? fever ? "multi_atk_hurt_end" : "hurt"
			: fever ? "multi_atk_end" : "multi_atk_out";
		boss.PlayClip(action, false, 0);
		Track(action, true);
		if (!fever) {
			boss.QueueClip("standby", true);
			Track("standby", false);
		}
	}

	private void Run((double Time, DashEnemy? Note, string? Action, Cue Cue) cue, bool seeking)
	{
		switch (cue.Cue) {
		case Cue.Action:
			Play(cue.Note, cue.Action!);
			playTime = cue.Time;
			break;
		case Cue.Hide:
			boss.Hide();
			break;
		case Cue.MashOutcome:
			// During live play the outcome comes from EndMash with the real result, so only a seek
			// uses this cue, and always as a success.
			if (!seeking) break;
			PlayOutcome(cue.Note!, true);
			playTime = cue.Time;
			break;
		case Cue.Show:
			boss.Show();
			break;
		}
	}

	private void SyncScenes(ref SceneChangedGameEvent ev)
	{
		// Replays only when something has played, the boss is visible and the scene actually
		// changed.
		if (currentAction is null || !boss.Visible || ev.From == ev.To) return;
		if (currentAction is "multi_atk_hurt_end" or "multi_atk_48_end")
			boss.PlayClip(currentAction, false, currentAction == "multi_atk_48_end" ? 2 : 0);
		else
			boss.Play(currentAction, true);
		// Here playTime never moves backwards.
		playTime = Math.Max(playTime, conductor.Time);
	}

	private void Track(string action, bool notify)
	{
		// While multi_atk_48_end is current, a boss_far_atk_2_start does not replace it, so
		// SyncScenes keeps replaying the ending. Notification still happens.
		if (currentAction != "multi_atk_48_end" || action != "boss_far_atk_2_start") currentAction = action;
		if (notify) Notify(action);
	}
}

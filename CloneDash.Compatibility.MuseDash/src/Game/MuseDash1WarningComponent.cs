/*
 * Fires a warning event for each warning enemy once conductor time reaches its warning time, which
 * is its visual hit time minus its Dt clamped to the range 0 to 1.2. Load sorts the warning
 * enemies by that time so a single cursor can move through them, and SeekTo skips past earlier
 * ones without firing.
 */
using System;
using System.Collections.Generic;
using CloneDash.Common.Game;
using Nucleus;
using Nucleus.Types;

namespace CloneDash.Game;

public class MuseDash1WarningComponent(
	MuseDash1ChartComponent chart,
	Conductor conductor,
	GameEventManager events,
	MuseDash1RulesComponent rules) : IRhythmGameComponent, IRhythmGameThinker {
	private readonly List<DashEnemy> Warnings = [];
	private int nextWarning;
	public const double MAX_WARNING_TIME = 1.2d;

	public static double GetWarningTime(DashEnemy enemy) {
		// For example, a visual hit at 5.0 with Dt 2 gives a warning time of 3.8.
		return enemy.GetVisualHitTime() - Math.Clamp(enemy.Dt, 0, MAX_WARNING_TIME);
	}
	
	public void Load() {
		foreach(var ent in chart.EnemyManager.GetAll()) {
			if(!ent.Warns) continue;
			Warnings.Add(ent);
		}
		
		Warnings.Sort((a, b) => GetWarningTime(a).CompareTo(GetWarningTime(b)));
	}

	public void Reset() {
		nextWarning = 0;
	}

	public void SeekTo(double time) {
		while (nextWarning < Warnings.Count && GetWarningTime(Warnings[nextWarning]) < time)
			nextWarning++;
	}

	public void Think(FrameState frameState) {
		while (nextWarning < Warnings.Count && GetWarningTime(Warnings[nextWarning]) <= conductor.Time) {
			var ent = Warnings[nextWarning++];
			
			// The cursor still advances while dead, so suppressed warnings are not fired later.
			if(rules.IsDead()) continue;
			
			events.Fire<WarningStartGameEvent>(new(ent));
		}
	}
}

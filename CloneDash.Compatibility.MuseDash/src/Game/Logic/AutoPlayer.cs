/*
 * Plays the chart by itself when enabled: claims the gameplay input and, each frame, presses the
 * lane of every note whose hit time has come, jumps over road obstacles, mashes a masher every frame, and holds the lanes of
 * the sustains it started until they end. Notes it has dealt with (or that a seek judged) are
 * marked passed so they are pressed only once.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game.Entities;
using CloneDash.Game.Input;
using Nucleus.Entities;
using Nucleus.Types;

namespace CloneDash.Game.Logic;

public class AutoPlayer(MuseDash1ChartComponent chart, Conductor conductor, PathwaysComponent pathways) : Entity, IInputReceiver, IRhythmGameComponent
{
	public bool Enabled;
	private readonly HashSet<DashEnemy> passed = [];
	private readonly HashSet<SustainBeam> sustains = [];

	public bool ClaimsGameplayInput => Enabled;

	public void MarkEntityAsPassed(DashEnemy enemy) => passed.Add(enemy);
	public void MarkSustainAsActive(SustainBeam sustain) => sustains.Add(sustain);
	public void MarkSustainAsInactive(SustainBeam sustain) => sustains.Remove(sustain);

	public void Poll(FrameState frameState, ref InputState inputState, InputAction? actionFilter = null) {
		// Pause stays with the player.
		if (!Enabled || actionFilter is not null)
			return;
		foreach (var enemy in chart.EnemyManager.GetLastVisible()) {
			var action = pathways.Layout[pathways.PrimaryPathway(enemy.Pathway)].Action;
			if (enemy is Masher { Hits: > 0, Dead: false }) {
				inputState.Click(action);
				continue;
			}
			if (enemy.Dead || passed.Contains(enemy) || enemy.GetJudgementTimeUntilHit() > 0)
				continue;
			// A road obstacle is jumped over.
			if (enemy.Interactivity == EntityInteractivity.Avoid && !pathways.Layout.IsAirSide(pathways.PrimaryPathway(enemy.Pathway))) {
				inputState.Click(pathways.Layout[pathways.JumpPathway].Action);
				passed.Add(enemy);
			}
			if (enemy.Interactivity is not (EntityInteractivity.Press or EntityInteractivity.HoldCritEffect))
				continue;
			inputState.Click(action);
			passed.Add(enemy);
			if (enemy is SustainBeam sustain)
				sustains.Add(sustain);
		}
		SustainHoldThink(ref inputState);
	}

	/// <summary>Holds the lane of each sustain until its end; drops the ones that ended.</summary>
	public void SustainHoldThink(ref InputState inputState) {
		sustains.RemoveWhere(sustain => sustain.Dead || conductor.Time > sustain.GetJudgementHitTime() + sustain.Length);
		foreach (var sustain in sustains)
			inputState.Hold(pathways.Layout[pathways.PrimaryPathway(sustain.Pathway)].Action);
	}

	public void Reset() {
		passed.Clear();
		sustains.Clear();
	}
}

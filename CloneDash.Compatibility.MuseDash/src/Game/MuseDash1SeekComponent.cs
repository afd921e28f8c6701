/*
 * Fast-forwards game state to a target time by replaying chart events and judging every enemy
 * whose judgement time comes earlier. For each step it forces the conductor's time to that moment,
 * so the components it calls act as if the moment were being played. Events are replayed before
 * enemies, and the forced time is removed after each step so live playback resumes from real time.
 */
using System;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game.Entities;
using CloneDash.Game.Input;
using CloneDash.Game.Logic;
using Nucleus;

namespace CloneDash.Game;

public class MuseDash1SeekComponent(
	AutoPlayer autoPlayer,
	MuseDash1CharacterComponent character,
	MuseDash1ChartComponent chart,
	Conductor conductor,
	FeverComponent fever,
	MuseDash1FeverFXComponent feverFX,
	RhythmGameLevel level,
	MashComponent mash,
	PathwaysComponent pathways,
	ISustainManager sustains
) : IRhythmGameComponent {
	private readonly AutoPlayer AutoPlayer = autoPlayer;
	private readonly MuseDash1CharacterComponent Character = character;
	private readonly MuseDash1ChartComponent Chart = chart;
	private readonly Conductor Conductor = conductor;
	private readonly FeverComponent Fever = fever;
	private readonly MuseDash1FeverFXComponent FeverFX = feverFX;
	private readonly MashComponent Mash = mash;
	private readonly PathwaysComponent Pathways = pathways;
	private readonly ISustainManager Sustains = sustains;

	public void Reset() {}

	public void SeekTo(double time) {
		// Seeking to zero or earlier leaves everything untouched.
		if(time <= 0) return;

		foreach(DashEvent e in Chart.Events)
			switch(e.TriggerType) {
				case EventTriggerType.TO:
					// TO events run from Time minus Length up to Time, and AtTime events run from
					// Time to Time plus Length; each edge that falls before the target is applied.
					// For example, seeking to 10 with an AtTime event at 8 and length 3 activates
					// the event and leaves it active, since 11 is not before 10.
					Conductor.ForceTimeTo(e.Time - e.Length);
					if(e.Time - e.Length < time)
						Chart.ActivateEvent(e);
					Conductor.ForceTimeTo(e.Time);
					if(e.Time < time)
						Chart.DeactivateEvent(e);
					break;
				case EventTriggerType.AtTime:
					Conductor.ForceTimeTo(e.Time);
					if(e.Time < time)
						Chart.ActivateEvent(e);
					Conductor.ForceTimeTo(e.Time + e.Length);
					if(e.Time + e.Length < time)
						Chart.DeactivateEvent(e);
					break;
			}

		Conductor.RemoveForcedTime();

		foreach(var ent in level.Entities)
			if(ent is DashEnemy enemy && enemy.GetJudgementHitTime() < time) {
				Conductor.ForceTimeTo(enemy.GetJudgementHitTime());
				enemy.JudgedTime = enemy.GetJudgementHitTime();
				if(Fever.ShouldExit && Fever.InFever)
					Fever.Exit();

				if(enemy is Masher masher) {
					Mash.EnterMashState(masher);
					// A masher receives all MaxHits hits inside a mash state, as if it had been
					// fully cleared.
					for (int i = 0; i < masher.MaxHits; i++) 
						masher.Hit(Pathways.PrimaryPathway(enemy.Pathway));
					Mash.ExitMashState(true);
					masher.RewardPlayer();
					AutoPlayer.MarkEntityAsPassed(enemy);
				}
				else if (enemy is SustainBeam beam) {
					beam.Hit(Pathways.PrimaryPathway(beam.Pathway));
					beam.RewardPlayer();
					AutoPlayer.MarkSustainAsActive(beam);
					
					// The release point sits just past the beam's end. For a beam at 4.0 with
					// length 2, release is 6.01; seeking to 5 forces time to 5 and keeps the
					// sustain active, so the HOLD animation plays at the end.
					double basicReleaseTime = beam.GetJudgementHitTime() + beam.Length + 0.01d;
					Conductor.ForceTimeTo(Math.Min(basicReleaseTime, time));
					InputState newState = new();
					AutoPlayer.SustainHoldThink(ref newState);
					AutoPlayer.MarkEntityAsPassed(enemy);
					if (time > basicReleaseTime)
						AutoPlayer.MarkSustainAsInactive(beam);
				}
				else {
					switch(enemy.Interactivity) {
						case EntityInteractivity.PROVIDES_FEVER:
							enemy.WasHitPerfect = true;
							enemy.Hit(Pathways.PrimaryPathway(enemy.Pathway));
							enemy.RewardPlayer();
							break;
						case EntityInteractivity.PROVIDES_HITSOUND:
							enemy.Hit(Pathways.PrimaryPathway(enemy.Pathway));
							enemy.RewardPlayer();
							break;
						case EntityInteractivity.AVOIDABLE:
							enemy.Pass();
							enemy.RewardPlayer();
							break;
					}

					AutoPlayer.MarkEntityAsPassed(enemy);
				}

				Conductor.RemoveForcedTime();
			}

		// fever
		if(Fever.InFever)
			FeverFX.Activate();

		// hold
		if(Sustains.IsSustaining())
			Character.PlayCharacterAnimation(CharacterAnimationType.HOLD);
	}
}

/*
 * More of MuseDash1JudgeComponent: the presses of one lane this frame. While mashing every press
 * goes to the masher; otherwise each press polls the lane, the character attacks, and a note in
 * its great window is hit (perfect inside its perfect window), a sustain starting its hold; the
 * enemies struck play the scene's hit sound.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game.Entities;
using CloneDash.Game.Input;

namespace CloneDash.Game;

public partial class MuseDash1JudgeComponent
{
	private void HitLogic(PathwayId pathway) {
		int clicks = Input.State.ClickCount(Pathways.Layout[pathway].Action), hits = 0;
		for (int i = 0; i < clicks; i++) {
			if (Mash.InMashState) {
				Mash.SubmitMashHit();
				continue;
			}
			if (!CanHit(pathway))
				break;

			PollResult result = Poll(new PollParams { Pathway = pathway, AmountOfTimesHit = i, HitsRemaining = clicks - i - 1 });
			if (Pathways.Layout.IsAirSide(pathway))
				Character.AttackAir(pathway, in result);
			else
				Character.AttackGround(pathway, result);
			LastAttackPathway = pathway;
			LastAttackTime = Conductor.Time;

			if (result.HitEntity is not DashEnemy entity)
				continue;
			EnterHitState();
			entity.WasHitPerfect = result.IsPerfect;
			entity.JudgedTime = GetJudgedTime(entity);
			entity.Hit(pathway, result.Precision);
			hits++;
			if (!level.IsSeeking && !SuppressHitMessages)
				events.Fire(new NoteHitGameEvent(entity, pathway, result.IsPerfect, result.Precision, Fever.InFever, result.EarlyLate));
			ExitHitState();
		}
		if (hits > 0)
			Hitsounds.Play(SceneSound.Hit, hits);
	}
}

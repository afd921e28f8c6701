/*
 * A note that takes two hits. The first hit in range records a judgement, moves the target to
 * EndTime, flips the pathway to its opposite and stuns the note. The second hit scores the worse
 * of the two judgements on the initial pathway. Swings while stunned but outside the end window
 * score tier 1 with no bonus.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Unbeatable.Internal;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelDoubleNote(NoteInfo info, UnbeatableWhiteLabelNoteComponents components) :
	UnbeatableWhiteLabelNote(info, components)
{
	private const double LATE_SECOND_HIT = 0.050;

	private UnbeatableWhiteLabelJudgement first;

	public double EndTime { get; } = info.GetEndTime() / 1000.0;

	public bool Stunned { get; private set; }

	public override bool Travelling => !Stunned;

	public override void Judge()
	{
		if (Dead)
			return;

		if (Stunned)
		{
			JudgeStunned();
			return;
		}

		if (WithinHitRange())
		{
			if (!IsSwungAt())
				return;

			Hit();
			first = Judged(false);
			TargetTime = EndTime;
			CurrentPathway = UnbeatableWhiteLabelPathways.Opposite(CurrentPathway);
			Stunned = true;
			return;
		}

		if (PastHitRange() && !IsPast)
		{
			CountMiss(Judged(true));

			// A missed first hit destroys the note only if PlayerCanHit holds, meaning a Mid
			// pathway or a press on this pathway.
			if (PlayerCanHit())
				Destroyed = true;

			IsPast = true;
		}
	}

	public override void OnReset()
	{
		base.OnReset();

		first = default;
		Stunned = false;
	}

	private void JudgeStunned()
	{
		var judge = Components.Judge;

		if (WithinHitRange())
		{
			if (!IsSwungAt())
				return;

			Hit();

			// Scales the second hit's offset by 0.66, e.g. 30 ms late is judged as about 19.8 ms
			// late.
			var last = new UnbeatableWhiteLabelJudgement((judge.Position - EndTime) * 0.66 + EndTime, EndTime, false);

			CountHit(UnbeatableWhiteLabelJudgement.Worst(first, last), InitialPathway);
		}
		else if (PastHitRange(TargetTime + LATE_SECOND_HIT))
		{
			CountMiss(Judged(true));
			Destroyed = true;
		}
		else if (IsSwungAt())
		{
			Hit();

			var judgement = Judged(false) with { TierOverride = 1, BonusOverride = 0 };

			CountHit(judgement, InitialPathway);
		}
	}
}

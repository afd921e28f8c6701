/*
 * A hold note. A hit in range records the start judgement, starts the player's hold and moves the
 * target to EndTime. While holding, releasing inside the EndTime window scores the worse of the
 * start and release judgements. Staying held past that window is a miss. Releasing early allows
 * RELEASE_GRACE seconds before missing.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Unbeatable.Internal;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelHoldNote(NoteInfo info, UnbeatableWhiteLabelNoteComponents components) :
	UnbeatableWhiteLabelNote(info, components)
{
	private const double RELEASE_GRACE = 0.075;

	private UnbeatableWhiteLabelJudgement start;
	/// <summary>
	/// Drained by judge.DeltaTime, e.g. 0.075 s is about five frames at 60 fps.
	/// </summary>
	private double releaseGrace = RELEASE_GRACE;

	public double EndTime { get; } = info.GetEndTime() / 1000.0;

	public bool Holding { get; private set; }

	public override bool Travelling => !Holding;

	/// <summary>
	/// Hidden from autoplay clicks while holding; the autoplayer keeps the hold through its
	/// held-note check instead.
	/// </summary>
	public override double? GetAutoplayTime() => Holding ? null : base.GetAutoplayTime();

	public override void Judge()
	{
		if (Dead)
			return;

		if (Holding)
		{
			JudgeHolding();
			return;
		}

		if (WithinHitRange())
		{
			if (!IsSwungAt())
				return;

			Hit();

			Holding = true;

			Components.Player.StartHold(this);

			start = Judged(false);
			TargetTime = EndTime;
		}
		else if (PastHitRange())
		{
			CountMiss(Judged(true));
			Destroyed = true;
		}
	}

	public override void OnReset()
	{
		base.OnReset();

		start = default;
		releaseGrace = RELEASE_GRACE;
		Holding = false;
	}

	private void JudgeHolding()
	{
		var judge = Components.Judge;

		if (judge.IsHeldAt(CurrentPathway))
		{
			// Still held after the end window closes counts as a miss.
			if (!PastHitRange(EndTime))
				return;

			Components.Player.StopHold(this);
			CountMiss(new UnbeatableWhiteLabelJudgement(judge.Position, EndTime, true));
			Destroyed = true;
		}
		else if (WithinHitRange(EndTime))
		{
			var last = new UnbeatableWhiteLabelJudgement((judge.Position - EndTime) * 0.66 + EndTime, EndTime, false);
			Components.Player.StopHold(this);
			Holding = false;
			CountHit(UnbeatableWhiteLabelJudgement.Worst(start, last));
		}
		else if (releaseGrace > 0)
		{
			releaseGrace -= judge.DeltaTime;
		}
		else
		{
			Components.Player.StopHold(this);
			CountMiss(new UnbeatableWhiteLabelJudgement(judge.Position, EndTime, true));
			Destroyed = true;
		}
	}
}

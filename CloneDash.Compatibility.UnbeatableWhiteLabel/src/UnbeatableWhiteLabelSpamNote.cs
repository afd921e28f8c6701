/*
 * A spam note. The first hit in range records a start judgement, moves the target to EndTime and
 * stuns the note. Further swings are counted in Swings. Once the position reaches EndTime, or a
 * swing lands within the end window, the note scores the start judgement.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Unbeatable.Internal;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelSpamNote(NoteInfo info, UnbeatableWhiteLabelNoteComponents components) :
	UnbeatableWhiteLabelNote(info, components)
{
	private UnbeatableWhiteLabelJudgement start;

	public double EndTime { get; } = info.GetEndTime() / 1000.0;

	public int Swings { get; private set; }

	public bool Stunned { get; private set; }

	public override bool Travelling => !Stunned;

	public override double? GetAutoplayTime() => Stunned ? null : base.GetAutoplayTime();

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

			Swings++;

			start = Judged(false);
			TargetTime = EndTime;

			Stunned = true;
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
		Swings = 0;
		Stunned = false;
	}

	private void JudgeStunned()
	{
		var judge = Components.Judge;

		if (judge.Position >= EndTime)
		{
			CountHit(start);
			return;
		}

		// Pins the target to the playhead while stunned.
		TargetTime = judge.Position;

		if (!IsSwungAt())
			return;

		Hit();

		Swings++;

		// A swing inside the EndTime window finishes the note with the start judgement.
		if (WithinHitRange(EndTime))
			CountHit(start);
	}
}

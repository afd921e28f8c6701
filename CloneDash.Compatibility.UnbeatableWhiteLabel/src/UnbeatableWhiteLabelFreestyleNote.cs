/*
 * A freestyle group made of a leader and the children added to it. Hitting the leader stuns it if
 * it has children, after which each child must be hit in order. The running worst judgement is
 * scored as one hit when the last child falls. A leader without children scores at once. Missing
 * the leader or the due child counts a miss and destroys the whole group.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Unbeatable.Internal;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelFreestyleNote(NoteInfo info, UnbeatableWhiteLabelNoteComponents components) :
	UnbeatableWhiteLabelNote(info, components)
{
	private readonly List<UnbeatableWhiteLabelFreestyleNote> children = [];

	/// <summary>
	/// hitChildren indexes the next child to hit; worst holds the poorest judgement so far.
	/// </summary>
	private int hitChildren;
	private UnbeatableWhiteLabelJudgement worst;

	public IReadOnlyList<UnbeatableWhiteLabelFreestyleNote> Children => children;

	public UnbeatableWhiteLabelFreestyleNote NextChild
		=> hitChildren < children.Count ? children[hitChildren] : null;

	public UnbeatableWhiteLabelFreestyleNote Parent { get; private set; }

	public bool Stunned { get; private set; }

	public override bool Travelling => !Stunned;

	public void AddChild(UnbeatableWhiteLabelFreestyleNote child)
	{
		children.Add(child);
		child.Parent = this;
	}

	public override double? GetAutoplayTime()
	{
		// Children report no autoplay time; a stunned leader reports its next child's target
		// instead, so autoplay presses for the children through the leader.
		if (Dead || Parent is not null)
			return null;

		return Stunned ? NextChild?.TargetTime : TargetTime;
	}

	public override void Judge()
	{
		if (Dead)
			return;

		if (Parent is not null)
		{
			JudgeChild();
			return;
		}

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

			if (children.Count == 0)
			{
				CountHit(Judged(false));
				return;
			}

			worst = Judged(false);
			Stunned = true;
		}
		else if (PastHitRange())
		{
			CountMiss(Judged(true));
			DestroyGroup(this);
		}
	}

	public override void OnReset()
	{
		base.OnReset();

		hitChildren = 0;
		worst = default;
		Stunned = false;
	}

	/// <summary>
	/// Marks the leader and its direct children destroyed; it does not descend further.
	/// </summary>
	private static void DestroyGroup(UnbeatableWhiteLabelFreestyleNote leader)
	{
		foreach (var child in leader.children)
			child.Destroyed = true;

		leader.Destroyed = true;
	}

	private void JudgeChild()
	{
		// A child only watches for a miss and removes itself once its leader is dead or destroyed.
		if (Parent.Dead || Parent.Destroyed)
		{
			Destroyed = true;
			return;
		}

		if (!PastHitRange())
			return;

		CountMiss(Judged(true));
		DestroyGroup(Parent);
	}

	private void JudgeStunned()
	{
		var child = NextChild;

		if (child?.WithinHitRange() == true)
		{
			if (!IsSwungAt())
				return;

			var judge = Components.Judge;
			// The same 0.66 offset scaling, measured from the child's HitTime.
			var last = new UnbeatableWhiteLabelJudgement((judge.Position - child.HitTime) * 0.66 + child.HitTime, child.HitTime, false);
			worst = UnbeatableWhiteLabelJudgement.Worst(worst, last);
			child.Destroyed = true;

			hitChildren++;

			// Only the final child counts the group's hit; earlier children register a pathway hit
			// alone.
			if (NextChild is null)
				CountHit(worst);
			else
				Hit();
		}
		else if (child is null || child.PastHitRange())
		{
			CountMiss(Judged(true));
			DestroyGroup(this);
		}
	}
}

/*
 * Simulates input while Enabled, writing clicks and holds into the frame's input state. Any
 * upcoming note whose autoplay time has arrived triggers a click: Top notes press Top, and every
 * other pathway, Mid included, presses Low. A low dodge is escaped by pressing Top at a computed
 * time. When the player is already high, a top dodge is escaped by pressing Low. A pathway stays
 * held while it is wanted this frame or while a live held note on it has not reached its EndTime.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game.Input;
using Nucleus.Types;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelAutoPlayer(
	UnbeatableWhiteLabelChartComponent chart,
	UnbeatableWhiteLabelJudgeComponent judge,
	UnbeatableWhiteLabelPlayerComponent player
) : IInputReceiver
{
	private const double DODGE_LEAD = 0.040;

	public bool Enabled;

	public bool ClaimsGameplayInput => Enabled;

	public void Poll(
		FrameState frameState,
		ref InputState inputState,
		InputAction? actionFilter = null)
	{
		if (!Enabled)
			return;

		var position = judge.Position;
		var wantsTop = false;
		var wantsLow = false;

		foreach (var note in judge.Upcoming.Values)
		{
			// Notes with no autoplay time, or whose time is still ahead of the position, are
			// skipped.
			if (note.GetAutoplayTime() is not { } time || position < time)
				continue;

			if (note.CurrentPathway == UnbeatableWhiteLabelPathways.Top)
				wantsTop = true;
			else
				wantsLow = true;
		}

		var dodgeLow = GetNextDodge(UnbeatableWhiteLabelPathways.Low);

		if (dodgeLow is not null && position >= GetDodgeTime(dodgeLow, UnbeatableWhiteLabelPathways.Top))
			wantsTop = true;

		if (player.Height == UnbeatableWhiteLabelPathways.Top)
		{
			var dodgeTop = GetNextDodge(UnbeatableWhiteLabelPathways.Top);

			if (dodgeTop is not null && position >= GetDodgeTime(dodgeTop, UnbeatableWhiteLabelPathways.Low))
				wantsLow = true;
		}

		if (wantsTop)
			inputState.Click(UnbeatableWhiteLabelActions.Top, 1);

		if (wantsLow)
			inputState.Click(UnbeatableWhiteLabelActions.Low, 1);

		if (wantsTop || IsHolding(UnbeatableWhiteLabelPathways.Top, position))
			inputState.Hold(UnbeatableWhiteLabelActions.Top, 1);

		if (wantsLow || IsHolding(UnbeatableWhiteLabelPathways.Low, position))
			inputState.Hold(UnbeatableWhiteLabelActions.Low, 1);
	}

	/// <summary>
	/// Times the dodge press within (target − 0.04, target + 0.16]. It returns the first upcoming
	/// note's time in that window that lies on Mid or on the press pathway, so one press serves
	/// both. E.g. a dodge at 10.000 with a Mid note at 10.100 gives 10.100; with no such note it
	/// gives 9.960.
	/// </summary>
	private double GetDodgeTime(UnbeatableWhiteLabelDodgeNote dodge, PathwayId pressPathway)
	{
		var min = dodge.TargetTime - DODGE_LEAD;
		var max = dodge.TargetTime + 0.2 - DODGE_LEAD;

		foreach (var note in judge.Upcoming.Values)
		{
			if (note.GetAutoplayTime() is not { } time || time <= min || time > max)
				continue;

			if (note.CurrentPathway == UnbeatableWhiteLabelPathways.Mid || note.CurrentPathway == pressPathway)
				return time;
		}

		return min;
	}

	/// <summary>
	/// Returns the first note in chart.Active order that is a dodge on the pathway and is neither
	/// past nor destroyed, or null.
	/// </summary>
	private UnbeatableWhiteLabelDodgeNote GetNextDodge(PathwayId pathway)
	{
		foreach (var note in chart.Active)
		{
			if (note is UnbeatableWhiteLabelDodgeNote dodge
				&& !note.IsPast && !note.Destroyed && dodge.CurrentPathway == pathway)
				return dodge;
		}

		return null;
	}

	/// <summary>
	/// Checks both held-note slots. A slot counts only while its note is non-null, not dead, on the
	/// pathway and before EndTime.
	/// </summary>
	private bool IsHolding(PathwayId pathway, double position)
		=> IsHolding(player.HeldNote, pathway, position) || IsHolding(player.SecondHeldNote, pathway, position);

	private static bool IsHolding(
		UnbeatableWhiteLabelHoldNote note,
		PathwayId pathway,
		double position
	) => note is not null && !note.Dead && note.CurrentPathway == pathway && position < note.EndTime;
}

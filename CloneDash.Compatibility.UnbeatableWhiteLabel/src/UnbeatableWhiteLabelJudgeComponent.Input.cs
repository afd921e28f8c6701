/*
 * The judge's reading of this frame's input: the lanes pressed and the lanes held.
 */
using CloneDash.Common.Gamemodes.MuseDash;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public partial class UnbeatableWhiteLabelJudgeComponent
{
	public bool PressedTop => input.State.ClickCount(UnbeatableWhiteLabelActions.Top) > 0;
	public bool PressedLow => input.State.ClickCount(UnbeatableWhiteLabelActions.Low) > 0;

	/// <summary>Mid is held while either lane is.</summary>
	public bool IsHeldAt(PathwayId pathway)
	{
		bool top = input.State.IsHeld(UnbeatableWhiteLabelActions.Top), low = input.State.IsHeld(UnbeatableWhiteLabelActions.Low);
		return pathway == UnbeatableWhiteLabelPathways.Mid ? top || low : pathway == UnbeatableWhiteLabelPathways.Top ? top : low;
	}
}

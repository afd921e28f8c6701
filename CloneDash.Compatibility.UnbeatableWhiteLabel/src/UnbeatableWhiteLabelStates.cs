/*
 * The player's states, and the kinds of same-time note pairs the judge reports.
 */
namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public enum UnbeatableWhiteLabelPlayerState
{
	AtRest,
	Airborne,
	Attacking,
	AttackingWide,
	HoldingTop,
	HoldingLow,
	/// <summary>The visuals' name for a player at rest.</summary>
	Standing = AtRest,
}

public enum UnbeatableWhiteLabelTwinKind
{
	None,
	Twin,
	Hold,
}

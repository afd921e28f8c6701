using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game.Input;
using Nucleus;
using Nucleus.Engine;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

/// <summary>
/// Made at startup so the actions exist before any bindings are looked up.
/// </summary>
[MarkForStaticConstruction]
public static class UnbeatableWhiteLabelActions
{
	public const string SET = "unbeatable";

	public static readonly InputAction Low = new(SET, UnbeatableWhiteLabelPathways.Low.ToActionName());
	/// <summary>
	/// Mid uses the shared PathwayId, not one from UnbeatableWhiteLabelPathways.
	/// </summary>
	public static readonly InputAction Mid = new(SET, PathwayId.Mid.ToActionName());
	public static readonly InputAction Top = new(SET, UnbeatableWhiteLabelPathways.Top.ToActionName());

	public static KeyBindSet Binds => Key.GetSet(SET);
}

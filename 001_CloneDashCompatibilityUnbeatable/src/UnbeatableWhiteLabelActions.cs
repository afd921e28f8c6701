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

	public static readonly InputAction Low = InputAction.Register($"{SET}/{UnbeatableWhiteLabelPathways.Low.ToActionName()}");
	public static readonly InputAction Mid = InputAction.Register($"{SET}/{UnbeatableWhiteLabelPathways.Mid.ToActionName()}");
	public static readonly InputAction Top = InputAction.Register($"{SET}/{UnbeatableWhiteLabelPathways.Top.ToActionName()}");

	public static KeyBindSet Binds => Key.GetSet(SET);
}

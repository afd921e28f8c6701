using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game.Input;
using Nucleus;
using Nucleus.Common.Input;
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

	/// <summary>
	/// The field initializers above register the actions before they are bound. Top is on the left
	/// hand's home keys, Low on the right hand's, Mid on the space bar.
	/// </summary>
	static UnbeatableWhiteLabelActions()
	{
		Top.BindDefault(SET, ButtonCode.D, ButtonCode.F);
		Mid.BindDefault(SET, ButtonCode.Space);
		Low.BindDefault(SET, ButtonCode.J, ButtonCode.K);
	}

	public static KeyBindSet Binds => Key.GetSet(SET);
}

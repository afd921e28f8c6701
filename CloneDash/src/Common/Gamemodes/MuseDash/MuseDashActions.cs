/*
 * Registers the three Muse Dash actions when the class is statically constructed and binds their
 * defaults in the "musedash" set. Binds reads that set back from the engine.
 */
namespace CloneDash.Common.Gamemodes.MuseDash;

using CloneDash.Game.Input;

using Nucleus;
using Nucleus.Common.Input;
using Nucleus.Engine;

[MarkForStaticConstruction]
public static class MuseDashActions 
{
	public const string SET = "musedash";

	public static readonly InputAction
		Air,
		Fever,
		Ground;

	static MuseDashActions()
	{
		Air = InputAction.Register("musedash/air");
		Fever = InputAction.Register("musedash/fever");
		Ground = InputAction.Register("musedash/ground");

		// The actions must already be registered above before BindDefault is called. Air and
		// ground each get four keys plus a side mouse button.
		Air.BindDefault(SET, ButtonCode.S, ButtonCode.D, ButtonCode.F, ButtonCode.G, ButtonCode.MOUSE_5);
		Ground.BindDefault(SET, ButtonCode.H, ButtonCode.J, ButtonCode.K, ButtonCode.L, ButtonCode.MOUSE_4);
		Fever.BindDefault(SET, ButtonCode.BACKSPACE);
	}

	public static KeyBindSet Binds => Nucleus.Engine.Key.GetSet(SET);
}

/*
 * Gameplay display settings kept between runs: how notes that were already hit or missed are drawn.
 */
using Nucleus;
using Nucleus.Commands;

namespace CloneDash.Settings;

public enum DeadEntityVisibility
{
	Visible,
	FadedColor,
	Hidden,
}

[MarkForStaticConstruction]
public static class GameSettings
{
	public static readonly ConVar deadentityvisibility = new("deadentityvisibility", "0", FCvar.Archive, "How notes already hit or missed are drawn: 0 as they are, 1 faded, 2 hidden.", 0, 2);

	public static DeadEntityVisibility DeadEntityVisibility => (DeadEntityVisibility)deadentityvisibility.GetInt();
}

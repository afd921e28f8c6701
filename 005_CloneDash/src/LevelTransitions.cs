/*
 * Moves the game between its levels: the main menu, and a song chart's level.
 */
using CloneDash.Scenes.Levels.MainMenu;

using Nucleus;

namespace CloneDash;

public static class LevelTransitions
{
	public static void LoadMainMenu()
	{
		EngineCore.LoadLevel(new MainMenuLevel());
	}
}

/*
 * Moves the game between its levels: the main menu, and a song chart's level, built by the chart's
 * gamemode behind the loading screen.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Songs;
using CloneDash.Scenes.Levels.MainMenu;

using Nucleus;

namespace CloneDash;

public static class LevelTransitions
{
	public static void LoadMainMenu()
	{
		EngineCore.LoadLevel(new MainMenuLevel());
	}

	/// <summary>
	/// A level whose content can't be had (a required content slot stays empty) goes back to the
	/// main menu with the reason.
	/// </summary>
	public static void LoadSongChart(string title, ISongChart chart, RhythmGameLoadParameters parms)
	{
		if (chart == null)
		{
			Logs.Warn("That song has no chart at that difficulty.");
			return;
		}

		Interlude.Begin(title);
		if (RhythmGameLevel.profilegameload.GetBool())
			StaticSequentialProfiler.Start();

		try
		{
			EngineCore.LoadLevel(chart.GetGamemode().Load(chart, parms));
		}
		catch (ContentSlotException ex)
		{
			Interlude.End();
			Logs.Warn($"Can't load '{chart.GetSong().FetchMetadata().Name}': {ex.Message}");
			LoadMainMenu();
		}
	}
}

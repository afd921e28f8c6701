/*
 * The main menu: the level the game opens on and returns to. It lists the songs of every song
 * source (favourites marked), shows a chosen song's charts and opens one, with or without
 * autoplay; the active character's and elfin's main-menu instances play and draw beside it.
 */
using CloneDash.Characters;
using CloneDash.Charts;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Common.Settings;
using CloneDash.Common.Songs;
using CloneDash.Elfins;
using Nucleus.Commands;
using Nucleus.Engine;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.Util;

using Raylib_cs;

namespace CloneDash.Scenes.Levels.MainMenu;

public class MainMenuLevel : Level
{
	private ICharacterMainMenuInstance? character;
	private IElfinMainMenuInstance? elfin;
	private Panel charts = null!;
	private CheckboxButton autoplay = null!;

	static MainMenuLevel() => FavoritesSystem.LoadFavorites();

	public override void Initialize(params object?[] args)
	{
		Panel songs = new(RootPanel) { Dock = Dock.Left, Size = new(420, 0), DockPadding = RectangleF.TLRB(8) };
		charts = new(RootPanel) { Dock = Dock.Left, Size = new(260, 0), DockPadding = RectangleF.TLRB(8) };
		autoplay = new(charts) { Dock = Dock.Bottom, Size = new(0, 36), Text = "Autoplay" };

		// Each module's song source, found as the stores find their providers.
		foreach (Type type in ReflectionTools.GetInheritorsOfAbstractType(typeof(BaseContiguousSongSource)))
			foreach (ISong song in ((BaseContiguousSongSource)Activator.CreateInstance(type, [null, null])!).Songs)
				new Button(songs, (FavoritesSystem.IsSongFavorited(song) ? "* " : "") + song.FetchMetadata().Name)
				{ Dock = Dock.Top, Size = new(0, 40), DockMargin = RectangleF.TLRB(2, 0, 0, 2) }
				.OnButtonClick += (_, _) => ShowCharts(song);

		character = CharacterMod.Instance.GetActive()?.CreateMainMenu();
		character?.PlayAudio();
		elfin = ElfinMod.Instance.GetActive()?.CreateMainMenu();

		// The menu is built again when the install, the character or the elfin changes.
		Steam.steam_library.OnChange += Reload;
		CharacterMod.Instance.PostChange += Reload;
		ElfinMod.Instance.PostChange += Reload;
	}

	private void Reload(ConVar self, scoped ReadOnlySpan<char> oldValue, double oldAsDouble) => LevelTransitions.LoadMainMenu();

	private void Reload<T>(T oldValue, T newValue) => LevelTransitions.LoadMainMenu();

	private void ShowCharts(ISong song)
	{
		foreach (Element button in charts.GetChildren())
			if (button != autoplay)
				button.Remove();

		foreach (ISongChart chart in song.GetCharts())
			new Button(charts, chart.FetchMetadata().Difficulty) { Dock = Dock.Top, Size = new(0, 40), DockMargin = RectangleF.TLRB(2, 0, 0, 2) }
			.OnButtonClick += (_, _) => LevelTransitions.LoadSongChart($"Loading '{song.FetchMetadata().Name}'...", chart,
				new RhythmGameLoadParameters().Set("Autoplay", autoplay.Checked));
	}

	public override void Think(FrameState frameState)
	{
		FavoritesSystem.Think();
		character?.Update();
		elfin?.Update();
	}

	public override void Render(FrameState frameState)
	{
		Raylib.DrawText("Clone Dash", 720, 40, 48, Raylib_cs.Color.White);
		character?.Render(new(frameState.WindowWidth * 0.62f, frameState.WindowHeight * 0.95f));
		elfin?.Render(new(frameState.WindowWidth * 0.85f, frameState.WindowHeight * 0.95f));
	}

	public override void OnUnload()
	{
		Steam.steam_library.OnChange -= Reload;
		CharacterMod.Instance.PostChange -= Reload;
		ElfinMod.Instance.PostChange -= Reload;
		character?.Dispose();
		elfin?.Dispose();
	}
}

/*
 * The ends of a Muse Dash 1 level on the install's canvases: a clear opens the victory screen with
 * the chart's best (an autoplayed clear keeps no score, a played one that beats the best is a new
 * best), a death opens the fail panel with the character's barrages and failure figure, and
 * md_dummyvictory previews the victory panel, its canvas behaviours captured, on the loaded level.
 */
using CloneDash;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Common.Settings;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using CloneDash.Game.Logic;
using CloneDash.Scenes;
using CloneDash.Scenes.Levels.MainMenu;
using Nucleus;
using Nucleus.Commands;
using Nucleus.UI;

namespace Tests.Game;

public class VictoryTests
{
	private const string HIGH_SCORE = "PnlVictory_3D/TxtHighScore/TxtValue", NEW_BEST = "PnlVictory_3D/TxtScore/TxtValue/TxtNewBest";

	/// <summary>Opens a chart of the stand-in install as the game does, with a Muse Dash 1 character.</summary>
	internal static RhythmGameLevel Open(string song, int difficulty, bool autoplay, string character = "bad_girl")
	{
		Steam.steam_library.SetValue(ContentTests.Library);
		ConsoleSystem.Exec($"character character/musedash1/{character}");
		LevelTransitions.LoadSongChart("", MuseDash1Compatibility.FindSong(song)!.GetSheet(difficulty)!,
			new RhythmGameLoadParameters().Set("Autoplay", autoplay));
		return (RhythmGameLevel)EngineCore.Level!;
	}

	private static T Panel<T>(Element root) where T : UnityCanvasPanel
	{
		List<T> panels = [];
		foreach (Element child in root.GetChildren())
			if (child is T panel)
				panels.Add(panel);
		return Assert.Single(panels);
	}

	private static void Play(RhythmGameLevel level, int frames)
	{
		for (int i = 0; i < frames; i++)
			level.Frame(default, 0.05);
	}

	[Fact]
	public void AutoplayedClearShowsTheBestAndKeepsNoScore()
	{
		// Chart 1 plays in scene_01, whose equaliser reads the level's services as the scene thinks.
		RhythmGameLevel level = Open("alpha_dawn", 1, autoplay: true);
		LocalHighScoreSystem.SetHighScore(level.GetSongChart(), 100);
		Play(level, 121);

		UnityCanvas canvas = Panel<StatisticsPanel>(level.RootPanel).Canvas;
		Assert.Equal("100", canvas.Find(HIGH_SCORE).Text!.Text);
		Assert.False(canvas.Find(NEW_BEST).Active);
		Assert.Equal(["ImgGradeGoldS"], canvas.Find("PnlVictory_3D/Grade").Children.Where(c => c.Active).Select(c => c.Name));
		Assert.Equal(100, LocalHighScoreSystem.GetHighScore(level.GetSongChart()));

		// Continue's handler, run as its click runs: in the panel's think, within the level's frame.
		Panel<StatisticsPanel>(level.RootPanel).Thinking += _ => LevelTransitions.LoadMainMenu();
		level.Frame(default, 0.05);
		Assert.IsType<MainMenuLevel>(EngineCore.Level);
	}

	[Fact]
	public void PlayedClearBeatingTheBestIsANewBest()
	{
		RhythmGameLevel level = Open("beta_drive", 1, autoplay: false);
		LocalHighScoreSystem.SetHighScore(level.GetSongChart(), 1);
		// The player's hands: the level was opened to be played, not autoplayed.
		level.Component<AutoPlayer>().Enabled = true;
		Play(level, 121);

		UnityCanvas canvas = Panel<StatisticsPanel>(level.RootPanel).Canvas;
		Assert.Equal("1", canvas.Find(HIGH_SCORE).Text!.Text);
		Assert.True(canvas.Find(NEW_BEST).Active);
		Assert.Equal(level.Component<ScoreComponent>().Value, LocalHighScoreSystem.GetHighScore(level.GetSongChart()));
	}

	[Fact]
	public void DeathShowsTheFailPanelWithTheCharactersBarrages()
	{
		RhythmGameLevel level = Open("alpha_dawn", 3, autoplay: false, character: "bass_girl");
		// The second big enemy kills at 2 s; the panel shows a second later.
		Play(level, 50);
		UnityCanvasPanel panel = Panel<UnityCanvasPanel>(level.RootPanel);
		Assert.False(panel.Visible);
		Play(level, 30);

		Assert.True(panel.Visible);
		Assert.NotNull(panel.Canvas.Find("GirlShow/Point").CustomRender);
		Assert.True(level.Component<MuseDash1HudComponent>().UI!.ShowingFailureScreen());
		Assert.Equal(["Again!", "So close!", "Again!", "So close!"], Enumerable.Range(1, 4).Select(i => panel.Canvas.Find($"Barrage/TxtBarrage{i}").Text!.Text));
	}

	[Fact]
	public void DummyVictoryPreviewsTheGradeOnTheMenu()
	{
		Steam.steam_library.SetValue(ContentTests.Library);
		LevelTransitions.LoadMainMenu();
		ConsoleSystem.Exec("md_advancedjudgment 0; md_dummyvictory B; md_advancedjudgment 1");

		UnityCanvas canvas = Panel<StatisticsPanel>(EngineCore.Level!.RootPanel).Canvas;
		Assert.Equal(["ImgGradeB"], canvas.Find("PnlVictory_3D/Grade").Children.Where(c => c.Active).Select(c => c.Name));
		Assert.False(canvas.Find("PnlVictory_3D/DetailInfo/Other/AdvJudgment").Active);
		Assert.Null(canvas.Find("PnlVictory_3D/TxtHighScore").Text);
	}
}

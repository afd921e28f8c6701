/*
 * The main menu as the game opens it through the level transitions: it lists the songs of every
 * song source of the stand-in installs, opens a chosen chart with autoplay in its own gamemode, and
 * the UNBEATABLE [white label] level's end comes back to it.
 */
using CloneDash;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Compatibility.UnbeatableWhiteLabel;
using CloneDash.Scenes.Levels.MainMenu;
using Nucleus;
using Nucleus.Common.Input;
using Nucleus.Types;
using Nucleus.UI;

namespace Tests.Game;

public class MainMenuTests
{
	[Fact]
	public void TheMenuListsEverySourceAndAnUnbeatableSongPlaysThroughAndComesBack()
	{
		Steam.steam_library.SetValue(ContentTests.Library);
		LevelTransitions.LoadMainMenu();
		MainMenuLevel menu = Assert.IsType<MainMenuLevel>(EngineCore.Level);
		Click(menu, "white_noise");
		Assert.Superset(new HashSet<string> { "Alpha Dawn", "Beta Drive", "Beta Bloom", "white_noise", "Easy", "Normal" },
			Buttons(menu.RootPanel).Select(b => b.Text.ToString()).ToHashSet());

		Click(menu, "Autoplay");
		Click(menu, "Normal");
		RhythmGameLevel level = Assert.IsType<RhythmGameLevel>(EngineCore.Level);
		Assert.IsType<UnbeatableWhiteLabelGamemode>(level.GetGamemode());
		for (int i = 0; i < 160; i++)
			level.Frame(default, 0.05);
		Assert.True(level.Component<ResultComponent>().Cleared);

		Click(level, "Continue");
		Assert.IsType<MainMenuLevel>(EngineCore.Level);
	}

	private static IEnumerable<Button> Buttons(Element element)
	{
		foreach (Element child in element.GetChildren())
			foreach (Button button in child is Button found ? [found] : Buttons(child))
				yield return button;
	}

	/// <summary>Lays the level's UI out, then presses and releases the mouse on the button.</summary>
	private static void Click(Nucleus.Engine.Level level, string text)
	{
		level.Frame(Mouse(default, false), 0);
		Vector2F at = Buttons(level.RootPanel).First(b => b.Text.SequenceEqual(text)).RenderBounds.Pos + new Vector2F(4, 4);
		level.Frame(Mouse(at, true), 0);
		level.Frame(Mouse(at, false), 0);
	}

	private static FrameState Mouse(Vector2F at, bool down) => new()
	{
		WindowWidth = 1600, WindowHeight = 900,
		Mouse = new MouseState { MousePos = at, Down = down ? [ButtonCode.MouseLeft] : [], Pressed = down ? [ButtonCode.MouseLeft] : [] }
	};
}

/*
 * The main menu: the level the game opens on and returns to. Songs are opened from the console.
 */
using Nucleus.Engine;
using Nucleus.Types;

using Raylib_cs;

namespace CloneDash.Scenes.Levels.MainMenu;

public class MainMenuLevel : Level
{
	public override void Render(FrameState frameState)
	{
		Raylib.DrawText("Clone Dash", 40, 40, 48, Raylib_cs.Color.White);
		Raylib.DrawText("Type a command at the console, e.g. md1level <song> <difficulty> [autoplay]", 40, 110, 20, Raylib_cs.Color.LightGray);
	}
}

/*
 * The console: a typed line sets one of the game's ConVars, which the level it changes follows,
 * and the bare name prints the value.
 */
using CloneDash.Common.Game;
using CloneDash.Game;
using Nucleus.Commands;
using Tests.Game;

namespace Tests.Engine;

public class ConsoleTests
{
	[Fact]
	public void TypedMusicSpeedPlaysTheLevelFasterAndPrints()
	{
		RhythmGameLevel level = Md1LevelTests.Open(2, autoplay: true);
		Conductor conductor = level.Component<Conductor>();
		StringWriter output = new();
		TextWriter old = Console.Out;
		try
		{
			for (int i = 0; i < 10; i++)
				level.Frame(default, 0.05);
			ConsoleSystem.Exec("musicspeed 2");
			for (int i = 0; i < 10; i++)
				level.Frame(default, 0.05);
			Assert.Equal(1.5, conductor.Time, 3);

			Console.SetOut(output);
			ConsoleSystem.Exec("musicspeed");
		}
		finally { Console.SetOut(old); ConsoleSystem.Exec("musicspeed 1"); }
		Assert.Contains("musicspeed = \"2\"", output.ToString());
	}
}

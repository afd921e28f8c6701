/*
 * The console: typed lines run commands and set ConVars through the parser, and archived ConVars
 * survive a save and a load.
 */
using CloneDash.Common.Game;
using Nucleus;
using Nucleus.Commands;

namespace Tests.Engine;

public class ConsoleTests
{
	/// <summary>As at the engine's start, so the marked classes' ConVars and commands exist.</summary>
	public ConsoleTests() => EngineCore.RunStaticConstructors();

	[Fact]
	public void TypedLineSetsConVarAndPrintsIt()
	{
		ConsoleSystem.Exec("gameevents_debug 1");
		Assert.True(GameEventManager.gameevents_debug.GetBool());

		StringWriter output = new();
		TextWriter old = Console.Out;
		Console.SetOut(output);
		try { ConsoleSystem.Exec("gameevents_debug"); }
		finally { Console.SetOut(old); ConsoleSystem.Exec("gameevents_debug 0"); }
		Assert.Contains("gameevents_debug = \"1\"", output.ToString());
	}

	[Fact]
	public void ValuesAreClampedToTheRangeAndChangesAreReported()
	{
		List<(string Old, double OldNumber)> changes = [];
		ConVar speed = new("test_speed", "1", FCvar.None, "", 0.1, 4, (cv, old, oldNumber) => changes.Add((old.ToString(), oldNumber)));

		ConsoleSystem.Exec("test_speed 9");
		Assert.Equal(4, speed.GetDouble());
		ConsoleSystem.Exec("test_speed 0.01");
		Assert.Equal(0.1, speed.GetDouble());
		ConsoleSystem.Exec("test_speed 0.1");
		Assert.Equal([("1", 1d), ("4", 4d)], changes);
	}

	[Fact]
	public void ArchivedConVarSurvivesSaveAndLoad()
	{
		string root = EnginePaths.Root;
		EnginePaths.Root = Directory.CreateTempSubdirectory().FullName;
		try
		{
			ConsoleSystem.ReloadArchive();
			ConVar saved = new("test_archived", "a", FCvar.Archive, "");
			ConsoleSystem.Exec("test_archived \"b c\"");
			Assert.True(File.Exists(ConsoleSystem.ArchiveFile));

			// The next start reads the cfg file anew.
			ConsoleSystem.ReloadArchive();
			ConVar loaded = new("test_archived", "a", FCvar.Archive, "");
			Assert.Equal("b c", loaded.GetString().ToString());
		}
		finally
		{
			EnginePaths.Root = root;
			ConsoleSystem.ReloadArchive();
		}
	}
}

/*
 * The game's start: builds the engine, loads the game modules that sit beside the game so the mod
 * stores find their providers, and opens the main menu.
 */
using System.Reflection;

using Nucleus;
using Nucleus.Common.Engine;
using Nucleus.Engine;
using Nucleus.NewEngine;

namespace CloneDash;

internal class Program : IGameDLL
{
	static void Main(string[] args)
	{
		var cl = new CommandLineParser();
		cl.CreateCmdLine(Environment.CommandLine);

		// Modules are the CloneDash.*.dll files beside the game.
		foreach (string module in Directory.GetFiles(AppContext.BaseDirectory, "CloneDash.*.dll"))
			Assembly.LoadFrom(module);

		var engine = new EngineBuilder(cl)
			.WithComponent<IGameDLL, Program>()
			.WithStandardComponents()
			.Build();

		var engineAPI = (IEngineAPI)engine;
		engineAPI.SetStartupInfo(new StartupInfo
		{
			AppName = "Clone Dash",
			AppIdentifier = "com.github.exampledev.CloneDash",
			AppCreator = "Example Developer (github/exampledev)",
			AppURL = "https://github.com/exampledev/CloneDash",
			AppType = AppType.Game,
		});

		using var serviceScope = new ServiceLocatorScope((IServiceProvider)engine);
		engineAPI.Run();
	}

	public void Init()
	{
		LevelTransitions.LoadMainMenu();
	}
}

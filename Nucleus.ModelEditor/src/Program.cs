/*
 * Parses the process command line, builds an engine with this class registered as its game
 * component plus the standard components, sets the app's startup info, and runs it; Init loads the
 * model editor level.
 */
using Nucleus.Common;
using Nucleus.Common.Engine;
using Nucleus.Common.Filesystem;
using Nucleus.Engine;
using Nucleus.Filesystem;
using Nucleus.NewEngine;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

internal class Program : IGameDLL {
	static void Main(string[] args) {
		var cl = new CommandLineParser();
		cl.CreateCmdLine(Environment.CommandLine);

		var engine = new EngineBuilder(cl)
			.WithComponent<IGameDLL, Program>()
			.WithStandardComponents()
			.Build();



		// The built engine is cast to reach its API for startup info and running.
		var engineAPI = (IEngineAPI)engine;
		engineAPI.SetStartupInfo(new StartupInfo {
			AppName = "Nucleus - Model v4 Editor",
			AppIdentifier = "com.github.exampledev.NucleusModelEditor",
			AppCreator = "Example Developer (github/exampledev)",
			AppURL = "https://github.com/exampledev/CloneDash",
			AppType = AppType.Visual_Novel, // maybe one day we'll add more
		});

		// The using declaration keeps this scope open for the whole of Run and disposes it when
		// Main returns.
		using var serviceScope = new ServiceLocatorScope((IServiceProvider)engine);
		engineAPI.Run();
	}

	public void Init() {
		EngineCore.LoadLevel(new ModelEditor());
	}
}

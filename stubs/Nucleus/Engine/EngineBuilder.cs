/*
 * Stand-in for the engine: builds the engine from its components (a DI container), and the engine
 * that opens the window and runs the frame loop until the window closes.
 */
using Microsoft.Extensions.DependencyInjection;
using Nucleus.Audio;
using Nucleus.Commands;
using Nucleus.Common;
using Nucleus.Common.Engine;
using Nucleus.Engine;
using Nucleus.Types;
using Raylib_cs;

namespace Nucleus.NewEngine;

public class EngineBuilder(CommandLineParser commandLine)
{
	private readonly ServiceCollection services = [];

	public EngineBuilder WithComponent<TService, TImplementation>() where TService : class where TImplementation : class, TService
	{
		services.AddSingleton<TService, TImplementation>();
		return this;
	}

	/// <summary>The components every program gets.</summary>
	public EngineBuilder WithStandardComponents()
	{
		services.AddSingleton(commandLine);
		return this;
	}

	public Engine Build() => new(services.BuildServiceProvider(), commandLine);
}

public sealed class Engine : IEngineAPI, IServiceProvider, IDisposable
{
	private readonly ServiceProvider services;
	private readonly CommandLineParser commandLine;
	private StartupInfo startupInfo = new();

	internal Engine(ServiceProvider services, CommandLineParser commandLine)
	{
		this.services = services;
		this.commandLine = commandLine;
	}

	public object? GetService(Type serviceType) => services.GetService(serviceType);

	public void SetStartupInfo(StartupInfo info) => startupInfo = info;

	public void Run()
	{
		MainThread.Claim();
		StaticSequentialProfiler.MainThreadID = Environment.CurrentManagedThreadId;
		CommandLineGlobals.Set(commandLine);
		EngineCore.RunStaticConstructors();

		Raylib.SetConfigFlags(ConfigFlags.ResizableWindow);
		Raylib.InitWindow(1600, 900, startupInfo.AppName);
		Raylib.SetExitKey(KeyboardKey.Null);
		EngineCore.WindowOpen = true;
		Raylib.InitAudioDevice();
		RaylibAudioSystem.DeviceOpen = Raylib.IsAudioDeviceReady();

		StartConsoleReader();
		services.GetRequiredService<IGameDLL>().Init();
		foreach (string line in commandLine.GetPlusCommands())
			ConsoleSystem.Queue(line);

		while (!Raylib.WindowShouldClose())
		{
			double frameStart = Raylib.GetTime();
			MainThread.RunQueued();
			ConsoleSystem.RunQueued();
			(CommonDependencies.audiosystem as RaylibAudioSystem)?.UpdateAutomatic();
			FrameState frameState = EngineCore.ReadFrameState();
			Level? level = EngineCore.Level;
			level?.Frame(frameState, Raylib.GetFrameTime());

			Raylib.BeginDrawing();
			Raylib.ClearBackground(Raylib_cs.Color.Black);
			// A level replaced during its frame is not drawn; the new one is from the next frame on.
			if (level == EngineCore.Level)
				level?.RenderFrame(frameState);
			if (PanicSystem.Interrupting is { } interrupt)
			{
				interrupt();
				if (frameState.Keyboard.Pressed.Count != 0)
					PanicSystem.Dismiss();
			}
			Raylib.EndDrawing();
			RaylibInput.Collect();
			// The rest of the 60 Hz frame is waited out polling input every millisecond, so presses
			// and clicks between two frames reach the next one.
			while (Raylib.GetTime() - frameStart < 1.0 / 60)
			{
				Thread.Sleep(1);
				Raylib.PollInputEvents();
				RaylibInput.Collect();
			}
		}

		EngineCore.Level?.OnUnload();
		EngineCore.WindowOpen = false;
		Raylib.CloseWindow();
	}

	/// <summary>Reads typed console lines from standard input until it closes.</summary>
	private static void StartConsoleReader()
	{
		Thread reader = new(() =>
		{
			while (Console.In.ReadLine() is { } line)
				ConsoleSystem.Queue(line);
		}) { IsBackground = true, Name = "Console input" };
		reader.Start();
	}

	public void Dispose() => services.Dispose();
}

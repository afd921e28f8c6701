/*
 * Stand-in for the engine: the running engine's current level, its window, and the static
 * constructors of [MarkForStaticConstruction] classes.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Nucleus.Commands;
using Nucleus.Engine;
using Nucleus.Types;
using Raylib_cs;

namespace Nucleus;

public static partial class EngineCore
{
	public static ConVar developer = new("developer", "0", FCvar.None, "Shows developer information.");

	public static Level? Level { get; private set; }
	public static bool LoadingLevel { get; private set; }
	public static EngineWindow Window { get; } = new();

	/// <summary>True once a Raylib window is open; tests run without one.</summary>
	public static bool WindowOpen { get; internal set; }

	public static float GetWindowWidth() => WindowOpen ? Raylib.GetScreenWidth() : 1600;
	public static float GetWindowHeight() => WindowOpen ? Raylib.GetScreenHeight() : 900;

	/// <summary>Unloads the current level and initializes the new one.</summary>
	public static void LoadLevel(Level level, params object?[] args)
	{
		LoadingLevel = true;
		try
		{
			Level?.OnUnload();
			Level = level;
			level.Initialize(args);
		}
		finally
		{
			LoadingLevel = false;
		}
	}

	public static void SetMouseCursor(MouseCursor cursor)
	{
		if (WindowOpen)
			Raylib.SetMouseCursor(cursor);
	}

	private static readonly HashSet<Assembly> constructed = [];

	/// <summary>
	/// Runs the static constructors of every [MarkForStaticConstruction] class in the loaded
	/// assemblies and registers their [ConCommand] methods; each assembly once.
	/// </summary>
	public static void RunStaticConstructors()
	{
		foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			if (!constructed.Add(assembly))
				continue;
			Type[] types;
			try { types = assembly.GetTypes(); }
			catch (ReflectionTypeLoadException ex) { types = [.. ex.Types.OfType<Type>()]; }
			foreach (Type type in types)
			{
				if (type.GetCustomAttribute<MarkForStaticConstructionAttribute>() == null)
					continue;
				RuntimeHelpers.RunClassConstructor(type.TypeHandle);
				ConsoleSystem.RegisterAttributeCommands(type);
			}
		}
	}

	/// <summary>The frame's input, read from the window.</summary>
	internal static FrameState ReadFrameState() => RaylibInput.Read();
}

public class EngineWindow
{
	public OSMonitor Monitor => new();

	public Vector2F Position
	{
		get => EngineCore.WindowOpen ? Raylib.GetWindowPosition() : Vector2F.Zero;
		set { if (EngineCore.WindowOpen) Raylib.SetWindowPosition((int)value.X, (int)value.Y); }
	}

	public Vector2F Size
	{
		get => new(EngineCore.GetWindowWidth(), EngineCore.GetWindowHeight());
		set { if (EngineCore.WindowOpen) Raylib.SetWindowSize((int)value.X, (int)value.Y); }
	}

	public void ClearBackground(Common.Types.Color color)
	{
		if (EngineCore.WindowOpen)
			Raylib.ClearBackground(color);
	}
}

public class OSMonitor
{
	private static int Current => EngineCore.WindowOpen ? Raylib.GetCurrentMonitor() : 0;
	public Vector2F Position => EngineCore.WindowOpen ? Raylib.GetMonitorPosition(Current) : Vector2F.Zero;
	public Vector2F Size => EngineCore.WindowOpen ? new(Raylib.GetMonitorWidth(Current), Raylib.GetMonitorHeight(Current)) : new(1920, 1080);
}

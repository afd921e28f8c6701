/*
 * Stand-in for the engine: the console. It keeps every ConVar and ConCommand by name, runs typed
 * lines (queued from any thread, run on the main thread), registers [ConCommand] methods, and
 * keeps archived ConVars in cfg/config.cfg, read back at the next start.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Nucleus.Common.Commands;

namespace Nucleus.Commands;

public static class ConsoleSystem
{
	private static readonly Dictionary<string, ConCommandBase> commands = new(StringComparer.OrdinalIgnoreCase);
	private static readonly ConcurrentQueue<string> pending = new();
	private static Dictionary<string, string>? archived;

	/// <summary>The cfg file that archived ConVars are written to.</summary>
	public static string ArchiveFile => Path.Combine(EnginePaths.Root, "cfg", "config.cfg");

	internal static void Register(ConCommandBase command)
	{
		lock (commands)
			if (!commands.TryAdd(command.Name, command))
				Logs.Warn($"The console command '{command.Name}' was already registered.");
	}

	public static ConCommandBase? Find(string name)
	{
		lock (commands)
			return commands.GetValueOrDefault(name);
	}

	public static ConCommandBase[] GetAll()
	{
		lock (commands)
			return [.. commands.Values.OrderBy(c => c.Name)];
	}

	/// <summary>Runs one console line now: "name args...", or several split by ';'.</summary>
	public static void Exec(string line)
	{
		foreach (string part in line.Split(';'))
		{
			TokenizedCommand args = new(part);
			if (args.ArgC == 0)
				continue;
			string name = args.Arg(0).ToString();
			ConCommandBase? command = Find(name);
			if (command == null)
			{
				Logs.Warn($"Unknown command: {name}");
				continue;
			}
			try
			{
				command.Execute(in args);
			}
			catch (Exception ex)
			{
				Logs.Error($"{name}: {ex}");
			}
		}
	}

	/// <summary>Queues a line to run on the main thread at the next frame.</summary>
	public static void Queue(string line) => pending.Enqueue(line);

	public static void RunQueued()
	{
		while (pending.TryDequeue(out string? line))
			Exec(line);
	}

	/// <summary>Registers the [ConCommand] static methods of a type.</summary>
	public static void RegisterAttributeCommands(Type type)
	{
		foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
		{
			if (method.GetCustomAttribute<ConCommandAttribute>() is not { } attribute)
				continue;
			ConCommandFn fn = method.CreateDelegate<ConCommandFn>();
			_ = new ConCommand(attribute.Name ?? method.Name, fn, attribute.Description);
		}
	}

	/// <summary>
	/// The saved value of an archived ConVar, read once from the cfg file.
	/// </summary>
	internal static string? TakeArchivedValue(ConVar convar)
	{
		if ((convar.Flags & FCvar.Archive) == 0)
			return null;
		archived ??= ReadArchive();
		return archived.GetValueOrDefault(convar.Name);
	}

	private static Dictionary<string, string> ReadArchive()
	{
		Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
		if (!File.Exists(ArchiveFile))
			return values;
		foreach (string line in File.ReadAllLines(ArchiveFile))
		{
			TokenizedCommand args = new(line);
			if (args.ArgC >= 2)
				values[args.Arg(0).ToString()] = args.Arg(1).ToString();
		}
		return values;
	}

	/// <summary>Writes every archived ConVar to the cfg file, one "name "value"" a line.</summary>
	public static void SaveArchive()
	{
		archived ??= ReadArchive();
		lock (commands)
			foreach (ConCommandBase command in commands.Values)
				if (command is ConVar convar && (convar.Flags & FCvar.Archive) != 0)
					archived[convar.Name] = convar.GetString().ToString();
		Directory.CreateDirectory(Path.GetDirectoryName(ArchiveFile)!);
		File.WriteAllLines(ArchiveFile, archived.OrderBy(x => x.Key).Select(x => $"{x.Key} \"{x.Value}\""));
	}

	/// <summary>Forgets the values read from the cfg file, so the next read sees it anew.</summary>
	public static void ReloadArchive() => archived = null;
}

/*
 * Stand-in for the engine: the program's command line. "-name [value]" is a parameter;
 * "+command args..." is a console line run after start-up.
 */
namespace Nucleus
{
	public struct ParmInfo
	{
		public string Name;
		public string? Value;
	}

	public class CommandLineParser
	{
		private readonly List<string> tokens = [];

		public void CreateCmdLine(string commandLine)
		{
			tokens.Clear();
			tokens.AddRange(new Common.Commands.TokenizedCommand(commandLine).Arguments());
		}

		public bool CheckParm(string name, ref ParmInfo info)
		{
			ParmInfo? found = null;
			if (!CheckParm(name, ref found))
				return false;
			info = found.Value;
			return true;
		}

		public bool CheckParm(string name, ref ParmInfo? info)
		{
			int index = tokens.FindIndex(t => t.Equals(name, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
				return false;
			string? value = index + 1 < tokens.Count && tokens[index + 1][0] is not ('-' or '+') ? tokens[index + 1] : null;
			info = new ParmInfo { Name = name, Value = value };
			return true;
		}

		/// <summary>The "+command args" lines, in order, without the plus.</summary>
		public IEnumerable<string> GetPlusCommands()
		{
			for (int i = 0; i < tokens.Count; i++)
			{
				if (!tokens[i].StartsWith('+') || tokens[i].Length < 2)
					continue;
				List<string> line = [tokens[i][1..]];
				while (i + 1 < tokens.Count && !tokens[i + 1].StartsWith('+') && !tokens[i + 1].StartsWith('-'))
					line.Add(tokens[++i]);
				// A quoted "+command args" is a whole line; later arguments with spaces stay one argument.
				yield return string.Join(' ', line.Select((a, n) => n > 0 && a.Contains(' ') ? $"\"{a}\"" : a));
			}
		}
	}

	public static class CommandLineGlobals
	{
		private static CommandLineParser commandLine = new();

		internal static void Set(CommandLineParser parser) => commandLine = parser;

		public static CommandLineParser CommandLine() => commandLine;
	}
}

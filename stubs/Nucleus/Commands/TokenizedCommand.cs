/*
 * Stand-in for the engine: a console line split into arguments. Argument 0 is the command's name;
 * double-quoted text is one argument.
 */
namespace Nucleus.Common.Commands;

public readonly struct TokenizedCommand
{
	private readonly string[] args;

	public TokenizedCommand(string line)
	{
		List<string> tokens = [];
		int i = 0;
		while (i < line.Length)
		{
			if (char.IsWhiteSpace(line[i])) { i++; continue; }
			int start;
			if (line[i] == '"')
			{
				start = ++i;
				while (i < line.Length && line[i] != '"') i++;
				tokens.Add(line[start..i]);
				i++;
				continue;
			}
			start = i;
			while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
			tokens.Add(line[start..i]);
		}
		args = [.. tokens];
	}

	public int ArgC => args?.Length ?? 0;

	public IReadOnlyList<string> Arguments() => args ?? [];

	/// <summary>The whole text after the command's name.</summary>
	public string ArgsString => string.Join(' ', (args ?? []).Skip(1));

	public ReadOnlySpan<char> Arg(int index) => args != null && index < args.Length ? args[index] : ReadOnlySpan<char>.Empty;
	public ReadOnlySpan<char> ArgS(int index) => Arg(index);

	/// <summary>The argument as a number, or the fallback where it is missing or no number.</summary>
	public double Arg(int index, double fallback) => double.TryParse(Arg(index), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : fallback;
	public int Arg(int index, int fallback) => int.TryParse(Arg(index), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : fallback;
}

/*
 * Stand-in for the engine: what ConVars and ConCommands share, and the console's registry of them.
 */
using Nucleus.Common.Commands;

namespace Nucleus.Commands;

[Flags]
public enum FCvar
{
	None = 0,
	/// <summary>Written to the cfg file and read back at the next start.</summary>
	Archive = 1 << 0,
	ARCHIVE = Archive, Save = Archive, Saved = Archive,
	/// <summary>Sent as user info; kept for the callers, no behaviour of its own here.</summary>
	UserInfo = 1 << 1,
	USERINFO = UserInfo,
	/// <summary>A level may override the value; kept for the callers, no behaviour of its own here.</summary>
	LevelOverride = 1 << 2,
}

public delegate void AutocompleteFn(ConCommandBase cmd, string argsStr, TokenizedCommand args, int curArgPos, ref string[]? returns, ref string[]? returnHelp);

public abstract class ConCommandBase
{
	public string Name { get; }
	public string HelpString { get; }
	public FCvar Flags { get; }
	public AutocompleteFn? OnAutocomplete;

	protected ConCommandBase(string name, string help, FCvar flags)
	{
		Name = name;
		HelpString = help;
		Flags = flags;
		ConsoleSystem.Register(this);
	}

	public abstract void Execute(in TokenizedCommand args);
}

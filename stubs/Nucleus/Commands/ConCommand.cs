/*
 * Stand-in for the engine: a console command, made either by the constructor or by
 * [ConCommand] on a static method (registered when its class is statically constructed).
 */
using Nucleus.Common.Commands;

namespace Nucleus.Commands;

public delegate void ConCommandFn(ConCommand cmd, in TokenizedCommand args);

public class ConCommand : ConCommandBase
{
	private readonly ConCommandFn callback;

	public ConCommand(string name, ConCommandFn callback, string help = "") : this(name, callback, null, help) { }

	public ConCommand(string name, ConCommandFn callback, AutocompleteFn? autocomplete, string help = "") : base(name, help, FCvar.None)
	{
		this.callback = callback;
		OnAutocomplete = autocomplete;
	}

	public override void Execute(in TokenizedCommand args) => callback(this, in args);
}

/// <summary>
/// Makes a static method (ConCommand, in TokenizedCommand) a command; the name defaults to the
/// method's.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ConCommandAttribute(string? name = null, string? description = null) : Attribute
{
	public string? Name { get; } = name;
	public string Description { get; } = description ?? "";
}

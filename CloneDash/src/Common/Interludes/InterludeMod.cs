/*
 * Defines the store of interlude providers and descriptors, plus an "interludes" console command
 * that prints them all. The static constructor touches Instance, so the store is fetched as soon
 * as this type is statically constructed.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Songs;

using Microsoft.Extensions.DependencyInjection;

using Nucleus;
using Nucleus.Commands;
using Nucleus.Common.Commands;
using Nucleus.Core;
using Nucleus.Engine;


namespace CloneDash.Common.Interludes;

[MarkForStaticConstruction]
public sealed class InterludeMod : ModStore<IInterludeProvider, IInterludeDescriptor>
{
	public static ConCommand interludes = new ConCommand("interludes", (ConCommand cmd, in TokenizedCommand tcmd) => Instance.PrintAll(), "Prints all available interludes");

	static InterludeMod()
	{
		_ = Instance;
	}

	public InterludeMod() : base("Interludes", "interlude")
	{

	}

	/// <summary>
	/// Resolved through ModStores on every access.
	/// </summary>
	public static InterludeMod Instance => ModStores.Get<InterludeMod>();
}

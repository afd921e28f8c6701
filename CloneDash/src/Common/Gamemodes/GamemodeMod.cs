/*
 * Defines the store of gamemode providers and descriptors. It also registers a "gamemodes" console
 * command that prints every descriptor, indented, through the log.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Songs;

using Microsoft.Extensions.DependencyInjection;

using Nucleus;
using Nucleus.Commands;
using Nucleus.Common.Commands;
using Nucleus.Coroutine;
using Nucleus.Core;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace CloneDash.Common.Gamemodes;

[MarkForStaticConstruction]
public class GamemodeMod : ModStore<IGamemodeProvider, IGamemodeDescriptor>
{
	public GamemodeMod() : base("Gamemodes", "gamemode")
	{

	}
	
	[ConCommand("gamemodes", "Prints all available gamemodes")]
	public static void gamemodesCmd(ConCommand cmd, in TokenizedCommand args)
	{
		// Looks the store up through ModStores on each run, and each descriptor's ToString
		// supplies the printed text.
		foreach (var gamemode in ModStores.Get<GamemodeMod>().GetAllDescriptors())
			Logs.Print($"    {gamemode}".AsSpan());
	}
}

/*
 * Exposes the standard and Touhou Muse Dash 1 gamemodes. Lookup by ID ignores case and returns
 * null when no gamemode matches. GetSortIndex returns the lowest possible int value.
 */
using System;
using System.Collections.Generic;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Gamemodes;

namespace CloneDash.Game;

/// <summary>
/// Provides the Muse Dash 1 gamemodes.
/// </summary>
public class MuseDash1GamemodeProvider : ModProvider<IGamemodeDescriptor>, IGamemodeProvider
{
    private readonly MuseDash1Gamemode[] descriptors;

    public MuseDash1GamemodeProvider() : base("Muse Dash 1", "musedash1")
        => descriptors = [new MuseDash1Gamemode(this), new MuseDash1TouhouGamemode(this)];

    public override IGamemodeDescriptor? FindByID(ReadOnlySpan<char> id)
    {
        foreach (var descriptor in descriptors)
            if (id.Equals(descriptor.GetID().AsSpan(), System.StringComparison.InvariantCultureIgnoreCase))
                return descriptor;
        return null;
    }

    public override IEnumerable<string> GetAvailableIDs()
    {
        foreach (var descriptor in descriptors)
            yield return descriptor.GetID();
    }

    public override int GetSortIndex() => int.MinValue;
}

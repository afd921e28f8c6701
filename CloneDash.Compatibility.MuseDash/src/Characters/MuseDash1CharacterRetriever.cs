/*
 * Character provider for the original game's characters, registered as "Muse Dash 1" /
 * "musedash1". Each character's ID is its BGM name with "_bgm" removed.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Compatibility.MuseDash;
using System.Diagnostics.CodeAnalysis;

namespace CloneDash.Characters;

public class MuseDash1CharacterRetriever : ModProvider<ICharacterDescriptor>, ICharacterProvider
{
    public MuseDash1CharacterRetriever() : base("Muse Dash 1", "musedash1") { }

    /// <summary>
    /// Replace removes every "_bgm" in the name, not just a suffix.
    /// </summary>
    public static string GetID(CharacterConfigData cfd) => cfd.BGM.Replace("_bgm", "");

    /// <summary>
    /// Loads the install on first use; the store skips the provider while there is none.
    /// </summary>
    public override bool IsEnabled() => MuseDash1Compatibility.Initialized;

    /// <summary>
    /// Unlike FindByID, this does not check Initialized first; the store asks IsEnabled.
    /// </summary>
    public override IEnumerable<string> GetAvailableIDs()
    {
        foreach (var cfd in MuseDash1Compatibility.Characters)
            yield return GetID(cfd);
    }

    /// <summary>
    /// Case-sensitive ordinal match on the first character whose ID fits; each call builds a new
    /// descriptor, and the result is null before initialization.
    /// </summary>
    public override ICharacterDescriptor? FindByID(ReadOnlySpan<char> id)
    {
        if (!MuseDash1Compatibility.Initialized)
            return null;
        foreach (var cfd in MuseDash1Compatibility.Characters)
        {
            if (id.Equals(GetID(cfd).AsSpan(), StringComparison.Ordinal))
                return new MuseDash1CharacterDescriptor(cfd, this);
        }
        return null;
    }
}

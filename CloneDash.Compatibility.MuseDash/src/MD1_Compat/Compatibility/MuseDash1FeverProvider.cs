/*
 * Offers the fever of the installed Muse Dash, "battle_fever", while the install is loaded. Each
 * lookup builds a fresh descriptor.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Compatibility.MuseDash;

namespace CloneDash.MD1_Compat.Compatibility;

public class MuseDash1FeverProvider() : ModProvider<IMuseDash1FeverDescriptor>("Muse Dash 1", "musedash1"), IMuseDash1FeverProvider
{
    public const string BATTLE_FEVER = "battle_fever";

    public override bool IsEnabled() => MuseDash1Compatibility.Initialized;

    public override IEnumerable<string> GetAvailableIDs() => [BATTLE_FEVER];

    public override IMuseDash1FeverDescriptor? FindByID(ReadOnlySpan<char> id)
        => MuseDash1Compatibility.Initialized && id.Equals(BATTLE_FEVER, StringComparison.Ordinal) ? new MuseDash1FeverDescriptor(BATTLE_FEVER, this) : null;
}

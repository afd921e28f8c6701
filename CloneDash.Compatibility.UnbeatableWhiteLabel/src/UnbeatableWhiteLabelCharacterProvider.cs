/*
 * Offers one character ID, and only while the compatibility layer reports itself enabled. Each
 * lookup builds a fresh descriptor.
 */
using CloneDash.Characters;
using CloneDash.Common;
using CloneDash.Common.Compatibility;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelCharacterProvider : ModProvider<ICharacterDescriptor>, ICharacterProvider
{
    public UnbeatableWhiteLabelCharacterProvider() : base("UNBEATABLE [white label]", "unbeatable_whitelabel") { }

    public const string BEAT = "beat";

    public override IEnumerable<string> GetAvailableIDs()
    {
        if (UnbeatableWhiteLabelCompatibility.IsEnabled())
            yield return BEAT;
    }

    public override ICharacterDescriptor? FindByID(ReadOnlySpan<char> id)
    {
        // The ID must match exactly under ordinal comparison. Any other ID, or a disabled layer,
        // gives null.
        if (!UnbeatableWhiteLabelCompatibility.IsEnabled() || !id.Equals(BEAT, StringComparison.Ordinal))
            return null;
        return new UnbeatableWhiteLabelCharacterDescriptor(this);
    }

    public override bool IsEnabled()
        => UnbeatableWhiteLabelCompatibility.IsEnabled();
}

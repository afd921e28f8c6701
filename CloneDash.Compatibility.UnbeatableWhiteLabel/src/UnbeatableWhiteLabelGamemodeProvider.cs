/*
 * Exposes a single gamemode descriptor for this mod and resolves it by ID.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Gamemodes;
using System.Collections.Generic;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelGamemodeProvider : ModProvider<IGamemodeDescriptor>, IGamemodeProvider {

    private readonly UnbeatableWhiteLabelGamemode[] descriptors;

    public UnbeatableWhiteLabelGamemodeProvider() : base("UNBEATABLE [white label]", "unbeatable_whitelabel") {
        descriptors = [
            new UnbeatableWhiteLabelGamemode(this),
        ];
    }

    public override IGamemodeDescriptor? FindByID(ReadOnlySpan<char> id) {
        foreach (UnbeatableWhiteLabelGamemode descriptor in descriptors) {
            // Matching is case-insensitive and culture-invariant, so "Standard" finds "standard".
            if (id.Equals(descriptor.GetID(), StringComparison.InvariantCultureIgnoreCase)) {
                return descriptor;
            }
        }

        return null;
    }

    /// <summary>
    /// IDs are yielded lazily in descriptor order.
    /// </summary>
    public override IEnumerable<string> GetAvailableIDs() {
        foreach (UnbeatableWhiteLabelGamemode descriptor in descriptors) {
            yield return descriptor.GetID();
        }
    }
}

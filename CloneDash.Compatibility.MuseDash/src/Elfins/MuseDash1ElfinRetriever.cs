/*
 * Lists and resolves elfins from MuseDash1Compatibility.Elfins, keyed by each entry's Prefab
 * string; hidden entries are skipped when listing.
 */
using System;
using System.Collections.Generic;
using CloneDash.Common.Compatibility;
using CloneDash.Compatibility.MuseDash;

namespace CloneDash.Elfins {
    public class MuseDash1ElfinRetriever : ModProvider<IElfinDescriptor>, IElfinProvider {

        public MuseDash1ElfinRetriever() : base("Muse Dash 1", "musedash1") {
        }

        public static string GetID(ElfinConfigData efd) => efd.Prefab;

        /// <summary>
        /// Loads the install on first use; the store skips the provider while there is none.
        /// </summary>
        public override bool IsEnabled() => MuseDash1Compatibility.Initialized;
        public override IEnumerable<string> GetAvailableIDs() { 
            foreach (var efd in MuseDash1Compatibility.Elfins) { 
                if (efd.Hide) continue;
                yield return GetID(efd);
            }
        }

        /// <summary>
        /// Returns null before initialization; matching is ordinal and case-sensitive, hidden
        /// entries can still be found, and each match builds a new descriptor.
        /// </summary>
        public override IElfinDescriptor? FindByID(ReadOnlySpan<char> id) { 
            if (!MuseDash1Compatibility.Initialized) return null;

            foreach (var efd in MuseDash1Compatibility.Elfins) { 
                if (!id.Equals(GetID(efd).AsSpan(), StringComparison.Ordinal)) continue;

                return new MuseDash1ElfinDescriptor(efd, this);
            }

            return null;
        }
    }
}

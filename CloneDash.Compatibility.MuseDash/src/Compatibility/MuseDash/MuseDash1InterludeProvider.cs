/*
 * Exposes the game's loading interludes as interlude mods, enabled only when the streaming files
 * location is set. The list of matching files is fetched on first use and cached. Each interlude
 * ID is the part of the file name between the prefix and the last underscore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CloneDash.Common;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Interludes;
using CloneDash.Compatibility.Unity;

namespace CloneDash.Compatibility.MuseDash;

public class MuseDash1InterludeProvider() : ModProvider<IInterludeDescriptor>("Muse Dash 1", "musedash1"), IInterludeProvider
{
    private const string INTERLUDE_PREFIX = "loadinginterlude_assets_interlude_";

    private string[]? interludeFiles;
    
    private string[] GetInterludeFiles() 
        => interludeFiles ??= UnityAssetUtils.GetAllFiles(MuseDash1Compatibility.StreamingFiles, INTERLUDE_PREFIX, true);

    private static ReadOnlySpan<char> GetInterludeID(string file)
    {
        var span = Path.GetFileNameWithoutExtension(file.AsSpan());
        var start = INTERLUDE_PREFIX.Length;
        // Example: "loadinginterlude_assets_interlude_night_x.bundle" loses its extension, then
        // the slice from index 34 up to the last underscore gives "night".
        return span.Slice(start, span.LastIndexOf('_') - start);
    }

    public override bool IsEnabled() => MuseDash1Compatibility.StreamingFiles != null;

    public override IEnumerable<string> GetAvailableIDs()
    {
        foreach (var file in GetInterludeFiles())
            yield return GetInterludeID(file).ToString();
    }

    public override IInterludeDescriptor? FindByID(ReadOnlySpan<char> id)
    {
        // Returns early when disabled, so no file listing is attempted.
        if (!IsEnabled())
            return null;
        foreach (var file in GetInterludeFiles())
        {
            // The comparison is ordinal, so case must match exactly, and the first matching file
            // is the one used.
            if (id.Equals(GetInterludeID(file), StringComparison.Ordinal))
                return new MuseDash1InterludeDescriptor(id.ToString(), file, this);
        }

        return null;
    }
}

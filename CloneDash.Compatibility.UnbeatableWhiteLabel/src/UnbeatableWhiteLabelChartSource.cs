/*
 * Exposes the song list from the other game's beatmap index as a browsable, filterable song
 * source.
 */
using System;
using AssetStudio;
using CloneDash.Charts;
using CloneDash.Common.Songs;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelChartSource : BaseContiguousSongSource
{
    public UnbeatableWhiteLabelChartSource(BaseContiguousChartSongFilter? filter = null, ISongSourceState? parent = null) : base(UnbeatableWhiteLabelCompatibility.BeatmapIndex.Songs, filter, parent)
    {
        
    }
    
    /// <summary>
    /// Throws InvalidCastException for a filter of another type; the new source is parented to the
    /// root source.
    /// </summary>
    public override ISongSourceState ProduceNewSource(IChartSongFilter filter) => 
        new UnbeatableWhiteLabelChartSource(filter as BaseContiguousChartSongFilter ?? throw new InvalidCastException("Invalid contigFilter"), GetRootSource());
}

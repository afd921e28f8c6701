/*
 * Song source that serves the original game's songs through the contiguous source base.
 * ProduceNewSource makes a filtered source whose parent is always the root source, not the source
 * it was called on.
 */
using CloneDash.Common.Songs;
using CloneDash.Compatibility.MuseDash;

namespace CloneDash.Charts;

public class MuseDash1ChartSource : BaseContiguousSongSource
{
    public MuseDash1ChartSource(
        BaseContiguousChartSongFilter? filter = null, ISongSourceState? parent = null)
        : base(MuseDash1Compatibility.Songs, filter, parent) { }

    public override ISongSourceState ProduceNewSource(IChartSongFilter filter)
    {
        // Only contiguous filters are accepted; any other filter throws instead of returning an
        // empty source.
        if (filter is not BaseContiguousChartSongFilter contigFilter)
            throw new InvalidCastException("Invalid contigFilter");
        return new MuseDash1ChartSource(contigFilter, GetRootSource());
    }
}

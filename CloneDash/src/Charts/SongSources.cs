/*
 * Song sources: a browsable list of songs (a state), the filters that narrow one, and the
 * contiguous source, which holds its songs in one list in their source's order.
 */
using CloneDash.Common.Songs;

namespace CloneDash.Charts;

public interface ISongSourceState
{
    /// <summary>A new source holding this source's songs that pass the filter.</summary>
    public ISongSourceState ProduceNewSource(IChartSongFilter filter);
}

public interface IChartSongFilter;

public abstract class BaseContiguousChartSongFilter : IChartSongFilter
{
    public abstract bool Matches(ISong song);
}

public abstract class BaseContiguousSongSource : BaseSongSource, ISongSourceState
{
    public readonly IReadOnlyList<ISong> Songs;

    /// <summary>
    /// Without a parent this source is the root; a filtered source keeps its parent's root.
    /// </summary>
    protected BaseContiguousSongSource(IEnumerable<ISong> songs, BaseContiguousChartSongFilter? filter, ISongSourceState? parent)
    {
        Songs = filter is null ? [.. songs] : [.. songs.Where(filter.Matches)];
        Parent = parent;
        Root = parent is BaseSongSource source ? source.GetRootSource() ?? parent : parent ?? this;
    }

    public abstract ISongSourceState ProduceNewSource(IChartSongFilter filter);
}

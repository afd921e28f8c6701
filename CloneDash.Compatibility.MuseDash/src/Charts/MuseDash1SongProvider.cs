/*
 * Lists the installed Muse Dash's songs in the song store (ChartMod), by base name.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Songs;
using CloneDash.Compatibility.MuseDash;

namespace CloneDash.Charts;

public class MuseDash1SongProvider() : ModProvider<ISong>("Muse Dash 1", ID), IChartSongProvider
{
    public const string ID = "musedash1";

    public override bool IsEnabled() => MuseDash1Compatibility.Initialized;

    public override IEnumerable<string> GetAvailableIDs() => [.. MuseDash1Compatibility.Songs.Select(song => song.BaseName)];

    public override ISong? FindByID(ReadOnlySpan<char> id) => MuseDash1Compatibility.FindSong(id);
}

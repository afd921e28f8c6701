/*
 * Songs and their charts, as the song store (ChartMod) and the gamemodes see them.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Data;
using CloneDash.Common.Gamemodes;
using Nucleus.Common.Audio;

namespace CloneDash.Common.Songs;

public interface IChartSongProvider : ICloneDashModProvider<ISong>;

public interface ISong : ICloneDashModDescriptor
{
    public SongMetadata FetchMetadata();

    /// <summary>The song's charts, as the main menu offers them.</summary>
    public IEnumerable<ISongChart> GetCharts();
}

public interface ISongChart
{
    public ISong GetSong();
    public ChartMetadata FetchMetadata();
    public ChartTiming GetTiming();
    public IAudioClip GetAudioTrack();

    /// <summary>The gamemode that plays the chart.</summary>
    public IGamemodeDescriptor GetGamemode();

    /// <summary>What the chart's gamemode builds its level from; each gamemode casts it to its own type.</summary>
    public object GetGamemodeData();

    /// <summary>The chart's difficulty level as a number; 0 when it is none.</summary>
    public int GetRatingNumber() => int.TryParse(FetchMetadata().Difficulty, out int rating) ? rating : 0;
}

public sealed record SongMetadata(string Name);

/// <summary>Difficulty is the level as the song's source shows it.</summary>
public sealed record ChartMetadata(string Difficulty);

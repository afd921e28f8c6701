/*
 * One chart of a Muse Dash song: its level, tempo and music, and its stage (the note records)
 * read from the chart's text asset on first use.
 */
using System.Globalization;
using System.Text.Json;
using AssetStudio;
using CloneDash.Common.Data;
using CloneDash.Common.Songs;
using CloneDash.Compatibility.MuseDash;
using Nucleus.Common.Audio;

namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public partial class MD1_SongChart
{
    /// <summary>Stage and note records are plain public fields.</summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true };

    public readonly MD1_Song Song;
    public readonly int Difficulty;
    private readonly ChartMetadata metadata;
    private StageInfo? stage;

    public MD1_SongChart(MD1_Song song, int difficulty, string level)
    {
        Song = song;
        Difficulty = difficulty;
        metadata = new(level);
    }

    public ISong GetSong() => Song;
    public ChartMetadata FetchMetadata() => metadata;

    /// <summary>One tempo from the album record's BPM (the first number of a range); no time signature.</summary>
    public ChartTiming GetTiming()
    {
        string bpm = Song.Info.BPM.Split('-', 2)[0].Trim();
        return new([new TempoChange(0, 0, double.Parse(bpm, CultureInfo.InvariantCulture))], []);
    }

    /// <summary>The music asset's WAV data; a missing asset throws InvalidDataException.</summary>
    public IAudioClip GetAudioTrack()
    {
        AudioClip clip = MuseDash1Compatibility.StreamingAssets?.FindAssetByName<AudioClip>(Song.Info.Music)
            ?? throw new InvalidDataException($"the audio clip '{Song.Info.Music}' is missing");
        return new MemoryAudioClip(".wav", clip.GetAudioData());
    }

    /// <summary>The chart's stage, read once; a missing or malformed one throws InvalidDataException.</summary>
    public StageInfo GetStage()
    {
        if (stage != null)
            return stage;
        string name = Song.Info.NoteJson + Difficulty;
        try
        {
            return stage = JsonSerializer.Deserialize<StageInfo>(MuseDash1Compatibility.ReadText(name), JsonOptions)
                ?? throw new InvalidDataException($"the chart '{name}' is empty");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"the chart '{name}' is malformed: {e.Message}", e);
        }
    }
}

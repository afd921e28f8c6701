/*
 * The install's beatmap index ("NoteDataManager"): its songs, each with its audio clip, tempo and
 * beatmaps by difficulty; a song's chart reads its beatmap text asset on first use.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Data;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Songs;
using CloneDash.Unbeatable.Internal;
using Newtonsoft.Json;
using Nucleus.Common.Audio;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelBeatmapIndex
{
	/// <summary>
	/// Defaults to an empty list, so an index whose JSON has no "songs" key finds no songs.
	/// </summary>
	[JsonProperty("songs")] public List<UnbeatableWhiteLabelSong> Songs = [];

	public UnbeatableWhiteLabelSong? FindSong(ReadOnlySpan<char> name)
	{
		foreach (UnbeatableWhiteLabelSong song in Songs)
			if (name.Equals(song.Name, StringComparison.OrdinalIgnoreCase))
				return song;
		return null;
	}
}

public class UnbeatableWhiteLabelSong : ModDescriptor, ISong
{
	[JsonProperty("name")] public string Name = "";
	[JsonProperty("audio")] public string Audio = "";
	/// <summary>
	/// Stays 120 when the JSON gives no "bpm".
	/// </summary>
	[JsonProperty("bpm")] public double BPM = 120;
	/// <summary>The beatmap text asset of each difficulty.</summary>
	[JsonProperty("beatmaps")] public Dictionary<string, string> Beatmaps = [];

	public override string GetName() => Name;
	public override string GetID() => Name;
	public override ICloneDashModProvider GetProvider() => ModStores.Get<GamemodeMod>().GetProviderByID("unbeatable_whitelabel");
	public SongMetadata FetchMetadata() => new(Name);

	public UnbeatableWhiteLabelSongChart? GetChart(string difficulty)
		=> Beatmaps.TryGetValue(difficulty, out string? asset) ? new(this, difficulty, asset) : null;

	/// <summary>
	/// Each call builds new chart objects, and each one reads and caches its own beatmap.
	/// </summary>
	public IEnumerable<ISongChart> GetCharts() => Beatmaps.Select(beatmap => new UnbeatableWhiteLabelSongChart(this, beatmap.Key, beatmap.Value));
}

public class UnbeatableWhiteLabelSongChart(UnbeatableWhiteLabelSong song, string difficulty, string asset) : ISongChart
{
	private Beatmap? beatmap;

	public ISong GetSong() => song;
	public ChartMetadata FetchMetadata() => new(difficulty);
	/// <summary>
	/// The whole chart runs at one tempo, the song's BPM from time 0; at 120 a beat lasts 0.5 s.
	/// </summary>
	public ChartTiming GetTiming() => new([new TempoChange(0, 0, song.BPM)], []);
	public IGamemodeDescriptor GetGamemode() => ModStores.Get<GamemodeMod>().GetDescriptorByUID(UnbeatableWhiteLabelGamemode.UUID);

	/// <summary>The song's clip; a missing one throws InvalidDataException.</summary>
	public IAudioClip GetAudioTrack()
		=> UnbeatableWhiteLabelCompatibility.GetMasterClip(song.Audio) ?? throw new InvalidDataException($"the audio clip '{song.Audio}' is missing");

	/// <summary>The beatmap, read once; a missing one throws InvalidDataException.</summary>
	public object GetGamemodeData()
	{
		if (beatmap != null)
			return beatmap;
		// ReadText also gives null when no install is loaded, which ends here as a missing
		// beatmap.
		string text = UnbeatableWhiteLabelCompatibility.ReadText(asset) ?? throw new InvalidDataException($"the beatmap '{asset}' is missing");
		beatmap = JsonConvert.DeserializeObject<Beatmap>(text) ?? throw new InvalidDataException($"the beatmap '{asset}' is empty");
		// Sorts notes and flips by time and links each flip to its next note and twin before the
		// mode reads them.
		beatmap.Link();
		return beatmap;
	}
}

/*
 * One song record of the album config: its display name, tempo, audio asset, chart base name,
 * first scene and the level shown for each of the five difficulties ("" or "0": no chart).
 */
using Newtonsoft.Json;

namespace CloneDash.Compatibility.MuseDash;

public class AlbumConfigData
{
	[JsonProperty("name", Required = Required.Always)]
	public string Name;

	/// <summary>Beats per minute as the game shows them: a number, or a range such as "90-180" whose first number counts.</summary>
	[JsonProperty("bpm", Required = Required.Always)]
	public string BPM;

	[JsonProperty("music", Required = Required.Always)]
	public string Music;

	/// <summary>Charts are the text assets <c>noteJson + difficulty</c>, e.g. "song_map2".</summary>
	[JsonProperty("noteJson", Required = Required.Always)]
	public string NoteJson;

	[JsonProperty("scene")]
	public string Scene;

	[JsonProperty("difficulty1")] public string Difficulty1 = "";
	[JsonProperty("difficulty2")] public string Difficulty2 = "";
	[JsonProperty("difficulty3")] public string Difficulty3 = "";
	[JsonProperty("difficulty4")] public string Difficulty4 = "";
	[JsonProperty("difficulty5")] public string Difficulty5 = "";

	/// <summary>The level shown for difficulty 1..5, or null when the song has no such chart.</summary>
	public string? GetLevel(int difficulty)
	{
		string? level = difficulty switch
		{
			1 => Difficulty1,
			2 => Difficulty2,
			3 => Difficulty3,
			4 => Difficulty4,
			5 => Difficulty5,
			_ => null
		};
		return string.IsNullOrEmpty(level) || level == "0" ? null : level;
	}
}

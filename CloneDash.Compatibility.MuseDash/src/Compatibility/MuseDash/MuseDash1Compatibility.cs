/*
 * Reads the installed Muse Dash: finds it in the Steam library (steam_library), loads the
 * streaming-assets bundles, and from their config text assets the songs, notes, characters,
 * elfins (with their languages) and fail texts. Loading runs at start, and again when the
 * install found differs from the one loaded. Songs are looked up by base name: exact, by prefix,
 * or by similar spelling.
 */
using System.Globalization;
using System.Text;
using AssetStudio;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nucleus;

namespace CloneDash.Compatibility.MuseDash;

public enum MD1CompatLayerInitResult
{
	OK,
	SteamNotInstalled,
	MuseDashNotInstalled,
	StreamingAssetsNotFound,
	ConfigsInvalid,
}

[MarkForStaticConstruction]
public static partial class MuseDash1Compatibility
{
	public const string INSTALL_DIR = "Muse Dash";

	/// <summary>
	/// The install is read at start, so the stores that list its content find it, and again when
	/// the Steam library setting changes.
	/// </summary>
	static MuseDash1Compatibility()
	{
		Steam.steam_library.OnChange += (_, _, _) => Initialize();
		Initialize();
	}

	/// <summary>Elfin texts of each language: the config "elfin_&lt;suffix&gt;" holds that culture's texts.</summary>
	private static readonly (string Suffix, CultureInfo Culture)[] languages =
		[("English", new("en")), ("ChineseS", new("zh-Hans")), ("ChineseT", new("zh-Hant")), ("Japanese", new("ja")), ("Korean", new("ko"))];

	public static readonly List<MD1_Song> Songs = [];
	public static readonly List<CharacterConfigData> Characters = [];
	public static readonly List<ElfinConfigData> Elfins = [];
	public static readonly List<FailBarrageConfigData> FailBarrages = [];
	public static readonly List<FailBarrageConfigData> FailBarragesEN = [];
	public static readonly Dictionary<string, NoteConfigData> Notes = [];

	public static AssetsManager? StreamingAssets { get; private set; }

	/// <summary>The paths of the streaming-assets bundle files.</summary>
	public static string[]? StreamingFiles { get; private set; }

	private static string? loadedPath;
	/// <summary>The install that failed to load and why; it isn't read again until another is set.</summary>
	private static (string Path, MD1CompatLayerInitResult Result)? failed;
	private static readonly Lock initLock = new();

	public static bool Initialized => Initialize() == MD1CompatLayerInitResult.OK;

	public static MD1CompatLayerInitResult Initialize()
	{
		using (initLock.EnterScope())
		{
			if (!Steam.FindApp(INSTALL_DIR).IsOK(out string? path, out AppStatus status))
			{
				Unload();
				return status == AppStatus.SteamNotInstalled ? MD1CompatLayerInitResult.SteamNotInstalled : MD1CompatLayerInitResult.MuseDashNotInstalled;
			}
			if (path == loadedPath)
				return MD1CompatLayerInitResult.OK;
			if (failed?.Path == path)
				return failed.Value.Result;

			Unload();
			string streaming = Path.Combine(path, "MuseDash_Data", "StreamingAssets");
			if (!Directory.Exists(streaming))
			{
				failed = (path, MD1CompatLayerInitResult.StreamingAssetsNotFound);
				return MD1CompatLayerInitResult.StreamingAssetsNotFound;
			}

			AssetsManager assets = new();
			try
			{
				assets.LoadFolder(streaming);
				StreamingAssets = assets;
				LoadConfigs();
			}
			catch (Exception e) when (e is InvalidDataException or JsonException or System.Text.Json.JsonException or IOException)
			{
				Logs.Error($"Muse Dash 1: can't read the install at '{path}': {e.Message}");
				Unload();
				failed = (path, MD1CompatLayerInitResult.ConfigsInvalid);
				return MD1CompatLayerInitResult.ConfigsInvalid;
			}

			StreamingFiles = [.. assets.assetsFileList.Select(file => file.fullName)];
			loadedPath = path;
			Logs.Info($"Muse Dash 1: {Songs.Count} songs, {Characters.Count} characters, {Elfins.Count} elfins.");
			return MD1CompatLayerInitResult.OK;
		}
	}

	private static void Unload()
	{
		loadedPath = null;
		StreamingAssets = null;
		StreamingFiles = null;
		Songs.Clear();
		Characters.Clear();
		Elfins.Clear();
		FailBarrages.Clear();
		FailBarragesEN.Clear();
		Notes.Clear();
	}

	/// <summary>The text of a config asset; a missing one throws InvalidDataException.</summary>
	internal static string ReadText(string name)
		=> Encoding.UTF8.GetString((StreamingAssets!.FindAssetByName<TextAsset>(name)
			?? throw new InvalidDataException($"the text asset '{name}' is missing")).m_Script);

	private static List<T> ReadConfig<T>(string name) => JsonConvert.DeserializeObject<List<T>>(ReadText(name)) ?? [];

	private static void LoadConfigs()
	{
		foreach (NoteConfigData note in System.Text.Json.JsonSerializer.Deserialize<List<NoteConfigData>>(ReadText("notedata"), MD1_SongChart.JsonOptions) ?? [])
			Notes[note.uid] = note;

		Characters.AddRange(ReadConfig<CharacterConfigData>("character"));
		FailBarrages.AddRange(ReadConfig<FailBarrageConfigData>("failBarrage"));
		FailBarragesEN.AddRange(ReadConfig<FailBarrageConfigData>("failBarrage_English"));

		Elfins.AddRange(ReadConfig<ElfinConfigData>("elfin"));
		for (int i = 0; i < Elfins.Count; i++)
		{
			Elfins[i].Index = i;
			Elfins[i].PrepareLocalization();
		}
		foreach ((string suffix, CultureInfo culture) in languages)
		{
			if (StreamingAssets!.FindAssetByName<TextAsset>("elfin_" + suffix) is null)
				continue;
			List<ElfinLocalizationData> texts = ReadConfig<ElfinLocalizationData>("elfin_" + suffix);
			for (int i = 0; i < Math.Min(texts.Count, Elfins.Count); i++)
				Elfins[i].AddLocalization(culture, texts[i]);
		}

		// A bad song record is skipped, so one broken entry doesn't hide the others.
		foreach (JToken record in JArray.Parse(ReadText("albums")))
		{
			try
			{
				Songs.Add(new MD1_Song(record.ToObject<AlbumConfigData>()!));
			}
			catch (JsonException e)
			{
				Logs.Warn($"Muse Dash 1: skipped a song record: {e.Message}");
			}
		}
	}

	public static MD1_Song? FindSong(ReadOnlySpan<char> baseName)
	{
		if (!Initialized)
			return null;
		foreach (MD1_Song song in Songs)
			if (baseName.Equals(song.BaseName, StringComparison.OrdinalIgnoreCase))
				return song;
		return null;
	}

	public static IEnumerable<MD1_Song> FindSongsStartingWith(ReadOnlySpan<char> prefix)
	{
		List<MD1_Song> found = [];
		if (!Initialized)
			return found;
		foreach (MD1_Song song in Songs)
			if (song.BaseName.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				found.Add(song);
		return found;
	}

	/// <summary>
	/// Up to five songs whose base or display name holds the text within a few edits (a third of
	/// its length, at least two), closest first: "alpa" finds "alpha_dawn".
	/// </summary>
	public static IEnumerable<MD1_Song> FindSimilarSongs(ReadOnlySpan<char> name)
	{
		if (!Initialized)
			return [];
		string text = name.ToString().ToLowerInvariant();
		int allowed = Math.Max(2, text.Length / 3);
		return Songs
			.Select(song => (song, distance: Math.Min(Distance(text, song.BaseName.ToLowerInvariant()), Distance(text, song.FetchMetadata().Name.ToLowerInvariant()))))
			.Where(match => match.distance <= allowed)
			.OrderBy(match => match.distance).ThenBy(match => match.song.BaseName, StringComparer.Ordinal)
			.Take(5)
			.Select(match => match.song)
			.ToList();
	}

	/// <summary>Edits (insert, delete, replace) from a to the closest part of b; 0 when b contains a.</summary>
	private static int Distance(string a, string b)
	{
		// Row j: edits from a's first i characters to a part of b ending at j; a part may start anywhere.
		int[] row = new int[b.Length + 1];
		for (int i = 1; i <= a.Length; i++)
		{
			int diagonal = row[0];
			row[0] = i;
			for (int j = 1; j <= b.Length; j++)
			{
				int above = row[j];
				row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
				diagonal = above;
			}
		}
		return row.Min();
	}
}

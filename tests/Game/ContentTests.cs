/*
 * The Muse Dash 1 content loader over the stand-in install: the song store and the song lookup,
 * a chart's stage and tempo, and malformed records.
 */
using CloneDash.Charts;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Compatibility.MuseDash;

namespace Tests.Game;

public class ContentTests
{
	/// <summary>
	/// The stub library is located from the repository root, which is found by walking up from the
	/// test output folder to the directory holding CloneDash.slnx.
	/// </summary>
	internal static readonly string Library = Path.Combine(FindRoot(), "stubs", "SteamLibrary");

	private static string FindRoot()
	{
		string dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "CloneDash.slnx")))
			dir = Path.GetDirectoryName(dir)!;
		return dir;
	}

	[Fact]
	public void SongStoreListsTheInstallsSongs()
	{
		Steam.steam_library.SetValue(Library);
		// Song UIDs have the form song/musedash1/<name>, so the third part of each UID is the base
		// name that gets sorted below.
		var song = (MD1_Song)ChartMod.Instance.GetDescriptorByUID("song/musedash1/alpha_dawn");
		Assert.Equal("Alpha Dawn", song.FetchMetadata().Name);
		Assert.Equal(["alpha_dawn", "beta_bloom", "beta_drive"], ChartMod.Instance.GetAllDescriptorUIDs().Select(uid => uid.Split('/')[2]).Order());
	}

	[Fact]
	public void SongLookupIsExactThenPrefixThenSimilar()
	{
		Steam.steam_library.SetValue(Library);
		// The exact lookup ignores case. "beta" returns null even though two songs start with it,
		// because those are found only by the prefix search. The similar search tolerates typos
		// such as a swapped pair or a missing letter, and returns nothing for a string unlike any
		// name.
		Assert.Equal("beta_drive", MuseDash1Compatibility.FindSong("BETA_DRIVE")?.BaseName);
		Assert.Null(MuseDash1Compatibility.FindSong("beta"));
		Assert.Equal(["beta_bloom", "beta_drive"], MuseDash1Compatibility.FindSongsStartingWith("beta").Select(s => s.BaseName).Order());
		Assert.Equal("beta_drive", MuseDash1Compatibility.FindSimilarSongs("beta_driev").First().BaseName);
		Assert.Equal("alpha_dawn", MuseDash1Compatibility.FindSimilarSongs("alpa").First().BaseName);
		Assert.Empty(MuseDash1Compatibility.FindSimilarSongs("zzzzzzzz"));
	}

	[Fact]
	public void ChartReadsItsStageAndTempo()
	{
		Steam.steam_library.SetValue(Library);
		MD1_Song song = MuseDash1Compatibility.FindSong("beta_bloom")!;
		// Sheet index 2 holds difficulty "5", a single tempo of 100 BPM and nine music data
		// records. Index 3 does not exist, so it returns null.
		MD1_SongChart hard = song.GetSheet(2)!;
		Assert.Equal("5", hard.FetchMetadata().Difficulty);
		Assert.Equal(100, hard.GetTiming().TempoChanges.Single().BPM);
		Assert.Equal(9, hard.GetStage().musicDatas.Count);
		Assert.Null(song.GetSheet(3));
	}

	[Fact]
	public void MalformedRecordsAreSkippedOrRejected()
	{
		// The install is copied to a temp folder because this test rewrites its files. The finally
		// block points the library back and deletes the copy.
		string copy = Path.Combine(Path.GetTempPath(), "md1-" + Guid.NewGuid().ToString("N"));
		string assets = Path.Combine(copy, "steamapps", "common", "Muse Dash", "MuseDash_Data", "StreamingAssets");
		foreach (string file in Directory.GetFiles(Library, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(copy, Path.GetRelativePath(Library, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			File.Copy(file, target);
		}
		try
		{
			string albums = Path.Combine(assets, "data", "config", "albums.json");
			// A closing ']' is trimmed off and replaced with an album record that has no chart.
			// The song count stays at 3, so that record is skipped.
			File.WriteAllText(albums, File.ReadAllText(albums).TrimEnd().TrimEnd(']') + ", {\"name\": \"No Chart\"}]");
			// A non-numeric time is read only when the stage is loaded, and it is rejected there
			// with InvalidDataException.
			File.WriteAllText(Path.Combine(assets, "data", "charts", "alpha_dawn_map1.json"), "{\"musicDatas\": [{\"time\": \"soon\"}]}");
			Steam.steam_library.SetValue(copy);
			Assert.True(MuseDash1Compatibility.Initialized);
			Assert.Equal(3, MuseDash1Compatibility.Songs.Count);
			Assert.Throws<InvalidDataException>(() => MuseDash1Compatibility.FindSong("alpha_dawn")!.GetSheet(1)!.GetStage());

			File.WriteAllText(Path.Combine(assets, "music.json"), "{\"assets\": [{\"type\": \"AudioClip\"}]}");
			// Pointing at the original library and back again, then calling Initialize, makes the
			// loader read the broken music.json. Initialize reports ConfigsInvalid and leaves no
			// songs.
			Steam.steam_library.SetValue(Library);
			Assert.True(MuseDash1Compatibility.Initialized);
			Steam.steam_library.SetValue(copy);
			Assert.Equal(MD1CompatLayerInitResult.ConfigsInvalid, MuseDash1Compatibility.Initialize());
			Assert.Empty(MuseDash1Compatibility.Songs);
		}
		finally
		{
			Steam.steam_library.SetValue(Library);
			Directory.Delete(copy, true);
		}
	}
}

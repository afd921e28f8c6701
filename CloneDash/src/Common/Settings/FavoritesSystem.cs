/*
 * Keeps the player's favourite songs as a map from each song's unique ID to the UTC time it was
 * favourited, and persists it as JSON in "cfg/favorites.json". Favouriting or unfavouriting only
 * marks a save as queued, and Think performs the actual write. Call LoadFavorites before use,
 * because it replaces the whole map.
 */
namespace CloneDash.Common.Settings;

using CloneDash.Charts;
using CloneDash.Common.Songs;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;

using static Nucleus.Common.CommonDependencies;

public class FavoritedSong
{
	public DateTime Time;
}

public class FavoritesSystem
{
	static Dictionary<string, FavoritedSong> favoritedUIDs = new();
	static bool SaveQueued = false;
	static DateTime LastSave = DateTime.MinValue;

	/// <summary>
	/// The alternate lookup lets span keys be looked up without allocating a string. It is fetched
	/// fresh on each call because LoadFavorites swaps the dictionary.
	/// </summary>
	static Dictionary<string, FavoritedSong>.AlternateLookup<ReadOnlySpan<char>> GetLookup() => favoritedUIDs.GetAlternateLookup<ReadOnlySpan<char>>();

	public static bool FavoriteSong(ISong song)
	{
		ReadOnlySpan<char> uid = song.GetUniqueID();
		var favoritedSongs = GetLookup();

		if (favoritedSongs.TryGetValue(uid, out _))
			return false;

		favoritedSongs[uid] = new()
		{
			Time = DateTime.UtcNow,
		};

		SaveQueued = true;

		return true;
	}

	public static bool UnfavoriteSong(ISong song)
	{
		ReadOnlySpan<char> uid = song.GetUniqueID();
		var favoritedSongs = GetLookup();

		if (!favoritedSongs.Remove(uid))
			return false;

		SaveQueued = true;

		return true;
	}

	public static bool IsSongFavorited(ISong song)
	{
		ReadOnlySpan<char> uid = song.GetUniqueID();
		var favoritedSongs = GetLookup();
		return favoritedSongs.ContainsKey(uid);
	}

	public static void Think()
	{
		if (!SaveQueued)
			return;

		var now = DateTime.UtcNow;

		// Writes at most once per second. LastSave starts at MinValue, so the first queued save
		// happens on the next Think.
		if ((now - LastSave).TotalSeconds > 1)
		{
			SaveFavorites();

			LastSave = now;
			SaveQueued = false;
		}
	}

	public static IReadOnlyList<ISong> GetFavoritedSongs()
	{
		List<ISong> favorites = new(favoritedUIDs.Count);

		foreach (var (uid, _) in favoritedUIDs)
		{
			// IDs with no matching descriptor are skipped, so the list can be shorter than the
			// map.
			ISong? song = ChartMod.Instance.GetDescriptorByUID(uid);
			if (song is not null)
				favorites.Add(song);
		}

		return favorites;
	}

	public static void LoadFavorites()
	{
		// A missing file reads as "{}" and gives an empty map, and a null deserialisation result
		// also falls back to an empty map.
		favoritedUIDs = JsonConvert.DeserializeObject<Dictionary<string, FavoritedSong>>(filesystem.ReadAllText("cfg", "favorites.json") ?? "{}") ?? new();
	}

	public static void SaveFavorites()
	{
		filesystem.WriteAllText("cfg", "favorites.json", JsonConvert.SerializeObject(favoritedUIDs));
	}
}

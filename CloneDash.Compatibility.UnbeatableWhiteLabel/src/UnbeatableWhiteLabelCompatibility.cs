/*
 * Reads the installed UNBEATABLE [white label]: finds it in the Steam library (steam_library),
 * loads its streaming-assets bundles and, from the "NoteDataManager" text asset, the beatmap
 * index. Gives the mode its assets by file and name, scene roots and menu clips.
 */
using System.Text;
using AssetStudio;
using CloneDash.Common.Compatibility.Valve;
using Newtonsoft.Json;
using Nucleus;
using Nucleus.Common.Audio;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

[MarkForStaticConstruction]
public static class UnbeatableWhiteLabelCompatibility
{
	public const string INSTALL_DIR = "UNBEATABLE [white label]";

	static UnbeatableWhiteLabelCompatibility()
	{
		Steam.steam_library.OnChange += (_, _, _) => Initialize();
		Initialize();
	}

	public static UnbeatableWhiteLabelBeatmapIndex BeatmapIndex { get; private set; } = new();
	public static AssetsManager? StreamingAssets { get; private set; }
	private static string? loadedPath;
	private static readonly Lock initLock = new();

	public static bool IsEnabled() => Initialize() == UWLCompatLayerInitResult.OK;

	/// <summary>Loads the install the Steam library holds, once per install found.</summary>
	public static UWLCompatLayerInitResult Initialize()
	{
		using (initLock.EnterScope())
		{
			if (!Steam.FindApp(INSTALL_DIR).IsOK(out string? path, out AppStatus status))
			{
				Unload();
				return status == AppStatus.SteamNotInstalled ? UWLCompatLayerInitResult.SteamNotInstalled : UWLCompatLayerInitResult.UnbeatableNotInstalled;
			}
			if (path == loadedPath)
				return UWLCompatLayerInitResult.OK;
			Unload();
			string streaming = Path.Combine(path, INSTALL_DIR + "_Data", "StreamingAssets");
			if (!Directory.Exists(streaming))
				return UWLCompatLayerInitResult.StreamingAssetsNotFound;

			AssetsManager assets = new();
			try
			{
				assets.LoadFolder(streaming);
				TextAsset? index = assets.FindAssetByName<TextAsset>("NoteDataManager");
				if (index == null)
					return UWLCompatLayerInitResult.NoteDataManagerNotFound;
				StreamingAssets = assets;
				BeatmapIndex = JsonConvert.DeserializeObject<UnbeatableWhiteLabelBeatmapIndex>(Encoding.UTF8.GetString(index.m_Script)) ?? new();
			}
			catch (Exception e) when (e is InvalidDataException or JsonException or IOException)
			{
				Logs.Error($"UNBEATABLE [white label]: can't read the install at '{path}': {e.Message}");
				Unload();
				return UWLCompatLayerInitResult.NoteDataManagerNotFound;
			}
			loadedPath = path;
			return UWLCompatLayerInitResult.OK;
		}
	}

	private static void Unload()
	{
		loadedPath = null;
		StreamingAssets = null;
		BeatmapIndex = new();
	}

	/// <summary>The text of an asset of the install, or null.</summary>
	internal static string? ReadText(string name)
		=> StreamingAssets?.FindAssetByName<TextAsset>(name) is TextAsset text ? Encoding.UTF8.GetString(text.m_Script) : null;

	/// <summary>An asset by name in one assets file (its bundle is that name plus ".json"), or null.</summary>
	public static T? GetObjectByName<T>(string assetsFile, string name) where T : AssetStudio.Object
		=> File(assetsFile)?.Objects.OfType<T>().FirstOrDefault(o => o.m_Name == name);

	/// <summary>A game object of the scene or assets file by name that has no parent, or null.</summary>
	public static GameObject? FindRootGameObject(string sceneOrFile, string root)
		=> File(sceneOrFile)?.Objects.OfType<GameObject>().FirstOrDefault(o => o.m_Name == root
			&& !(o.GetFirstComponent<Transform>()?.m_Father.TryGet(out Transform _) ?? false));

	/// <summary>A music clip of the install by name, or null.</summary>
	public static IAudioClip? GetMasterClip(string name)
		=> IsEnabled() && StreamingAssets?.FindAssetByName<AudioClip>(name) is AudioClip clip ? new MemoryAudioClip(".wav", clip.GetAudioData()) : null;

	private static SerializedFile? File(string name)
		=> IsEnabled() ? StreamingAssets?.assetsFileList.FirstOrDefault(f => f.fileName == name + ".json") : null;
}

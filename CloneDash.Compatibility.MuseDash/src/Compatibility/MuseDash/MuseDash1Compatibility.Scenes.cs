/*
 * The install's scene and boss configs ("scene": each scene's uid, name and map index; "boss":
 * which boss each scene has), read on first use from the loaded install and again after another
 * install is loaded.
 */
using AssetStudio;

namespace CloneDash.Compatibility.MuseDash;

public class SceneConfigData
{
	public string uid = "";
	public string name = "";
	public int index;
}

public static partial class MuseDash1Compatibility
{
	private static (AssetsManager From, List<SceneConfigData> Scenes, List<BossConfigData> Bosses)? sceneConfigs;

	public static IReadOnlyList<SceneConfigData> SceneConfigs => LoadSceneConfigs().Scenes;
	public static IReadOnlyList<BossConfigData> BossConfigs => LoadSceneConfigs().Bosses;

	private static (AssetsManager? From, List<SceneConfigData> Scenes, List<BossConfigData> Bosses) LoadSceneConfigs()
	{
		if (!Initialized)
			return (null, [], []);
		using (initLock.EnterScope())
		{
			if (sceneConfigs?.From != StreamingAssets)
				sceneConfigs = (StreamingAssets!, ReadConfig<SceneConfigData>("scene"), ReadConfig<BossConfigData>("boss"));
			return sceneConfigs!.Value;
		}
	}
}

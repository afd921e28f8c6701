/*
 * A Muse Dash 1 scene as the install's scene config lists it: its map name (the scene's ID and the
 * name of its scene object), its map index (which numbers its enemies' assets) and its boss; and
 * the scene's descriptor in the scene store.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Scenes;
using CloneDash.Compatibility.MuseDash;

namespace CloneDash.Scenes;

public record MuseDash1SceneInfo(string MapName, int MapIdx, string Name, string? BossName)
{
	public static IEnumerable<MuseDash1SceneInfo> GetScenes() =>
		MuseDash1Compatibility.SceneConfigs.Select(s => new MuseDash1SceneInfo(s.uid, s.index, s.name,
			MuseDash1Compatibility.BossConfigs.FirstOrDefault(b => b.scene_name == s.uid)?.boss_name));
}

public class MuseDash1SceneDescriptor(MuseDash1SceneInfo info, ICloneDashModProvider provider)
	: SimpleModDescriptor(info.Name, info.MapName, provider), ISceneDescriptor
{
	public MuseDash1SceneInfo Info { get; } = info;

	public static MuseDash1SceneDescriptor? GetScene(ICloneDashModProvider provider, ReadOnlySpan<char> id)
	{
		foreach (MuseDash1SceneInfo info in MuseDash1SceneInfo.GetScenes())
			if (id.Equals(info.MapName, StringComparison.Ordinal))
				return new MuseDash1SceneDescriptor(info, provider);
		return null;
	}

	public Type GetRuntimeType() => typeof(MuseDash1SceneInstance);

	public IGamemodeDescriptor GetGamemode() => ModStores.Get<GamemodeMod>().GetDescriptorByUID("gamemode/musedash1/standard");
}

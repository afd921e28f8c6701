/*
 * Before a Muse Dash 1 level is built: resolves the scenes its chart starts in and changes to, so
 * their descriptors are in the scene store when the scene slot and the scenes component look them
 * up, and names any the install lacks.
 */
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Common.Scenes;
using CloneDash.Common.Songs;
using Nucleus;

namespace CloneDash.Scenes;

public static class MuseDash1SceneRuntime
{
	public static void Preload(ISongChart chart)
	{
		if (chart.GetGamemodeData() is not MD1_GamemodeData data)
			return;
		foreach (string uid in data.SceneChanges.Select(change => change.SceneUID).Prepend(data.InitialScene).Distinct())
			if (SceneMod.Instance.GetDescriptorByUID(uid) is null)
				Logs.Warn($"Muse Dash 1: the chart's scene '{uid}' isn't installed.");
	}
}

/*
 * Releases every streaming asset each time a level finishes loading, and again when disposed. Both
 * calls do nothing while StreamingAssets is null.
 */
using System;
using CloneDash.Common.Game;
using CloneDash.Compatibility.MuseDash;

namespace CloneDash.Game;

public class MuseDash1AssetsComponent : IDisposable
{
	public MuseDash1AssetsComponent(GameEventManager events)
	{
		events.Listen<LevelLoadedGameEvent>(UnloadAssets);
	}

	public void Dispose() => MuseDash1Compatibility.StreamingAssets?.UnloadAll();

	private void UnloadAssets(ref LevelLoadedGameEvent ev) => MuseDash1Compatibility.StreamingAssets?.UnloadAll();
}

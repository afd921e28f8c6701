/*
 * Plays a hitsound cue through the active scene when the cue converts to a scene sound; otherwise
 * the cue is silently dropped.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Scenes;

namespace CloneDash.Game;

public class MuseDash1SceneHitsoundOutput(MuseDash1ScenesComponent scenes) : IHitsoundOutput {
	public void Play(HitsoundCue cue, int hits) {
		SceneSound sceneSound = default;
		if(cue.TryGetEnum<SceneSound>(out sceneSound) && scenes.HasActiveScene(out var scene))
			scene.PlaySound(sceneSound, hits);
	}
}

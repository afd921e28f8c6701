/*
 * One Muse Dash 1 scene in a level: the scene object of the install named by the scene's map name,
 * imported as a simulated Unity scene. Its scene behaviours (scrolling parallax layers and their
 * control, offset groups, equalizer bars, boss effects) come from the behaviours' script names and
 * fields. Its objects named "road" and "air" mark where the lowest and highest pathways meet the
 * player; pathways between lie between them by their height. It thinks with the level (animators,
 * particles, scrolling), draws as the background and plays its sounds (the install's audio clips
 * named by its sound names).
 */
using System.Collections.Specialized;
using AssetStudio;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Common.Game;
using CloneDash.Game;
using CloneDash.Game.Entities;
using CloneDash.Common.Scenes;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Settings;
using Nucleus;
using Nucleus.Common;
using Nucleus.Common.Audio;
using Nucleus.Types;

namespace CloneDash.Scenes;

public interface IMuseDash1SceneInstance
{
	ISceneDescriptor GetScene();
	int GetSceneArrayIndex();
	void SetSceneArrayIndex(int index);
	void Initialize();
	void Activate(IMuseDash1SceneInstance? previous);
	void Deactivate(IMuseDash1SceneInstance? next);
	void Think(double scrollSpeed);
	void RenderBackground();
	void PlaySound(SceneSound sound, int hits = 0);
	Vector2F GetCenterPosition();
	Vector2F GetNormalizedPosition(float normalizedY);
	Vector2F GetPathwayPosition(PathwayId pathway);
	Vector2F GetPathwayRenderOffset(PathwayId pathway);
	void Prepare(MD1_GamemodeData data);
	void PrepareParticleEffects(PathwayLayout layout);
	MuseDash1ParticleEffect? GetEnemyHitEffect(EntityVariant variant, PathwayId pathway);
	MuseDash1ParticleEffect? GetPressEffect(PathwayId pathway, bool top);
	bool BeginPathwayHueShift(PathwayId pathway);
	void EndPathwayHueShift();
	void OnPressStateChange(bool pressing, bool before);
	IMuseDash1SceneUI CreateUI();
}

public partial class MuseDash1SceneInstance(MuseDash1SceneDescriptor scene, PathwaysComponent pathways, RhythmGameLevel level) : UnitySimScene, IMuseDash1SceneInstance
{
	private int arrayIndex = -1;
	private Vector2F road, air;
	private readonly Dictionary<string, IAudioClip?> clips = [];

	public MuseDash1SceneSounds Sounds = MuseDash1SceneSounds.Default;

	public MuseDash1SceneInfo Info => scene.Info;
	public SceneObject? Root => root;

	public ISceneDescriptor GetScene() => scene;
	public int GetSceneArrayIndex() => arrayIndex;
	public void SetSceneArrayIndex(int index) => arrayIndex = index;

	/// <summary>Imports the scene object and wakes its components; a scene without one stays empty.</summary>
	public void Initialize()
	{
		if (root != null)
			return;
		root = ImportGameObject(MuseDash1Compatibility.StreamingAssets?.FindAssetByName<GameObject>(Info.MapName));
		if (root == null)
		{
			Logs.Warn($"Muse Dash 1: the scene '{Info.MapName}' has no scene object.");
			return;
		}
		// Imported objects' animators are played from here; copies made while waking register their own.
		foreach (SceneObject obj in allObjects)
			animators.AddRange(obj.GetComponents<SceneAnimator>());
		foreach (SceneObject obj in allObjects.ToArray())
			obj.Awake();
		road = Marker(PathwayLayout.ASSETS_ROAD);
		air = Marker(PathwayLayout.ASSETS_AIR);
		BuildRenderOrder();
	}

	private Vector2F Marker(string name)
	{
		SceneObject? marker = allObjects.Find(obj => obj.Name == name);
		if (marker == null)
			return default;
		marker.Transform.GetWorldPosition(out float x, out float y, out _);
		return new(x, y);
	}

	public Vector2F GetNormalizedPosition(float normalizedY) =>
		new(float.Lerp(road.X, air.X, normalizedY), PathwayLayout.LerpY(normalizedY, road.Y, air.Y));

	public Vector2F GetCenterPosition() => GetNormalizedPosition(pathways.Layout.CenterNormalizedY);

	public Vector2F GetPathwayPosition(PathwayId pathway) => GetNormalizedPosition(pathways.Layout[pathway].NormalizedY);

	/// <summary>How far a pathway lies from the road.</summary>
	public Vector2F GetPathwayRenderOffset(PathwayId pathway) => GetPathwayPosition(pathway) - road;

	public void Activate(IMuseDash1SceneInstance? previous)
	{
		if (root == null)
			return;
		root.Active = true;
		BuildRenderOrder();
	}

	public void Deactivate(IMuseDash1SceneInstance? next)
	{
		if (root != null)
			root.Active = false;
	}

	/// <summary>
	/// Advances the scene by the level's frame time; scrolling goes at scrollSpeed times its own
	/// speed, and equalizer bars follow the level's audio visualisation.
	/// </summary>
	public void Think(double scrollSpeed) => Update((float)(EngineCore.Level?.CurtimeDelta ?? 0), (float)scrollSpeed);

	public void Update(float dt, float scrollSpeed)
	{
		RunThinkFuncs(dt);
		foreach (SceneObject obj in allObjects)
			foreach (SceneComponent component in obj.Components)
				switch (component)
				{
					case MuseDash1SceneScrollableControl control:
						control.SpeedMultiplier = scrollSpeed;
						control.Update(dt);
						break;
					case MuseDash1BossActionEffect effect:
						effect.Update(dt);
						break;
					case MuseDash1GCClip clip when level?.Component<MuseDash1AudioVisualizationComponent>() is { } visualization:
						clip.Update(dt, visualization.BandBuffer, visualization.Visualizing);
						break;
				}
		foreach (SceneObject obj in allObjects)
			obj.GetComponent<MuseDash1OffsetGroup>()?.Update();
	}

	public void RenderBackground()
	{
		foreach (SceneRenderer renderer in sortedRenderers)
			renderer.Render(this);
	}

	/// <summary>
	/// Plays the scene's clip for a sound; a sound the install has no clip for stays silent. A hit
	/// plays the hit sound of the number of enemies struck at once (hitsound_000 for one).
	/// </summary>
	public void PlaySound(SceneSound sound, int hits = 0)
	{
		string? name = sound switch
		{
			SceneSound.Hit => Sounds.HitSounds[Math.Clamp(hits, 1, 16) - 1],
			SceneSound.BeatmapStart => Sounds.Begin,
			SceneSound.Fever => Sounds.Fever,
			SceneSound.Unpause => Sounds.Unpause,
			SceneSound.FullCombo => Sounds.FullCombo,
			SceneSound.GetHpBonus => Sounds.Hp,
			_ => Sounds.Score,
		};
		IAudioClip? clip = Clip(name);
		if (GameEventManager.gameevents_debug.GetBool())
			Logs.Info($"Scene sound {sound}: {name ?? "none"}{(clip == null ? " (no clip)" : "")}");
		if (clip != null)
			CommonDependencies.audiosystem.PlaySound(clip);
	}

	/// <summary>The install's clip of that name, read once; null for no name or no clip.</summary>
	private IAudioClip? Clip(string? name)
	{
		if (name == null)
			return null;
		if (!clips.TryGetValue(name, out IAudioClip? clip))
		{
			AudioClip? asset = MuseDash1Compatibility.StreamingAssets?.FindAssetByName<AudioClip>(name);
			clips[name] = clip = asset == null ? null : new MemoryAudioClip(".wav", asset.GetAudioData());
			clip?.BindVolumeToConVar(AudioSettings.snd_hitvolume);
		}
		return clip;
	}

	protected override SceneComponent? CreateBehaviour(MonoBehaviour behaviour, string className)
	{
		OrderedDictionary data = behaviour.ToType();
		float Float(string key, float fallback = 0) => data.Contains(key) ? Convert.ToSingle(data[key]) : fallback;
		bool Bool(string key, bool fallback = false) => data.Contains(key) ? Convert.ToBoolean(data[key]) : fallback;
		return className switch
		{
			"Scrollable" => new MuseDash1Scrollable(Float("scrollLength"), Float("anchor"), Float("angle"), Float("speedFactor", 1), Bool("isGroup"), Bool("enabled", true)),
			"ScrollableGear" => new MuseDash1ScrollableGear(),
			"SceneScrollableControl" => new MuseDash1SceneScrollableControl(Float("stepPerSecond")),
			"OffsetGroup" => new MuseDash1OffsetGroup(Bool("ignoreZ")),
			"GCClip" => new MuseDash1GCClip((int)Float("index"), Float("updateInterval"), Float("clipValue")),
			"BossActionEffect" => new MuseDash1BossActionEffect(Convert.ToInt64(data["vfx"] ?? 0L), Convert.ToInt64(data["bomb"] ?? 0L)),
			"MikuBossAnimator" => new MuseDash1MikuBossAnimator(),
			_ => null,
		};
	}
}

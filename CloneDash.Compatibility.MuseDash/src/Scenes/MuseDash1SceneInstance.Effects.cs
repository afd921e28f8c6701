/*
 * More of the scene instance: what it does for the level around it. Before play it reads the
 * sounds the level will play and its particle effects (the install's game objects named after the
 * scene: "<map>_fx_hit", struck from an enemy the boss throws, and "<map>_fx_press" and
 * "<map>_fx_press_top", held and let go on a press); holding a press plays its press sound; a
 * pathway's particles are tinted with the pathway's colour (through the render blend); and it
 * builds the HUD its scene uses, by its scene's UI factory.
 */
using AssetStudio;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Game;
using CloneDash.Game.Entities;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using Nucleus;
using Nucleus.Common;
using Nucleus.Models.Runtime;
using Nucleus.Particles;

namespace CloneDash.Scenes;

public partial class MuseDash1SceneInstance
{
	/// <summary>Map index of the Groove Coaster scene, whose HUD differs.</summary>
	private const int GROOVE_COASTER_INDEX = 7;
	/// <summary>Map index of the Arknights scene, the first after the ten scenes the custom-chart converter names.</summary>
	private const int ARKNIGHTS_INDEX = 11;

	private readonly Dictionary<string, MuseDash1ParticleEffect?> effects = [];
	/// <summary>Textures of effects read on a loading worker, uploaded on the next ask from the main thread.</summary>
	private readonly List<(ParticleMaterial Material, Texture2D Texture)> pendingTextures = [];

	/// <summary>Reads the scene's sounds before play, so the first of each doesn't wait on the install.</summary>
	public void Prepare(MD1_GamemodeData data)
	{
		foreach (string? name in new[] { Sounds.Begin, Sounds.Fever, Sounds.Unpause, Sounds.FullCombo, Sounds.Hp, Sounds.Score, Sounds.PressTop })
			Clip(name);
		foreach (string name in Sounds.HitSounds)
			Clip(name);
	}

	/// <summary>Reads the scene's effects; it runs on a worker while the level loads.</summary>
	public void PrepareParticleEffects(PathwayLayout layout)
	{
		LoadEffect(Info.MapName + "_fx_hit");
		LoadEffect(Info.MapName + "_fx_press");
		LoadEffect(Info.MapName + "_fx_press_top");
	}

	public MuseDash1ParticleEffect? GetEnemyHitEffect(EntityVariant variant, PathwayId pathway) => GetEffect(Info.MapName + "_fx_hit");

	public MuseDash1ParticleEffect? GetPressEffect(PathwayId pathway, bool top) => GetEffect(Info.MapName + (top ? "_fx_press_top" : "_fx_press"));

	/// <summary>The install's effect of that name, read once; null when the install has none.</summary>
	private MuseDash1ParticleEffect? LoadEffect(string name)
	{
		lock (effects)
		{
			if (!effects.TryGetValue(name, out MuseDash1ParticleEffect? effect))
				effects[name] = effect = MuseDash1ParticleEffect.Load(MuseDash1Compatibility.StreamingAssets?.FindAssetByName<GameObject>(name),
					(material, texture) => pendingTextures.Add((material, texture)));
			return effect;
		}
	}

	private MuseDash1ParticleEffect? GetEffect(string name)
	{
		MuseDash1ParticleEffect? effect = LoadEffect(name);
		lock (effects)
		{
			foreach ((ParticleMaterial material, Texture2D texture) in pendingTextures)
				material.Texture = UnityAssetUtils.ConvertTexture(EngineCore.Level, texture);
			pendingTextures.Clear();
		}
		return effect;
	}

	public bool BeginPathwayHueShift(PathwayId pathway)
	{
		Model4System.PushRenderBlend(pathways.Layout[pathway].Color);
		return true;
	}

	public void EndPathwayHueShift() => Model4System.PopRenderBlend();

	/// <summary>A press that starts being held plays the scene's press sound.</summary>
	public void OnPressStateChange(bool pressing, bool before)
	{
		if (pressing && !before && Clip(Sounds.PressTop) is { } clip)
			CommonDependencies.audiosystem.PlaySound(clip);
	}

	/// <summary>The HUD factory of each scene whose HUD differs, by map index; the others use MD1SceneUI.</summary>
	private static readonly Dictionary<int, UIFactoryFn> UIFactories = new()
	{
		[GROOVE_COASTER_INDEX] = (scene, game) => new MD1SceneUIGrooveCoaster(scene, game),
		[ARKNIGHTS_INDEX] = (scene, game) => new CloneDashMD1SceneUIArknights(scene, game),
	};

	public IMuseDash1SceneUI CreateUI() => UIFactories.TryGetValue(Info.MapIdx, out UIFactoryFn? factory) ? factory(this, level) : new MD1SceneUI(this, level);
}

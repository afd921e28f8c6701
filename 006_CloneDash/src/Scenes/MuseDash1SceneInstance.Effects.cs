/*
 * More of the scene instance: what it does for the level around it. Before play it reads the
 * sounds the level will play; holding a press plays its press sound; a pathway's particles are
 * tinted with the pathway's colour (through the render blend); and it builds the HUD its scene uses (the Groove Coaster scene
 * its own). The stand-in scenes carry no hit or press effects of their own, so none are given.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Game;
using CloneDash.Game.Entities;
using Nucleus.Common;
using Nucleus.Models.Runtime;

namespace CloneDash.Scenes;

public partial class MuseDash1SceneInstance
{
	/// <summary>Map index of the Groove Coaster scene, whose HUD differs.</summary>
	private const int GROOVE_COASTER_INDEX = 7;
	/// <summary>Map index of the Arknights scene, the first after the ten scenes the custom-chart converter names.</summary>
	private const int ARKNIGHTS_INDEX = 11;

	/// <summary>Reads the scene's sounds before play, so the first of each doesn't wait on the install.</summary>
	public void Prepare(MD1_GamemodeData data)
	{
		foreach (string? name in new[] { Sounds.Begin, Sounds.Fever, Sounds.Unpause, Sounds.FullCombo, Sounds.Hp, Sounds.Score, Sounds.PressTop })
			Clip(name);
	}

	public void PrepareParticleEffects(PathwayLayout layout) { }

	public MuseDash1ParticleEffect? GetEnemyHitEffect(EntityVariant variant, PathwayId pathway) => null;

	public MuseDash1ParticleEffect? GetPressEffect(PathwayId pathway, bool top) => null;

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

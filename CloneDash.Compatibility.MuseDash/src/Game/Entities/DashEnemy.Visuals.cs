/*
 * More of DashEnemy: how it looks. For each scene of the level an enemy takes that scene's model
 * for its kind, when the install has one; it is drawn at its lane's judgement point, moved along
 * the road by the time left until its hit at its scroll speed.
 */
using System.Runtime.CompilerServices;
using CloneDash.Characters;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Game.Entities;
using CloneDash.Scenes;
using Nucleus.Models.Runtime;
using Nucleus.Types;

namespace CloneDash.Game;

public partial class DashEnemy
{
	private readonly Dictionary<int, DashEnemyVisuals> visuals = [];

	public void PreBuildVisuals() => visuals.Clear();

	public void BuildForScene(IMuseDash1SceneInstance scene)
	{
		if (scene.GetScene() is MuseDash1SceneDescriptor descriptor
			&& GetModelName(descriptor.Info) is string name
			&& DashEnemyVisuals.LoadModel(Level, name) is ModelData data)
		{
			ModelInstance model = data.Instantiate();
			float scale = MuseDash1CharacterDescriptor.GetSkeletonScale(name);
			model.Scale = new(scale, scale);
			visuals[scene.GetSceneArrayIndex()] = new(model);
		}
	}

	/// <summary>The scene's asset for this kind of enemy; null for kinds without one.</summary>
	protected virtual string? GetModelName(MuseDash1SceneInfo scene)
	{
		bool air = Components.Pathways.Layout.IsAirSide(Components.Pathways.PrimaryPathway(Pathway));
		return Type switch {
			MuseDash1EntityType.Ground => MuseDash1SceneEnemyInfo.GetGear(scene, air, Speed),
			MuseDash1EntityType.NOTE => MuseDash1SceneEnemyInfo.GetGhost(scene, air, Speed),
			MuseDash1EntityType.EnemyAttack => MuseDash1SceneEnemyInfo.GetBoss1(scene, air, Speed),
			MuseDash1EntityType.Structure => MuseDash1SceneEnemyInfo.GetMasher(scene, EnterDirection, Speed),
			MuseDash1EntityType.Piano => MuseDash1SceneEnemyInfo.GetSustainTop(scene, air),
			MuseDash1EntityType.SINGLE or MuseDash1EntityType.Triple => MuseDash1SceneEnemyInfo.GetSmall(scene, air, EnterDirection, Speed),
			_ => null,
		};
	}

	public DashEnemyVisuals? GetActiveVisuals() => visuals.GetValueOrDefault(Components.Scenes.GetActiveSceneIdx());

	public override void Render(FrameState frameState)
	{
		if (GetActiveVisuals()?.Model is not ModelInstance model)
			return;
		Vector2F at = Components.Scenes.GetPathwayPosition(Components.Pathways.PrimaryPathway(Pathway));
		double now = Conductor.Time, hit = GetVisualHitTime();
		double distance = TimeRemap?.Distance(hit, now) ?? hit - now;
		// Scene Y points up and the world's down, as for the player's figure.
		model.Position = new(at.X + (float)(distance * Components.Scroll.GetScrollSpeed(this)), -at.Y);
		model.Render(true);
	}
}

/// <summary>
/// An enemy's look in one scene: its model, and the heart a blood enemy carries.
/// </summary>
public class DashEnemyVisuals(ModelInstance model)
{
	public readonly ModelInstance Model = model;
	public ModelInstance? MountedHeart;
	public Bone? MountBone;
	public Animation? MountedHeartAnimation;

	private static readonly ConditionalWeakTable<Nucleus.Engine.Level, Dictionary<string, ModelData?>> models = [];

	/// <summary>The install's model of that name, read once per level; null when the install has none.</summary>
	public static ModelData? LoadModel(Nucleus.Engine.Level level, string name)
	{
		var cache = models.GetOrCreateValue(level);
		if (!cache.TryGetValue(name, out ModelData? data))
			cache[name] = data = MuseDash1Compatibility.FindSkeletonComponent(name) is null
				? null
				: MuseDash1CharacterDescriptor.PullModelDataFromGameObject(level, name, true);
		return data;
	}
}

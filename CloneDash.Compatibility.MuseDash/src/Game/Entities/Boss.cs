/*
 * The level's boss: for each scene the scene's boss model (when the install has one), of which the
 * active scene's is drawn at Position. It plays the actions the boss component asks for on numbered
 * tracks; a scene change starts the new scene's model afresh, and the boss component replays the
 * action on it.
 */
using CloneDash.Characters;
using CloneDash.Common.Game;
using CloneDash.Scenes;
using Nucleus.Models.Runtime;
using Nucleus.Types;

namespace CloneDash.Game.Entities;

public class Boss(RhythmGameLevel level, MuseDash1ScenesComponent scenes) : Nucleus.Entities.Entity
{
	public Vector2F Position;

	private readonly Dictionary<int, ModelInstance> models = [];
	private readonly AnimationHandler animations = new();
	private ModelInstance? current;

	public void PreBuildVisuals() => models.Clear();

	public void BuildForScene(IMuseDash1SceneInstance scene)
	{
		if (scene.GetScene() is MuseDash1SceneDescriptor descriptor
			&& MuseDash1SceneEnemyInfo.GetBoss(descriptor.Info) is string name
			&& DashEnemyVisuals.LoadModel(level, name) is ModelData data)
		{
			ModelInstance model = data.Instantiate();
			float scale = MuseDash1CharacterDescriptor.GetSkeletonScale(name);
			model.Scale = new(scale, scale);
			models[scene.GetSceneArrayIndex()] = model;
		}
	}

	/// <summary>Follows the active scene's model.</summary>
	private void Bind()
	{
		ModelInstance? model = models.GetValueOrDefault(scenes.GetActiveSceneIdx());
		if (model != current)
			animations.SetModel(current = model);
	}

	public void Play(string action, bool loop) => PlayClip(action, loop, 0);

	public void PlayClip(string action, bool loop, int track)
	{
		Bind();
		animations.SetAnimation(track, action, loop);
	}

	public void QueueClip(string action, bool loop)
	{
		Bind();
		animations.AddAnimation(0, action, loop, 0);
	}

	public bool HasClip(string action)
	{
		Bind();
		return current?.Data.FindAnimation(action) is not null;
	}

	public void Advance(double seconds) => animations.AddDeltaTime(seconds);
	public void Hide() => Visible = false;
	public void Show() => Visible = true;

	public void Reset()
	{
		animations.ClearAllAnimation();
		Visible = true;
	}

	public override void Think(FrameState frameState) => Advance(level.CurtimeDelta);

	public override void Render(FrameState frameState) => Render();

	public void Render()
	{
		Bind();
		if (!Visible || current is null)
			return;
		animations.Apply(current);
		current.Position = Position;
		current.Render(true);
	}
}

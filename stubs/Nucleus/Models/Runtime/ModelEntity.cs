/*
 * Stand-in for the engine's model runtime: an entity that shows a model in a level, advancing its
 * animations by the level's time each frame.
 */
using Nucleus.Entities;
using Nucleus.Types;

namespace Nucleus.Models.Runtime;

public class ModelEntity : Entity
{
	private ModelInstance model = null!;
	public AnimationHandler Animations { get; } = new();

	/// <summary>Setting another model restarts the animations on it.</summary>
	public ModelInstance Model
	{
		get => model;
		set
		{
			model = value;
			Animations.SetModel(value);
		}
	}

	public ModelEntity(ModelInstance model) => Model = model;

	public static ModelEntity Create(ModelData data) => new(data.Instantiate());

	public Vector2F Position { get => Model.Position; set => Model.Position = value; }
	public Vector2F Scale { get => Model.Scale; set => Model.Scale = value; }

	public void SetToSetupPose() => Model.SetToSetupPose();

	public override void Think(FrameState frameState)
	{
		Animations.AddDeltaTime(Level.CurtimeDelta);
		Animations.Apply(Model);
	}

	public override void Render(FrameState frameState)
	{
		if (Visible)
			Model.Render(true);
	}
}

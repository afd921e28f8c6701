/*
 * Shows a fever in a level: the skeletal model of the game object named after the fever, drawn
 * from when a fever starts until it ends, playing the skeleton's starting animation in a loop. An
 * install without that object shows nothing.
 */
using CloneDash.Characters;
using CloneDash.Common.Game;
using CloneDash.Compatibility.MuseDash;
using Nucleus.Models.Runtime;

namespace CloneDash.MD1_Compat.Compatibility;

public class MuseDash1FeverRuntime(MuseDash1FeverDescriptor descriptor, RhythmGameLevel level) : IMuseDash1FeverRuntime
{
    private ModelInstance? model;
    private readonly AnimationHandler animations = new();
    private bool active;

    public void Initialize()
    {
        if (MuseDash1Compatibility.FindSkeletonComponent(descriptor.Name) is null)
            return;
        model = MuseDash1CharacterDescriptor.PullModelDataFromGameObject(level, descriptor.Name, true).Instantiate();
        model.Scale = new(MuseDash1CharacterDescriptor.GetSkeletonScale(descriptor.Name));
        animations.SetModel(model);
    }

    public void Activate()
    {
        active = true;
        if (MuseDash1CharacterDescriptor.GetStartingAnimation(descriptor.Name) is string loop)
            animations.SetAnimation(0, loop, true);
    }

    public void Cancel() => active = false;

    public void Reset()
    {
        active = false;
        animations.ClearAllAnimation();
    }

    public void Think()
    {
        if (!active || model is null)
            return;
        animations.AddDeltaTime(level.RendertimeDelta);
        animations.Apply(model);
    }

    public void Render()
    {
        if (active)
            model?.Render(true);
    }
}

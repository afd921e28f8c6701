/*
 * A Muse Dash 1 character in a level: the player figure (the config's battle show) and the hologram
 * (its battle sub show) that attacks while the player holds a note. Each figure plays the animation
 * named after the requested type in lower case ("jump", "press_midair" is "pressmidair") and, after
 * a one-off animation, runs again ("idle"). The hologram is only shown while it plays one.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game;
using Nucleus.Models.Runtime;
using Nucleus.Types;

namespace CloneDash.Characters;

public class MuseDash1CharacterInstance(MuseDash1CharacterDescriptor descriptor, RhythmGameLevel level, Conductor conductor) : IMuseDash1CharacterInstance
{
	private readonly MuseDash1CharacterIndividual primary = new(conductor, descriptor.ConfigData.BattleShow, false);
	private readonly MuseDash1CharacterIndividual secondary = new(conductor, descriptor.ConfigData.BattleSubShow, true);

	public ICharacterDescriptor GetCharacter() => descriptor;
	public IMuseDash1CharacterIndividual GetPrimary() => primary;
	public IMuseDash1CharacterIndividual GetSecondary() => secondary;

	/// <summary>The hologram is added first, so the player is drawn over it.</summary>
	public void Initialize()
	{
		secondary.Initialize(level);
		primary.Initialize(level);
		Reset();
	}

	public void Think()
	{
		primary.Think();
		secondary.Think();
	}

	public void Reset()
	{
		primary.Reset();
		secondary.Reset();
	}

	/// <summary>How long the player's jump animation lasts.</summary>
	public double GetJumpDuration() => primary.GetDuration(CharacterAnimationType.Jump);
}

public class MuseDash1CharacterIndividual(Conductor conductor, string show, bool hologram) : IMuseDash1CharacterIndividual
{
	/// <summary>The animation the figure runs in between others.</summary>
	public const CharacterAnimationType RUN = CharacterAnimationType.Idle;

	/// <summary>The animations that lift the figure off the ground.</summary>
	private static readonly HashSet<CharacterAnimationType> Air = [
		CharacterAnimationType.Jump, CharacterAnimationType.Press, CharacterAnimationType.PressYellow,
		CharacterAnimationType.Dash, CharacterAnimationType.IdleMidair, CharacterAnimationType.MidairHit,
	];

	/// <summary>The animations that repeat until another is asked for.</summary>
	private static readonly HashSet<CharacterAnimationType> Looping = [
		CharacterAnimationType.Idle, CharacterAnimationType.IdleMidair, CharacterAnimationType.SustainStart,
		CharacterAnimationType.Standby, CharacterAnimationType.Idle_Fail, CharacterAnimationType.Idle_Success,
		CharacterAnimationType.Idle_Toy, CharacterAnimationType.Mash,
	];

	private ModelEntity? model;
	private float skeletonScale = 1;
	private CharacterAnimationType current;
	private double duration;
	private double startTime = double.NegativeInfinity;

	public static string AnimationName(CharacterAnimationType type) => type.ToString().ToLowerInvariant();

	public void Initialize(RhythmGameLevel level)
	{
		model = level.Add(ModelEntity.Create(MuseDash1CharacterDescriptor.PullModelDataFromGameObject(level, show, true)));
		skeletonScale = MuseDash1CharacterDescriptor.GetSkeletonScale(show);
	}

	public double GetDuration(CharacterAnimationType type)
		=> model?.Model.Data.FindAnimation(AnimationName(type))?.Duration ?? 0;

	public void PlayAnimation(CharacterAnimationType type)
	{
		if (model is null || model.Model.Data.FindAnimation(AnimationName(type)) is not Animation animation)
			return;
		bool loop = Looping.Contains(type);
		model.Animations.SetAnimation(0, animation.Name, loop);
		if (!loop && !hologram)
			model.Animations.AddAnimation(0, AnimationName(RUN), true, -1);
		model.Visible = true;
		current = type;
		duration = animation.Duration;
		startTime = conductor.Time;
	}

	public void Think()
	{
		// The hologram fades away once its animation is over.
		if (hologram && model is not null && GetTimeToAnimationEnd() <= 0)
			model.Visible = false;
	}

	public void Reset()
	{
		startTime = double.NegativeInfinity;
		duration = 0;
		if (model is null)
			return;
		model.Animations.ClearAllAnimation();
		model.SetToSetupPose();
		model.Visible = !hologram;
		if (!hologram)
			PlayAnimation(RUN);
	}

	public float? GetAnimatedHeight() => null;
	public double GetAnimationDuration() => duration;
	public double GetTimeToAnimationEnd() => Math.Max(0, duration - (conductor.Time - startTime));
	public bool IsInAir() => Air.Contains(current) && GetTimeToAnimationEnd() > 0;

	public void SetPos(Vector2F position)
	{
		if (model is not null)
			model.Position = position;
	}

	/// <summary>The game scales figures by 0.005 per unit; the skeleton's own scale applies on top.</summary>
	public void SetScale(Vector2F scale)
	{
		if (model is not null)
			model.Scale = scale * (skeletonScale / 0.005f);
	}
}

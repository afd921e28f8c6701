/*
 * Static keyframe data for HUD motion: entry and exit curves for three HUD groups (below, score
 * and up), two combo-text clip sets, and curves for the HP bar. Key times are written as frame
 * counts at 60 per second through F, and every curve is built once as a static readonly field. The
 * entry curves end on the matching rest constants: BattleInBelow ends at 540 (BELOW_REST),
 * BattleInScore at -10 (SCORE_REST) and BattleInUp at -540 (UP_REST).
 */
using Newtonsoft.Json;
using Nucleus.Common.Graphics;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Particles;
using Nucleus.Types;
using Nucleus.UI;
using CloneDash.Compatibility.Unity;
using System.Collections.Immutable;

namespace CloneDash.Scenes;

public static class MuseDash1HudAnimations
{
	public const float BELOW_REST = 540f;
	public const float HP_ADD_LENGTH = 0.4f;
	public const float HP_ADD_SCALE = 1.2f;
	public const float HP_FILL_LENGTH = 0.3f;
	public const float HP_TRAIL_DELAY = 0.2f;
	public const float HP_TRAIL_LENGTH = 0.3f;
	public const float HURT_ALPHA = 0.559f;
	public const float HURT_LENGTH = 0.3f;
	public const float PAUSE_ALPHA = 0.3137f;
	public const float SCORE_REST = -10f;
	public const float UP_REST = -540f;

	/// <summary>
	/// Stretches seconds onto HpAdd's own time axis: time / 0.4 gives progress, and multiplying by
	/// the last key's time (1.00072) gives the curve time, so time 0.2 evaluates HpAdd at about
	/// 0.50036. Time is not clamped here.
	/// </summary>
	public static float SampleHpAdd(float time)
	{
		return MuseDash1HudAnimations.HpAdd.Evaluate(time / MuseDash1HudAnimations.HP_ADD_LENGTH * MuseDash1HudAnimations.HpAdd.Keys[MuseDash1HudAnimations.HpAdd.Keys.Length - 1].Time);
	}

	/// <summary>
	/// Converts a frame count at 60 per second to seconds; F(230) ≈ 3.833 and F(250) ≈ 4.167.
	/// </summary>
	private static float F(int frame) => frame / 60f;
	/// <summary>
	/// Passed as the third keyframe argument on keys that end a flat hold, such as the frame-230
	/// keys below, which repeat the first key's value.
	/// </summary>
	private const float INF = float.PositiveInfinity;

	/// <summary>
	/// Holds 300 until frame 230, then reaches 540 by frame 250, a 20-frame move of about 0.333 s.
	/// </summary>
	public static readonly ParticleCurve BattleInBelow =
		new ParticleCurve(
			new ParticleKeyframe(0f, 300f, 0f, 0f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(230), 300f, INF, 1914.53f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(250), 540f, -46.343f, 0f));

	/// <summary>
	/// Same timing as BattleInBelow, going from 130 down to -10.
	/// </summary>
	public static readonly ParticleCurve BattleInScore =
		new ParticleCurve(
			new ParticleKeyframe(0f, 130f, 0f, 0f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(230), 130f, INF, -1716.013f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(250), -10f, 0f, 0f));

	/// <summary>
	/// Same timing, going from -270 to -540.
	/// </summary>
	public static readonly ParticleCurve BattleInUp =
		new ParticleCurve(
			new ParticleKeyframe(0f, -270f, 0f, 0f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(230), -270f, INF, -2238.062f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(250), -540f, 221.766f, 0f));

	/// <summary>
	/// Exit holds the rest value until frame 40, then returns to the entry start value 300 by frame
	/// 55, a 15-frame move of 0.25 s.
	/// </summary>
	public static readonly ParticleCurve BattleOutBelow =
		new ParticleCurve(
			new ParticleKeyframe(0f, 540f, 0f, 0f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(40), 540f, INF, 0f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(55), 300f, -2731.698f, 0f));

	/// <summary>
	/// Same timing as BattleOutBelow, returning from -10 to the entry start value 130.
	/// </summary>
	public static readonly ParticleCurve BattleOutScore =
		new ParticleCurve(
			new ParticleKeyframe(0f, -10f, 0f, 0f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(40), -10f, INF, 0f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(55), 130f, 1425.139f, 0f));

	/// <summary>
	/// Ends at -400, not at the -270 that BattleInUp starts from.
	/// </summary>
	public static readonly ParticleCurve BattleOutUp =
		new ParticleCurve(
			new ParticleKeyframe(0f, -540f, 0f, 0f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(40), -540f, INF, -245.738f),
			new ParticleKeyframe(MuseDash1HudAnimations.F(55), -400f, 1862.046f, 0f));

	/// <summary>
	/// Arguments follow the MuseDash1ComboTextClips constructor. The 11-frame in clip overshoots
	/// from .7 to 1.3, dips to .9 and settles at 1. The standby curves span 60 frames, exactly the
	/// one-second loop Sample uses, with X and Y pulsing in opposite directions between frames 30
	/// and 42 (.85/1.1 against 1.15/.9). The 24-frame out clip holds 1 until frame 14 and then
	/// falls to 0.
	/// </summary>
	public static readonly MuseDash1ComboTextClips ComboText =
		new MuseDash1ComboTextClips(
			MuseDash1HudAnimations.F(11),
			new ParticleCurve(new ParticleKeyframe(0f, .7f, 0f, 18.456f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(3), 1.3f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(7), .9f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(11), 1f, 0f, 0f)),
			new ParticleCurve(new ParticleKeyframe(0f, .7f, 0f, 18.401f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(3), 1.3f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(7), .9f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(11), 1f, 0f, 0f)),
			new ParticleCurve(new ParticleKeyframe(0f, 1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(30), 1f, INF, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(32), .85f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(38), 1.1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(42), 1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(60), 1f, INF, 0f)),
			new ParticleCurve(new ParticleKeyframe(0f, 1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(30), 1f, INF, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(32), 1.15f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(38), .9f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(42), 1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(60), 1f, INF, 0f)),
			MuseDash1HudAnimations.F(24),
			new ParticleCurve(new ParticleKeyframe(0f, 1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(14), 1f, INF, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(24), 0f, -14.69f, 0f)),
			new ParticleCurve(new ParticleKeyframe(0f, 1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(14), 1f, INF, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(24), 0f, -14.721f, 0f)));

	/// <summary>
	/// A longer 30-frame in clip that settles at .8, a gentler standby between .8 and .85 over 60
	/// frames, and a 20-frame out clip that rises to 1 at frame 15 before dropping to 0.
	/// </summary>
	public static readonly MuseDash1ComboTextClips ComboTextGrooveCoaster =
		new MuseDash1ComboTextClips(
			MuseDash1HudAnimations.F(30),
			new ParticleCurve(new ParticleKeyframe(0f, .8f, 0f, 7.229f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(3), 1.05f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(10), .75f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(15), .8f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(30), .8f, INF, 0f)),
			new ParticleCurve(new ParticleKeyframe(0f, .8f, 0f, 8.03f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(3), 1.05f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(10), .75f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(15), .8f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(30), .8f, INF, 0f)),
			new ParticleCurve(new ParticleKeyframe(0f, .8f, 0f, .89f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(5), .85f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(60), .8f, 0f, 0f)),
			new ParticleCurve(new ParticleKeyframe(0f, .8f, 0f, .814f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(5), .85f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(60), .8f, 0f, 0f)),
			MuseDash1HudAnimations.F(20),
			new ParticleCurve(new ParticleKeyframe(0f, .8f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(10), .8f, INF, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(15), 1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(20), 0f, -14.69f, 0f)),
			new ParticleCurve(new ParticleKeyframe(0f, .8f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(10), .8f, INF, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(15), 1f, 0f, 0f),
				new ParticleKeyframe(MuseDash1HudAnimations.F(20), 0f, -14.721f, 0f)));

	/// <summary>
	/// Rises from about 0 to 1 by time .4, holds until .65, then returns to about 0 at the last key
	/// 1.00072; SampleHpAdd maps that span onto HP_ADD_LENGTH.
	/// </summary>
	public static readonly ParticleCurve HpAdd =
		new ParticleCurve(
			new ParticleKeyframe(0f, -0.00108f, 11.05405f, 11.05405f),
			new ParticleKeyframe(0.16526f, 0.81886f, 1.8882f, 1.8882f),
			new ParticleKeyframe(.4f, 1f, 0f, 0f),
			new ParticleKeyframe(.65f, 1f, 0f, 0f),
			new ParticleKeyframe(0.821f, 0.87997f, -1.80295f, -1.80295f),
			new ParticleKeyframe(1.00072f, -0.00435f, -8.64889f, -8.64889f));

	/// <summary>
	/// Runs from 0 to 1 over one unit of time, with tangent 2 at both keys.
	/// </summary>
	public static readonly ParticleCurve HpTrail = new ParticleCurve(new ParticleKeyframe(0f, 0f, 0f, 0f), new ParticleKeyframe(1f, 1f, 2f, 2f));
}

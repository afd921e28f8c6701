/*
 * Samples a two-axis value for combo text from three sets of curves: an in clip, a standby clip
 * that loops every second, and an out clip. In and standby share one time axis, so a caller passes
 * the time since the text appeared and the in clip hands over to standby at inLength. Out is
 * sampled on its own time, and OutLength is exposed so callers can tell when the exit has
 * finished.
 */
using Nucleus.Common;
using Nucleus.Common.Graphics;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.ManagedMemory;
using Nucleus.Particles;
using Nucleus.Types;
using Nucleus.UI;
using CloneDash.Compatibility.Unity;

namespace CloneDash.Scenes;

public sealed class MuseDash1ComboTextClips
{
	private float inLength;
	private ParticleCurve inX;
	private ParticleCurve inY;
	private ParticleCurve standbyX;
	private ParticleCurve standbyY;
	private ParticleCurve outX;
	private ParticleCurve outY;
	private const float STANDBY_LENGTH = 1f;

	public readonly float OutLength;

	public MuseDash1ComboTextClips(float inLength, ParticleCurve inX, ParticleCurve inY, ParticleCurve standbyX, ParticleCurve standbyY, float outLength, ParticleCurve outX, ParticleCurve outY)
	{
		this.inLength = inLength;
		this.inX = inX;
		this.inY = inY;
		this.standbyX = standbyX;
		this.standbyY = standbyY;
		this.outX = outX;
		this.outY = outY;
		OutLength = outLength;
	}

	public Vector2F Sample(MuseDash1ComboTextState state, float time)
	{
		// Out ignores inLength and is not clamped, so time here counts from the start of the out
		// clip.
		if (state == MuseDash1ComboTextState.Out)
			return new Vector2F(outX.Evaluate(time), outY.Evaluate(time));

		if (time < inLength)
			return new Vector2F(inX.Evaluate(time), inY.Evaluate(time));
		// After the in clip, standby wraps every second; with inLength 11/60 ≈ 0.183 and time 1.5,
		// standbyTime is (1.5 - 0.183) % 1 ≈ 0.317, and time equal to inLength starts standby at
		// 0.
		float standbyTime = (time - inLength) % MuseDash1ComboTextClips.STANDBY_LENGTH;
		return new Vector2F(standbyX.Evaluate(standbyTime), standbyY.Evaluate(standbyTime));
	}
}

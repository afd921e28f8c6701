/*
 * Stand-in for the engine's particle system: the values a definition is built from. Curves are
 * Hermite keyframe curves (an infinite tangent holds the left key's value), ranges give a number
 * per particle (a constant, a random pick between two constants, a curve over a particle's
 * life, or a random pick between two curves), and colour ranges do the same with gradients.
 */
using System.Numerics;

namespace Nucleus.Particles;

public readonly record struct ParticleKeyframe(float Time, float Value, float InTangent, float OutTangent)
{
	public ParticleKeyframe(double time, double value, double inTangent, double outTangent)
		: this((float)time, (float)value, (float)inTangent, (float)outTangent) { }
}

public class ParticleCurve(params ParticleKeyframe[] keys)
{
	public ParticleKeyframe[] Keys { get; } = keys;

	/// <summary>The curve's value at a time; before the first key and after the last it holds their values.</summary>
	public float Evaluate(float time)
	{
		if (Keys.Length == 0)
			return 0;
		if (time <= Keys[0].Time)
			return Keys[0].Value;
		for (int i = 1; i < Keys.Length; i++)
		{
			ParticleKeyframe a = Keys[i - 1], b = Keys[i];
			if (time > b.Time)
				continue;
			float dt = b.Time - a.Time;
			if (dt <= 0 || float.IsInfinity(a.OutTangent) || float.IsInfinity(b.InTangent))
				return a.Value;
			float t = (time - a.Time) / dt, t2 = t * t, t3 = t2 * t;
			return (2 * t3 - 3 * t2 + 1) * a.Value + (t3 - 2 * t2 + t) * dt * a.OutTangent
				+ (-2 * t3 + 3 * t2) * b.Value + (t3 - t2) * dt * b.InTangent;
		}
		return Keys[^1].Value;
	}
}

public enum ParticleRangeMode
{
	Constant,
	Curve,
	RandomBetweenConstants,
	CurveBetweenConstants,
}

public class ParticleRange
{
	public ParticleRangeMode Mode;
	public float Min, Max;
	public ParticleCurve? MinCurve, MaxCurve;

	public static ParticleRange Constant(float value) => new() { Max = value, Min = value };
	public static ParticleRange Between(float min, float max) => new() { Mode = ParticleRangeMode.RandomBetweenConstants, Min = min, Max = max };

	public bool IsZero => Min == 0 && Max == 0;

	/// <summary>The same range with every value multiplied by a factor.</summary>
	public ParticleRange Scaled(float factor) => new() { Mode = Mode, Min = Min * factor, Max = Max * factor, MinCurve = MinCurve, MaxCurve = MaxCurve };

	/// <summary>
	/// The value at a normalized time (0..1 of a particle's life or of the system's duration);
	/// random (0..1) picks between the two constants or curves. A curve is scaled by Max, as Unity
	/// stores it; a missing curve counts as 1.
	/// </summary>
	public float Evaluate(float time, float random) => Mode switch
	{
		ParticleRangeMode.Curve => (MaxCurve?.Evaluate(time) ?? 1) * Max,
		ParticleRangeMode.RandomBetweenConstants => float.Lerp(Min, Max, random),
		ParticleRangeMode.CurveBetweenConstants => float.Lerp(MinCurve?.Evaluate(time) ?? 1, MaxCurve?.Evaluate(time) ?? 1, random) * Max,
		_ => Max,
	};
}

public readonly record struct ParticleColorKey(float Time, Vector3 Color);
public readonly record struct ParticleAlphaKey(float Time, float Alpha);

/// <summary>Colour and alpha keys over 0..1; a fixed gradient steps to each key instead of blending.</summary>
public class ParticleGradient(ParticleColorKey[] colors, ParticleAlphaKey[] alphas, bool fixedKeys)
{
	public Vector4 Evaluate(float time)
	{
		Vector3 color = Vector3.One;
		float alpha = 1;
		for (int i = 0; i < colors.Length; i++)
		{
			if (i == 0 || time >= colors[i].Time)
				color = colors[i].Color;
			if (time < colors[i].Time)
			{
				if (i > 0 && !fixedKeys)
					color = Vector3.Lerp(colors[i - 1].Color, colors[i].Color, (time - colors[i - 1].Time) / (colors[i].Time - colors[i - 1].Time));
				break;
			}
		}
		for (int i = 0; i < alphas.Length; i++)
		{
			if (i == 0 || time >= alphas[i].Time)
				alpha = alphas[i].Alpha;
			if (time < alphas[i].Time)
			{
				if (i > 0 && !fixedKeys)
					alpha = float.Lerp(alphas[i - 1].Alpha, alphas[i].Alpha, (time - alphas[i - 1].Time) / (alphas[i].Time - alphas[i - 1].Time));
				break;
			}
		}
		return new(color, alpha);
	}
}

public enum ParticleColorRangeMode
{
	Constant,
	Gradient,
	RandomBetweenConstants,
	RandomBetweenGradients,
	LiveGradient,
}

public class ParticleColorRange
{
	public ParticleColorRangeMode Mode;
	public Vector4 MinColor = Vector4.One, MaxColor = Vector4.One;
	public ParticleGradient? MinGradient, MaxGradient;

	public static ParticleColorRange Constant(Vector4 color) => new() { MinColor = color, MaxColor = color };

	public Vector4 Evaluate(float time, float random) => Mode switch
	{
		ParticleColorRangeMode.Gradient or ParticleColorRangeMode.LiveGradient => MaxGradient?.Evaluate(time) ?? MaxColor,
		ParticleColorRangeMode.RandomBetweenConstants => Vector4.Lerp(MinColor, MaxColor, random),
		ParticleColorRangeMode.RandomBetweenGradients => Vector4.Lerp(MinGradient?.Evaluate(time) ?? MinColor, MaxGradient?.Evaluate(time) ?? MaxColor, random),
		_ => MaxColor,
	};
}

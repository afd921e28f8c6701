/*
 * Stand-in for the engine: a value that follows a target as a damped spring would, set by its
 * frequency f (how fast it responds), damping z (1: no overshoot) and response r (above 1 it leads
 * the target, below 0 it starts the wrong way). Each Update moves it on by the current level's
 * frame time.
 */
namespace Nucleus;

public class SecondOrderSystem(float f, float z, float r, float x0)
{
	private readonly float k1 = z / (MathF.PI * f);
	private readonly float k2 = 1 / ((2 * MathF.PI * f) * (2 * MathF.PI * f));
	private readonly float k3 = r * z / (2 * MathF.PI * f);
	private float previous = x0, y = x0, velocity;

	public float Update(float target)
	{
		float t = EngineCore.Level?.RealtimeDeltaF ?? 0;
		if (t <= 0)
			return y;
		float targetVelocity = (target - previous) / t;
		previous = target;
		// Keeps the step stable when the frame is long against the response.
		float stableK2 = MathF.Max(k2, MathF.Max(t * t / 2 + t * k1 / 2, t * k1));
		y += t * velocity;
		velocity += t * (target + k3 * targetVelocity - y - k1 * velocity) / stableK2;
		return y;
	}
}

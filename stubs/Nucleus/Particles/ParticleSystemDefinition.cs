/*
 * Stand-in for the engine's particle system: a system's definition and the modules it is built
 * from. Initializers set a particle up when it is born, emitters say how many are born, operators
 * and forces change each living particle every step, and renderers say how it is drawn.
 */
using System.Numerics;
using Nucleus.Common.Graphics;

namespace Nucleus.Particles;

public class ParticleSystemDefinition(string name)
{
	public string Name { get; } = name;
	public float Duration = 5;
	public bool Looping;
	public float TimeScale = 1;
	public int MaxParticles = 1000;
	public readonly List<ParticleInitializer> Initializers = [];
	public readonly List<ParticleEmitter> Emitters = [];
	public readonly List<ParticleOperator> Operators = [];
	public readonly List<ParticleForce> Forces = [];
	public readonly List<ParticleRenderer> Renderers = [];
	public readonly List<ParticleChild> Children = [];
}

/// <summary>A system started with its parent, after a delay, placed by an offset from the parent's control point.</summary>
public record ParticleChild(ParticleSystemDefinition Definition, float Delay, Matrix4x4 Offset);

/// <summary>One particle. Position and velocity are in the control point's space, or in world space when locked.</summary>
public struct Particle
{
	public Vector3 Position, Velocity;
	public float Age, Lifetime;
	public float Radius, StartRadius;
	public float Rotation;
	public Vector4 Color, StartColor;
	public float Frame;
	public int Row;
	/// <summary>Per-particle random numbers (0..1) so ranges pick the same value all its life.</summary>
	public float Random, Random2;

	public readonly float LifeFraction => Lifetime > 0 ? Math.Clamp(Age / Lifetime, 0, 1) : 1;
}

public abstract class ParticleInitializer
{
	public abstract void Initialize(ref Particle particle, float systemTime, System.Random random);
}

public abstract class ParticleEmitter
{
	/// <summary>How many particles are born between two system times (prev excluded, now included).</summary>
	public abstract int Emit(float prev, float now, float duration, ref float carry, System.Random random);
}

public abstract class ParticleOperator
{
	public virtual void Operate(ref Particle particle, float dt) { }
}

public abstract class ParticleForce
{
	public abstract Vector3 Acceleration(in Particle particle);
}

public enum ParticleBlendMode
{
	Alpha,
	Additive,
	Multiply,
	Premultiply,
}

public class ParticleMaterial
{
	public ITexture? Texture;
	public ParticleBlendMode BlendMode;
	public Vector4 Color = Vector4.One;
	public int SheetColumns = 1, SheetRows = 1;
	public Vector2 TextureScale = Vector2.One;
	public Vector2 TextureOffset;
}

public abstract class ParticleRenderer
{
	public ParticleMaterial Material = new();
	public int SortOrder;
}

public class ParticleSpriteRenderer : ParticleRenderer;

/// <summary>Particles drawn stretched along their velocity.</summary>
public class ParticleStretchedRenderer : ParticleRenderer
{
	public float LengthScale = 2, VelocityScale;
}

public class LifetimeInitializer : ParticleInitializer
{
	public ParticleRange Lifetime = ParticleRange.Constant(5);

	public override void Initialize(ref Particle particle, float systemTime, System.Random random) =>
		particle.Lifetime = Lifetime.Evaluate(systemTime, particle.Random);
}

public class ColorInitializer : ParticleInitializer
{
	public ParticleColorRange Color = ParticleColorRange.Constant(Vector4.One);

	public override void Initialize(ref Particle particle, float systemTime, System.Random random) =>
		particle.Color = particle.StartColor = Color.Evaluate(Color.Mode is ParticleColorRangeMode.Gradient ? particle.Random2 : systemTime, particle.Random2);
}

public class RadiusInitializer : ParticleInitializer
{
	public ParticleRange Radius = ParticleRange.Constant(0.5f);

	public override void Initialize(ref Particle particle, float systemTime, System.Random random) =>
		particle.Radius = particle.StartRadius = Radius.Evaluate(systemTime, particle.Random);
}

/// <summary>The start rotation, in radians.</summary>
public class RotationInitializer : ParticleInitializer
{
	public ParticleRange Rotation = ParticleRange.Constant(0);

	public override void Initialize(ref Particle particle, float systemTime, System.Random random) =>
		particle.Rotation = Rotation.Evaluate(systemTime, random.NextSingle());
}

public enum ParticleShape
{
	None,
	Point,
	Sphere,
	SphereShell,
	Hemisphere,
	Cone,
	Box,
	Mesh,
}

/// <summary>Where a particle is born and the direction it leaves in, at its start speed.</summary>
public class ShapeInitializer : ParticleInitializer
{
	public ParticleShape Shape = ParticleShape.Cone;
	public float Radius = 1, RadiusThickness = 1, Arc = MathF.Tau, Angle = 25 * MathF.PI / 180, Length = 5;
	public bool EmitFromVolume;
	public float RandomDirection, SphericalDirection, RandomPosition;
	public ParticleRange Speed = ParticleRange.Constant(5);
	public Matrix4x4 Transform = Matrix4x4.Identity;

	public override void Initialize(ref Particle particle, float systemTime, System.Random random)
	{
		float distance = Radius * (1 - RadiusThickness * random.NextSingle());
		float around = Arc * random.NextSingle();
		Vector3 position, direction;
		switch (Shape)
		{
			case ParticleShape.Sphere or ParticleShape.SphereShell or ParticleShape.Hemisphere:
				direction = Vector3.Normalize(new Vector3(random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1) + new Vector3(0, 0, 1e-4f));
				if (Shape == ParticleShape.Hemisphere)
					direction.Z = MathF.Abs(direction.Z);
				position = direction * (Shape == ParticleShape.SphereShell ? Radius : distance);
				break;
			case ParticleShape.Cone:
				Vector2 ring = new(MathF.Cos(around), MathF.Sin(around));
				position = new Vector3(ring * distance, 0);
				float spread = MathF.Sin(Angle) * (Radius > 0 ? distance / Radius : 0);
				direction = Vector3.Normalize(new Vector3(ring * spread, MathF.Cos(Angle)));
				break;
			case ParticleShape.Box:
				position = new Vector3(random.NextSingle() - 0.5f, random.NextSingle() - 0.5f, random.NextSingle() - 0.5f);
				direction = Vector3.UnitZ;
				break;
			default:
				position = Vector3.Zero;
				direction = Vector3.UnitZ;
				break;
		}
		if (RandomDirection > 0)
			direction = Vector3.Normalize(Vector3.Lerp(direction, new Vector3(random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1), RandomDirection) + new Vector3(0, 0, 1e-4f));
		particle.Position = Vector3.Transform(position, Transform);
		particle.Velocity = Vector3.TransformNormal(direction, Transform) * Speed.Evaluate(systemTime, random.NextSingle());
	}
}

public class ContinuousEmitter : ParticleEmitter
{
	public ParticleRange Rate = ParticleRange.Constant(10);

	public override int Emit(float prev, float now, float duration, ref float carry, System.Random random)
	{
		carry += Rate.Evaluate(duration > 0 ? now / duration : 0, random.NextSingle()) * (now - prev);
		int count = (int)carry;
		carry -= count;
		return count;
	}
}

/// <summary>Count particles at Time, then again every Interval for Cycles times, each with a probability.</summary>
public class BurstEmitter : ParticleEmitter
{
	public float Time;
	public ParticleRange Count = ParticleRange.Constant(30);
	public int Cycles = 1;
	public float Interval = 0.01f;
	public float Probability = 1;

	public override int Emit(float prev, float now, float duration, ref float carry, System.Random random)
	{
		int total = 0;
		for (int cycle = 0; cycle < Math.Max(Cycles, 1); cycle++)
		{
			float at = Time + cycle * Interval;
			if ((at > prev || (prev == 0 && at == 0)) && at <= now && random.NextSingle() <= Probability)
				total += (int)MathF.Round(Count.Evaluate(duration > 0 ? at / duration : 0, random.NextSingle()));
		}
		return total;
	}
}

/// <summary>Particles stay where they were born in world space instead of following the control point.</summary>
public class ControlPointLockOperator : ParticleOperator;

/// <summary>Ages particles; the collection drops those past their lifetime.</summary>
public class DecayOperator : ParticleOperator
{
	public override void Operate(ref Particle particle, float dt) => particle.Age += dt;
}

public class MovementOperator : ParticleOperator
{
	public Vector3 Gravity;
	public ParticleRange GravityScale = ParticleRange.Constant(0);

	public override void Operate(ref Particle particle, float dt)
	{
		particle.Velocity += Gravity * GravityScale.Evaluate(particle.LifeFraction, particle.Random) * dt;
		particle.Position += particle.Velocity * dt;
	}
}

public class LimitVelocityOperator : ParticleOperator
{
	public ParticleRange Speed = ParticleRange.Constant(1), X = ParticleRange.Constant(1), Y = ParticleRange.Constant(1), Z = ParticleRange.Constant(1);
	public ParticleRange Drag = ParticleRange.Constant(0);
	public bool SeparateAxes, DragBySize, DragBySpeed;
	public float Dampen = 1;

	public override void Operate(ref Particle particle, float dt)
	{
		float t = particle.LifeFraction;
		Vector3 v = particle.Velocity;
		if (SeparateAxes)
		{
			Vector3 limit = new(X.Evaluate(t, particle.Random), Y.Evaluate(t, particle.Random), Z.Evaluate(t, particle.Random));
			v = new(Limit(v.X, limit.X), Limit(v.Y, limit.Y), Limit(v.Z, limit.Z));
		}
		else
		{
			float speed = v.Length(), limit = Speed.Evaluate(t, particle.Random);
			if (speed > limit)
				v *= float.Lerp(speed, limit, Dampen) / speed;
		}
		float drag = Drag.Evaluate(t, particle.Random) * (DragBySize ? particle.Radius * 2 : 1) * (DragBySpeed ? v.Length() : 1);
		particle.Velocity = v * MathF.Max(0, 1 - drag * dt);
	}

	private float Limit(float value, float limit) => MathF.Abs(value) > limit ? MathF.Sign(value) * float.Lerp(MathF.Abs(value), limit, Dampen) : value;
}

public class VelocityOverLifetimeOperator : ParticleOperator
{
	public ParticleRange X = ParticleRange.Constant(0), Y = ParticleRange.Constant(0), Z = ParticleRange.Constant(0);
	public bool WorldSpace;

	public override void Operate(ref Particle particle, float dt)
	{
		float t = particle.LifeFraction;
		particle.Position += new Vector3(X.Evaluate(t, particle.Random), Y.Evaluate(t, particle.Random), Z.Evaluate(t, particle.Random)) * dt;
	}
}

/// <summary>Turns particles by Speed radians a second.</summary>
public class SpinOverLifetimeOperator : ParticleOperator
{
	public ParticleRange Speed = ParticleRange.Constant(0);

	public override void Operate(ref Particle particle, float dt) => particle.Rotation += Speed.Evaluate(particle.LifeFraction, particle.Random) * dt;
}

public class RadiusOverLifetimeOperator : ParticleOperator
{
	public ParticleRange Scale = ParticleRange.Constant(1);

	public override void Operate(ref Particle particle, float dt) => particle.Radius = particle.StartRadius * Scale.Evaluate(particle.LifeFraction, particle.Random);
}

public class ColorOverLifetimeOperator : ParticleOperator
{
	public ParticleColorRange Color = ParticleColorRange.Constant(Vector4.One);

	public override void Operate(ref Particle particle, float dt) => particle.Color = particle.StartColor * Color.Evaluate(particle.LifeFraction, particle.Random2);
}

/// <summary>Steps particles through the frames of a texture sheet over their life.</summary>
public class SequenceOverLifetimeOperator : ParticleOperator
{
	public ParticleRange FrameOverLifetime = ParticleRange.Constant(0), StartFrame = ParticleRange.Constant(0);
	public float Cycles = 1;
	public int FrameCount = 1, Row, RowCount = 1;
	public bool RandomRow;

	public override void Operate(ref Particle particle, float dt)
	{
		float t = particle.LifeFraction * Cycles % 1;
		float frame = StartFrame.Evaluate(0, particle.Random) + FrameOverLifetime.Evaluate(t, particle.Random) * FrameCount;
		particle.Frame = Math.Clamp(MathF.Floor(frame), 0, FrameCount - 1);
		particle.Row = RandomRow ? (int)(particle.Random2 * RowCount) % Math.Max(RowCount, 1) : Row;
	}
}

/// <summary>An acceleration along each axis over a particle's life.</summary>
public class LifetimeForce : ParticleForce
{
	public ParticleRange X = ParticleRange.Constant(0), Y = ParticleRange.Constant(0), Z = ParticleRange.Constant(0);
	public bool WorldSpace;

	public override Vector3 Acceleration(in Particle particle)
	{
		float t = particle.LifeFraction;
		return new(X.Evaluate(t, particle.Random), Y.Evaluate(t, particle.Random), Z.Evaluate(t, particle.Random));
	}
}

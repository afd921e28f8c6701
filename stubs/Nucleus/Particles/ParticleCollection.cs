/*
 * Stand-in for the engine's particle system: one running system. It emits, moves and ages its
 * particles each Simulate step, starts its children after their delays, and draws the particles
 * as textured quads through rlgl, tinted by the render blend in use. A manager holds many collections, steps them, drops finished
 * ones and draws them by sort order ("hue") between optional layer callbacks.
 */
using System.Numerics;
using Raylib_cs;

namespace Nucleus.Particles;

public class ParticleCollection
{
	private readonly List<Particle> particles = [];
	private readonly List<(ParticleChild Child, ParticleCollection? Running)> children = [];
	private readonly System.Random random;
	private readonly float[] carries;
	private readonly bool locked;
	private Matrix4x4 controlPoint;
	private bool emitting = true;
	private float time;

	public ParticleSystemDefinition Definition { get; }
	/// <summary>The sort order the collection is drawn at; the highest of its renderers unless given.</summary>
	public int Hue { get; }
	public object? Tag { get; set; }
	/// <summary>Whether the manager drops the collection once it has finished.</summary>
	public bool ReleaseWhenFinished { get; set; } = true;
	public IReadOnlyList<Particle> Particles => particles;

	public ParticleCollection(ParticleSystemDefinition definition, in Matrix4x4 controlPoint, int seed, int? hue = null)
	{
		Definition = definition;
		this.controlPoint = controlPoint;
		random = new System.Random(seed);
		carries = new float[definition.Emitters.Count];
		locked = definition.Operators.Any(o => o is ControlPointLockOperator);
		Hue = hue ?? (definition.Renderers.Count == 0 ? 0 : definition.Renderers.Max(r => r.SortOrder));
		foreach (ParticleChild child in definition.Children)
			children.Add((child, null));
	}

	/// <summary>Finished: past its duration (never when looping), with no particle alive and all children finished.</summary>
	public bool Finished => particles.Count == 0 && (!emitting || (!Definition.Looping && time >= Definition.Duration))
		&& children.All(c => c.Running?.Finished ?? !emitting);

	public void SetControlPoint(int index, in Matrix4x4 matrix)
	{
		if (index == 0)
			controlPoint = matrix;
		for (int i = 0; i < children.Count; i++)
			children[i].Running?.SetControlPoint(index, children[i].Child.Offset * matrix);
	}

	public void StartEmission()
	{
		emitting = true;
		time = 0;
		foreach (var (_, running) in children)
			running?.StartEmission();
	}

	public void StopEmission()
	{
		emitting = false;
		foreach (var (_, running) in children)
			running?.StopEmission();
	}

	public void Simulate(float dt)
	{
		dt *= Definition.TimeScale;
		float prev = time;
		time += dt;
		if (emitting)
			Emit(prev, time);

		Span<Particle> span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(particles);
		for (int i = 0; i < span.Length; i++)
		{
			ref Particle p = ref span[i];
			foreach (ParticleForce force in Definition.Forces)
				p.Velocity += force.Acceleration(p) * dt;
			foreach (ParticleOperator op in Definition.Operators)
				op.Operate(ref p, dt);
		}
		particles.RemoveAll(p => p.Age >= p.Lifetime);

		for (int i = 0; i < children.Count; i++)
		{
			var (child, running) = children[i];
			if (running == null && emitting && time >= child.Delay)
				children[i] = (child, running = new ParticleCollection(child.Definition, child.Offset * controlPoint, random.Next(), Hue));
			running?.Simulate(dt / Definition.TimeScale);
		}
	}

	private void Emit(float prev, float now)
	{
		float duration = Definition.Duration;
		if (prev >= duration && !Definition.Looping)
			return;
		if (now > duration && !Definition.Looping)
			now = duration;
		else if (Definition.Looping && duration > 0 && now >= duration)
		{
			// Emits the rest of this cycle, then starts the next from 0.
			Emit(prev, duration);
			time -= duration;
			if (time > 0)
				Emit(0, time);
			return;
		}
		for (int i = 0; i < Definition.Emitters.Count; i++)
		{
			int count = Definition.Emitters[i].Emit(prev, now, duration, ref carries[i], random);
			for (int n = 0; n < count && particles.Count < Definition.MaxParticles; n++)
				Spawn(duration > 0 ? now / duration : 0);
		}
	}

	private void Spawn(float systemTime)
	{
		Particle p = new() { Lifetime = 5, Radius = 0.5f, StartRadius = 0.5f, Color = Vector4.One, StartColor = Vector4.One, Random = random.NextSingle(), Random2 = random.NextSingle() };
		foreach (ParticleInitializer init in Definition.Initializers)
			init.Initialize(ref p, systemTime, random);
		if (locked)
		{
			p.Position = Vector3.Transform(p.Position, controlPoint);
			p.Velocity = Vector3.TransformNormal(p.Velocity, controlPoint);
		}
		particles.Add(p);
	}

	public void Render(in Matrix4x4 transform)
	{
		Matrix4x4 world = locked ? transform : controlPoint * transform;
		foreach (ParticleRenderer renderer in Definition.Renderers)
			Draw(renderer, world);
		foreach (var (_, running) in children)
			running?.Render(transform);
	}

	private void Draw(ParticleRenderer renderer, in Matrix4x4 world)
	{
		ParticleMaterial material = renderer.Material;
		if (particles.Count == 0 || material.Texture is not { } texture || !texture.IsValid())
			return;
		Rlgl.DrawRenderBatchActive();
		Raylib.BeginBlendMode(material.BlendMode switch
		{
			ParticleBlendMode.Additive => BlendMode.Additive,
			ParticleBlendMode.Multiply => BlendMode.Multiplied,
			ParticleBlendMode.Premultiply => BlendMode.AlphaPremultiply,
			_ => BlendMode.Alpha,
		});
		Rlgl.SetTexture(texture.GetTextureHandle());
		Rlgl.Begin(DrawMode.Quads);
		float cellW = material.TextureScale.X / material.SheetColumns, cellH = material.TextureScale.Y / material.SheetRows;
		foreach (Particle p in particles)
		{
			Vector3 center = Vector3.Transform(p.Position, world);
			Vector2 right = Vector2.TransformNormal(new(MathF.Cos(p.Rotation), MathF.Sin(p.Rotation)), new Matrix3x2(world.M11, world.M12, world.M21, world.M22, 0, 0)) * p.Radius;
			Vector2 up = new(-right.Y, right.X);
			if (renderer is ParticleStretchedRenderer stretched && p.Velocity != Vector3.Zero)
			{
				Vector3 v = Vector3.TransformNormal(p.Velocity, world);
				Vector2 along = Vector2.Normalize(new(v.X, v.Y));
				float length = p.Radius * stretched.LengthScale + new Vector2(v.X, v.Y).Length() * stretched.VelocityScale;
				right = along * length;
				up = new Vector2(-along.Y, along.X) * p.Radius;
			}
			int frame = (int)p.Frame;
			float u0 = material.TextureOffset.X + frame % material.SheetColumns * cellW;
			float v0 = material.TextureOffset.Y + (p.Row + frame / material.SheetColumns) % material.SheetRows * cellH;
			Nucleus.Common.Types.Color blend = Nucleus.Models.Runtime.Model4System.RenderBlend;
			Vector4 c = p.Color * material.Color * new Vector4(blend.R, blend.G, blend.B, blend.A) / 255f;
			Rlgl.Color4f(c.X, c.Y, c.Z, c.W);
			Vector2 o = new(center.X, center.Y);
			Rlgl.TexCoord2f(u0, v0); Rlgl.Vertex2f(o.X - right.X - up.X, o.Y - right.Y - up.Y);
			Rlgl.TexCoord2f(u0, v0 + cellH); Rlgl.Vertex2f(o.X - right.X + up.X, o.Y - right.Y + up.Y);
			Rlgl.TexCoord2f(u0 + cellW, v0 + cellH); Rlgl.Vertex2f(o.X + right.X + up.X, o.Y + right.Y + up.Y);
			Rlgl.TexCoord2f(u0 + cellW, v0); Rlgl.Vertex2f(o.X + right.X - up.X, o.Y + right.Y - up.Y);
		}
		Rlgl.End();
		Rlgl.SetTexture(0);
		Rlgl.DrawRenderBatchActive();
		Raylib.EndBlendMode();
	}
}

public class ParticleSystemManager
{
	private readonly List<ParticleCollection> collections = [];
	private int nextSeed;

	public IReadOnlyList<ParticleCollection> Collections => collections;

	public ParticleCollection? Create(ParticleSystemDefinition? definition, in Matrix4x4 transform, int? hue = null)
	{
		if (definition == null)
			return null;
		ParticleCollection collection = new(definition, transform, nextSeed += 7919, hue);
		collections.Add(collection);
		return collection;
	}

	public void Remove(ParticleCollection collection) => collections.Remove(collection);

	public void Clear() => collections.Clear();

	public void Simulate(float dt)
	{
		foreach (ParticleCollection collection in collections.ToArray())
			collection.Simulate(dt);
		collections.RemoveAll(c => c.ReleaseWhenFinished && c.Finished);
	}

	/// <summary>
	/// Draws the collections whose hue is within minHue..maxHue, lowest first. beginLayer is asked
	/// before each; when it answers true, endLayer runs after that collection.
	/// </summary>
	public void Render(in Matrix4x4 transform, int minHue = int.MinValue, int maxHue = int.MaxValue,
		Func<ParticleCollection, bool>? beginLayer = null, Action? endLayer = null)
	{
		foreach (ParticleCollection collection in collections.Where(c => c.Hue >= minHue && c.Hue <= maxHue).OrderBy(c => c.Hue))
		{
			bool layered = beginLayer?.Invoke(collection) ?? false;
			collection.Render(transform);
			if (layered)
				endLayer?.Invoke();
		}
	}
}

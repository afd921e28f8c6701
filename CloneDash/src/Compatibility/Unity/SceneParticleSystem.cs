/*
 * Wraps a particle system definition as a scene renderer, with sorting taken from the optional
 * Unity renderer. Simulate creates the particle collection on the first step while the object is
 * active in the hierarchy, and afterwards moves control point 0 to the transform's world matrix
 * each step. Deactivation or Restart drops the collection so the next step starts fresh, and
 * Render draws only an existing collection.
 */
using System.Numerics;
using AssetStudio;
using Nucleus.Particles;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace CloneDash.Compatibility.Unity;

public class SceneParticleSystem : SceneRenderer
{
	private ParticleCollection? particles;

	public SceneParticleSystem(ParticleSystemDefinition definition, ParticleSystemRenderer? renderer)
	{
		Definition = definition;
		UnityParticleSystemRenderer = renderer;
		if (renderer != null)
		{
			SortingOrder = renderer.m_SortingOrder;
			SortingLayerID = (int)renderer.m_SortingLayerID;
		}
	}

	public ParticleSystemDefinition Definition { get; }
	public ParticleSystemRenderer? UnityParticleSystemRenderer { get; }

	public void Restart()
	{
		particles = null;
	}

	public override void Render(UnitySimScene scene)
	{
		if (particles != null && UnitySimScene.IsActiveInHierarchy(Object))
			particles.Render(UnityToWorld);
	}

	// Unity (y-up) to the runtime's y-down space.
	private static readonly Matrix4x4 UnityToWorld = Matrix4x4.CreateScale(1f, -1f, 1f);

	private static int nextRandomSeed;

	public void Simulate(float dt)
	{
		if (!UnitySimScene.IsActiveInHierarchy(Object))
		{
			particles = null;
			return;
		}

		Matrix4x4 matrix = Transform.GetWorldMatrix();
		if (particles == null)
			particles = new ParticleCollection(Definition, matrix, nextRandomSeed += 7919);
		else
			particles.SetControlPoint(0, matrix);
		particles.Simulate(dt);
	}
}

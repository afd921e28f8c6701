/*
 * Particles and Unity clips: a particle prefab from the stand-in install converted and simulated
 * (a burst, lifetimes, a size curve, release when finished), and a clip's decoded curves.
 */
using AssetStudio;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using Nucleus.Particles;

namespace Tests.Game;

public class SceneParticleTests
{
	[Fact]
	public void PrefabBurstLivesItsLifetimeAndIsReleased()
	{
		Steam.steam_library.SetValue(ContentTests.Library);
		Assert.True(MuseDash1Compatibility.Initialized);
		GameObject prefab = MuseDash1Compatibility.StreamingAssets!.FindAssetByName<GameObject>("girl_fx_atk_p")!;
		MuseDash1ParticleEffect effect = MuseDash1ParticleEffect.Load(prefab, (material, texture) => { })!;
		Assert.Equal(ParticleBlendMode.Additive, effect.Definition.Renderers[0].Material.BlendMode);

		ParticleSystemManager manager = new();
		ParticleCollection particles = manager.Create(effect.Definition, effect.At(2))!;
		manager.Simulate(0.1f);
		Assert.Equal(12, particles.Particles.Count);
		Assert.Equal(6, particles.Hue);
		// World space, so locked to where they were born: y 2 from the transform, then up to
		// 3 units/s for 0.1 s.
		Assert.All(particles.Particles, p => Assert.InRange(p.Position.Y, 1.7f, 2.3f));
		// Size curve 1 -> 0 over the life: at 0.2 of 0.5 s a half-unit radius is 0.448.
		Assert.Equal(0.448f, particles.Particles[0].Radius, 3);

		manager.Simulate(0.5f);
		Assert.Empty(particles.Particles);
		// Released once its 1 s duration is over as well.
		Assert.Single(manager.Collections);
		manager.Simulate(0.5f);
		Assert.Empty(manager.Collections);
	}

	[Fact]
	public void ClipCurvesGroupByPropertyAndEvaluate()
	{
		FloatCurve Curve(string attribute, ClassIDType type, params (float, float)[] keys) => new()
		{
			attribute = attribute, path = "Child", classID = type,
			curve = new() { m_Curve = [.. keys.Select(k => new Keyframe { time = k.Item1, value = k.Item2 })] },
		};
		DecodedClip clip = DecodedClip.Decode(new AnimationClip { m_FloatCurves = [
			Curve("m_LocalPosition.y", ClassIDType.Transform, (0, 0), (1, 4)),
			Curve("m_IsActive", ClassIDType.GameObject, (0, 0), (0.5f, 1)),
			Curve("m_LocalPosition.x", ClassIDType.Transform, (0, 2), (2, 2)),
		] });

		Assert.Equal((0f, 2f), (clip.StartTime, clip.StopTime));
		Assert.Equal([1u, 1u], clip.Curves.Take(2).Select(c => c.Binding.attribute));
		Assert.Equal(2f, DecodedClip.Eval(clip.Curves[0].Keys, 1));
		Assert.Equal(2f, DecodedClip.Eval(clip.Curves[1].Keys, 0.5f));
		Assert.Equal(0f, DecodedClip.EvalStepped(clip.Curves[2].Keys, 0.4f));
		Assert.Equal(1f, DecodedClip.EvalStepped(clip.Curves[2].Keys, 0.6f));
	}
}

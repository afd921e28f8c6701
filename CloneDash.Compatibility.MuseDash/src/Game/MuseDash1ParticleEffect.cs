/*
 * Pairs a particle system definition converted from a Unity game object with that object's local
 * transform matrix, and lets callers place the effect by overriding the matrix translation. Load
 * returns null for a null object and falls back to the identity matrix when the object has no
 * Transform component.
 */
using System;
using System.Numerics;
using AssetStudio;
using CloneDash.Compatibility.Unity;
using Nucleus.Common.Graphics;
using Nucleus.Particles;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace CloneDash.Game;

public sealed record MuseDash1ParticleEffect(ParticleSystemDefinition Definition, Matrix4x4 Transform) {
	public static MuseDash1ParticleEffect Load(GameObject gameObject, Func<Texture2D, ITexture> loadTexture,
		Func<string, bool> loadMissingFile = null) {
		// Adapts a texture loader into the setter form by assigning the loaded texture to each
		// material.
		return Load(gameObject, (material, texture) => material.Texture = loadTexture(texture), loadMissingFile);
	}

	public static MuseDash1ParticleEffect Load(GameObject gameObject,
		Action<ParticleMaterial, Texture2D> setTexture,
		Func<string, bool> loadMissingFile = null) {
		if(gameObject is null) return null;
		var transform = gameObject.GetFirstComponent<AssetStudio.Transform>();
		return new MuseDash1ParticleEffect(
			UnityParticleConverter.Convert(gameObject, setTexture,
				loadMissingFile),
			transform is null ? Matrix4x4.Identity : UnityParticleConverter.GetLocalTransform(transform)
		);
	}

	public Matrix4x4 At(float y) {
		var ret = Transform;
		ret.M42 = y;
		return ret;
	}

	public Matrix4x4 At(float x, float y) {
		var ret = Transform;
		ret.M41 = x;
		ret.M42 = y;
		return ret;
	}
}

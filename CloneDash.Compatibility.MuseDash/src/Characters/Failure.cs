/*
 * Turns a character's imported animation and material data into what the failure scene needs, then
 * runs the failure model itself. MuseDash1GhostMaterial reads named colour and float properties
 * from a material and falls back to defaults. MuseDash1GhostMotion and MuseDash1ComeInMotion both
 * go through DecodeStates and FindPosition to pull root position keys out of animator states. The
 * failure instance must be initialized before Think and Render do anything, and PlayAudio works on
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using AssetStudio;
using CloneDash.Common.Game;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using Nucleus;
using Nucleus.Audio;
using Nucleus.Common.Audio;
using Nucleus.Common;
using Nucleus.Models.Runtime;

namespace CloneDash.Characters;

public readonly record struct MuseDash1GhostMaterial(
	Vector4 Color, Vector4 Tint, Vector3 AddColor, float Alpha, float Size)
{
	public static readonly MuseDash1GhostMaterial Default = new(
		Vector4.One, Vector4.One, new Vector3(0, 0.5f, 1), 0, 1 / 1000f);

	public static MuseDash1GhostMaterial From(Material material)
	{
		UnityPropertySheet properties = material.m_SavedProperties;
		// Linear search where the first matching key wins; any property that is absent keeps the
		// matching field of Default.
		Vector4 Vector4(string name, Vector4 fallback)
		{
			foreach (var (key, value) in properties.m_Colors) {
				if (key == name) {
					return new Vector4(value.R, value.G, value.B, value.A);
				}
			}
			return fallback;
		}
		float Single(string name, float fallback)
		{
			foreach (var (key, value) in properties.m_Floats) {
				if (key == name) {
					return value;
				}
			}
			return fallback;
		}
		return new(
			Vector4("_Color", Default.Color),
			Vector4("_ColorX", Default.Tint),
			new(
				Single("_ColorR", Default.AddColor.X),
				Single("_ColorG", Default.AddColor.Y),
				Single("_ColorB", Default.AddColor.Z)),
			Single("_Alpha", Default.Alpha),
			Single("_Size", Default.Size));
	}
}
public class MuseDash1GhostMotion
{
	public MuseDash1GhostMotion(AnimatorController controller)
	{
		// Only states that have a vertical root curve are kept, so looking up any other state name
		// later gives a height of 0.
		foreach (var (name, clip) in DecodeStates(controller)) {
			var position = FindPosition(clip, axis: 1);
			if (position is not null) {
				states[name] = new(position, clip.StopTime);
			}
		}
		// ground is char_run's height at time 0, and air is the highest key of char_uphit; without
		// char_uphit, air is ground plus one unit.
		ground = states.TryGetValue("char_run", out var run) ? DecodedClip.Eval(run.Height, 0) : 0;
		air = states.TryGetValue("char_uphit", out var uphit) ? uphit.Height.Max(key => key.Item2) : ground + 1;
	}

	readonly record struct State(List<(float, float, float, float)> Height, float StopTime);
	readonly float air;
	readonly float ground;
	readonly Dictionary<string, State> states = [];

	internal static IEnumerable<(string Name, DecodedClip Clip)> DecodeStates(AnimatorController controller)
	{
		// If the same hash appears twice, the later name replaces the earlier one.
		var names = new Dictionary<uint, string>();
		foreach (var (hash, name) in controller.m_TOS) {
			names[hash] = name;
		}
		foreach (var machine in controller.m_ControllerConstant.m_StateMachineArray) {
			foreach (var state in machine.m_StateConstantArray) {
				if (!names.TryGetValue(state.m_NameID, out string name)) {
					continue;
				}
				var blend = state.m_BlendTreeConstantArray;
				if (blend.Length == 0 || blend[0].m_NodeArray.Length == 0) {
					continue;
				}
				// Uses only the first node of the first blend tree; IDs past the clip list, and
				// clips that fail to load, are skipped.
				int clipID = (int)blend[0].m_NodeArray[0].m_ClipID;
				if (clipID >= 0 && clipID < controller.m_AnimationClips.Count
					&& controller.m_AnimationClips[clipID].TryGet(out var source, null)) {
					yield return (name, DecodedClip.Decode(source));
				}
			}
		}
	}

	internal static List<(float, float, float, float)>? FindPosition(DecodedClip clip, int axis)
	{
		int expected = 0;
		foreach (var curve in clip.Curves) {
			if (curve.Binding.typeID == ClassIDType.Transform && curve.Binding.attribute == 1/*position*/ && curve.Binding.path == 0) {
				// Counts root position curves in order, so axis 0 returns the first one and axis 1
				// returns the second.
				if (expected++ == axis) {
					return curve.Keys;
				}
			}
		}
		return null;
	}

	/// <summary>How high the ghost is above the ground, from 0 on it to 1 at the peak of char_uphit</summary>
	public float GetHeight(string? action, double time)
	{
		// Once the state's animation ends, the ghost is back on the ground
		if (action is null || !states.TryGetValue(action, out var state) || time > state.StopTime) {
			return 0;
		}
		// Normalises against the two reference heights: with ground 2 and air 6, an evaluated
		// height of 4 gives 0.5.
		return (DecodedClip.Eval(state.Height, (float)time) - ground) / (air - ground);
	}
}

public class MuseDash1ComeInMotion
{
	readonly List<(float, float, float, float)> offsets;
	MuseDash1ComeInMotion(List<(float, float, float, float)> offsets)
	{
		this.offsets = offsets;
	}

	public float GetOffset(double time)
	{
		// The last key is where it comes to rest
		float rest = DecodedClip.Eval(offsets, (float)time) - offsets[^1].Item2;
		return rest;
	}

	/// <summary>
	/// From is the only way to build this type, and it checks that the key list is non-empty, which
	/// GetOffset needs for offsets[^1].
	/// </summary>
	public static MuseDash1ComeInMotion? From(AnimatorController controller)
	{
		foreach (var (name, clip) in MuseDash1GhostMotion.DecodeStates(controller)) {
			if (name == "in") {
				var position = MuseDash1GhostMotion.FindPosition(clip, axis: 0);
				if (position is { Count: > 0 }) {
					return new(position);
				}
			}
		}
		return null;
	}
}

public class MuseDashCharacterFailureInstance : ICharacterFailureInstance
{
	public readonly MuseDash1CharacterDescriptor Descriptor;
	/// <summary>
	/// Stays null until Initialize runs; Think and Render do nothing until then.
	/// </summary>
	ModelInstance? model;
	readonly AnimationHandler anims;
	public MuseDashCharacterFailureInstance(MuseDash1CharacterDescriptor descriptor)
	{
		Descriptor = descriptor;
		this.anims = new();
	}

	public ICharacterDescriptor GetCharacter() => Descriptor;

	public void Initialize(RhythmGameLevel game)
	{
		model = Descriptor.GetFailModel(EngineCore.Level).Instantiate();
		float scale = Descriptor.GetFailModelScale() * 100;
		model.Scale = new(scale, scale);
		anims.SetModel(model);
		// Starts the standby animation looping on track 0; a model with no animations is left
		// without one.
		string? standby = GetStandby(model);
		if (standby is not null) {
			anims.SetAnimation(0, standby, true);
		}
	}

	string? GetStandby(ModelInstance model)
	{
		// Tries an exact name match first, then a case-insensitive match, then the model's first
		// animation, and returns null only when there are no animations.
		string wanted = Descriptor.GetFailStandby() ?? "standby";
		if (model.Data.FindAnimation(wanted) is not null) {
			return wanted;
		}
		foreach (var animation in model.Data.Animations) {
			if (string.Equals(animation.Name, wanted, StringComparison.OrdinalIgnoreCase)) {
				return animation.Name;
			}
		}
		return model.Data.Animations.FirstOrDefault()?.Name;
	}

	public void PlayAudio()
	{
		// The voice is chosen by this character's position in the list, and nothing plays unless
		// both the voice and its sound load.
		int index = MuseDash1Compatibility.Characters.IndexOf(Descriptor.ConfigData);
		if (MuseDash1VoiceSetting.GetRandomVoice("m_FailVoices", index) is string voice
			&& MuseDash1Compatibility.LoadSoundFromName(EngineCore.Level, voice) is IAudioClip clip) {
			clip.BindVolumeToConVar(Settings.AudioSettings.snd_voicevolume);
			CommonDependencies.audiosystem.PlaySound(clip, AudioPlaybackSettings.Unaltered);
		}
	}

	public void Think()
	{
		if (model is not null) {
			// Moves the animation on by the frame's delta before applying the pose to the model.
			anims.AddDeltaTime(CommonDependencies.globals.CurTimeDelta);
			anims.Apply(model);
		}
	}

	public void Render()
	{
		model?.Render(true);
	}
}

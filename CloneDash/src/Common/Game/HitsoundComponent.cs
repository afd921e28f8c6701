using System.Runtime.CompilerServices;
using Nucleus;
using Nucleus.Types;

namespace CloneDash.Common.Game;

/// <summary>
/// Manages an owned set of <see cref="HitsoundCue"/> cues and dispatches
/// hits to every registered <see cref="IHitsoundOutput"/> backend.
///
/// Named cues are found by string with <see cref="Find"/>; resolve them
/// to a <see cref="HitsoundCue"/> once and store it.
/// </summary>
public class HitsoundComponent : IRhythmGameThinker {
	/// <summary>
	/// Cue names map to cues. A name registered again points at the newest cue; the older cue stays
	/// in `cues`.
	/// </summary>
	private readonly Dictionary<string, HitsoundCue> byName;
	/// <summary>
	/// Each cue's position in this list equals its Index, so Index also indexes playedThisFrame.
	/// </summary>
	private readonly List<HitsoundCue> cues;

	private readonly List<IHitsoundOutput> outputs;

	// Wherever an EnumType's cues start in `cues`, indexed by
	// HitsoundEnumType<TEnum>.Value. Grown while registering.
	private int[] enumOffsets;

	// Per cue, so repeatedly playing a cue only plays once per frame
	// unless the Options allow repeats.
	private bool[] playedThisFrame;
	/// <summary>
	/// When this returns true, plays are dropped unless the options include PlayWhileSeeking.
	/// </summary>
	private Func<bool> isSeeking;

	public HitsoundComponent(Func<bool> isSeeking) {
		this.isSeeking = isSeeking;
		byName = new Dictionary<string, HitsoundCue>();
		cues = new List<HitsoundCue>();
		outputs = new List<IHitsoundOutput>();
		enumOffsets = [];
		playedThisFrame = [];
	}

	public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Input;

	/// <summary>
	/// Adds a backend (and anything else) that gets a call for every hit played.
	/// </summary>
	public void AddOutput (IHitsoundOutput output) {
		outputs.Add(output);
	}

	/// <summary>
	/// Returns the cue with the given name. Throws if it isn't registered.
	/// </summary>
	public HitsoundCue Find (string name) {
		return byName[name];
	}

	/// <summary>
	/// Plays the cue registered for one of an enum's values with
	/// <see cref="RegisterEnum{TEnum}"/>.
	/// </summary>
	public void Play<TEnum> (TEnum sound, int hits = 0, HitsoundOptions options = HitsoundOptions.None) where TEnum : struct, Enum {
		// The offset where this enum's block starts, plus the value, gives the cue. With offset 5
		// and value 2, that is cues[7]. Throws if TEnum was never registered or the value is past
		// its block.
		int value = ToInt(sound);
		if (value < 0)
			throw new ArgumentOutOfRangeException(nameof(sound));
		Play(
			cues[enumOffsets[HitsoundEnumType<TEnum>.Value] + value],
			hits,
			options
		);
	}

	/// <summary>
	/// Plays a cue once unless the same cue has already been played during the
	/// current frame. <paramref name="hits"/> is passed on to every output.
	/// </summary>
	public void Play (HitsoundCue cue, int hits = 0, HitsoundOptions options = HitsoundOptions.None) {
		// While seeking, skipped hits would otherwise fire in a burst, so they stay silent unless
		// the caller opts in.
		if (
			(options & HitsoundOptions.PlayWhileSeeking) == HitsoundOptions.None &&
			isSeeking()
		) return;
		if ((options & HitsoundOptions.AllowRepeat) == HitsoundOptions.None) {
			// The flag is set only on the first play, so AllowRepeat plays never mark a cue as
			// played.
			if (playedThisFrame[cue.Index]) return;
			playedThisFrame[cue.Index] = true;
		}
		foreach (IHitsoundOutput output in outputs) {
			output.Play(cue, hits);
		}
	}

	/// <summary>
	/// Registers every value of <typeparamref name="TEnum"/> as a cue named
	/// "<paramref name="prefix"/>/EnumValueName" (or, for an unnamed value,
	/// the number), so it can be found with <see cref="Find"/> or played with
	/// <see cref="Play{TEnum}"/>.
	/// </summary>
	public void RegisterEnum<TEnum> (string prefix) where TEnum : struct, Enum {
		// Underlying values are cast to int to build a query table. That
		// holds for enums of up to 32 bits; larger ones are rejected.
		if (Unsafe.SizeOf<TEnum>() > sizeof(int))
			throw new NotSupportedException(typeof(TEnum).Name + " is larger than an int.");
		// The first type to ask gets 1, so index 0 of enumOffsets is never used by a registered
		// type.
		int type = HitsoundEnumType<TEnum>.Value;
		if (type >= enumOffsets.Length)
			Array.Resize(ref enumOffsets, type + 1);
		// The new block starts after every cue registered so far. Registering the same enum twice
		// adds a second block and moves the offset to it.
		enumOffsets[type] = cues.Count;

		// Enums aren't necessarily dense, so index up to the highest defined
		// value; values in gaps get a cue named by their number.
		int count = 0;
		foreach (TEnum value in Enum.GetValues<TEnum>()) {
			// The highest value plus one sets the block size. For values {0, 3}, count is 4, so 1
			// and 2 get cues named "prefix/1" and "prefix/2". Negative values add nothing.
			count = Math.Max(count, ToInt(value) + 1);
		}
		for (int i = 0 ; i < count ; i++) {
			// This reads the int's bytes as TEnum. Enums smaller than an int take the low bytes,
			// which relies on a little-endian layout.
			TEnum value = Unsafe.As<int, TEnum>(ref i);
			string name = prefix + "/" + (Enum.GetName(value) ?? i.ToString());
			HitsoundCue cue = new(cues.Count, name, type, i);
			cues.Add(cue);
			byName[cue.Name] = cue;
		}
		// Grows the flag array so every new cue has a slot. Existing flags are kept.
		Array.Resize(ref playedThisFrame, cues.Count);
	}

	/// <summary>
	/// Marks every cue as not yet played this frame. Called at the start of
	/// <see cref="Think"/>.
	/// </summary>
	public void ResetFrame () {
		for (int i = 0 ; i < playedThisFrame.Length ; i++) playedThisFrame[i] = false;
	}

	public void Think (FrameState frameState) {
		// The flags clear at the start of each Input-phase think, so a cue can play again once per
		// frame.
		ResetFrame();
	}

	// Enums are "any struct"s, so the value is picked apart with a switch on
	// sizeof and cast to the matching primitive (RegisterEnum rejects sizes
	// above 4) instead of a  Convert.ToInt32(object)  box.
	private static int ToInt<TEnum> (TEnum value) where TEnum : struct, Enum {
		// Byte and ushort reads zero-extend, so sbyte or short values below zero come out as large
		// positive ints.
		return Unsafe.SizeOf<TEnum>() switch {
			1 => Unsafe.As<TEnum, byte>(ref value),
			2 => Unsafe.As<TEnum, ushort>(ref value),
			_ => Unsafe.As<TEnum, int>(ref value)
		};
	}
}

/// <summary>
/// Hands out one unique int per <see cref="Enum"/> type that uses
/// <see cref="HitsoundComponent"/>'s enum methods. The static field is
/// initialized once per type, so it can serve as an array index.
/// </summary>
internal static class HitsoundEnumType<TEnum> where TEnum : struct, Enum {
	/// <summary>
	/// Interlocked keeps ids unique even when two enum types initialize on separate threads at
	/// once.
	/// </summary>
	public static readonly int Value = Interlocked.Increment(ref HitsoundEnumType.Next);
}

/// <summary>
/// An identifier for one hitsound. Resolve it once ahead of time with
/// <see cref="HitsoundComponent.Find"/> and then pass it to
/// <see cref="HitsoundComponent.Play(HitsoundCue, int, HitsoundOptions)"/>.
///
/// Enum-registered cues additionally remember their type and value, which
/// backends can read back with <see cref="TryGetEnum{TEnum}"/>.
/// </summary>
public readonly struct HitsoundCue {
	public readonly int Index;
	public readonly string Name;
	/// <summary>
	/// This is 0 for a cue not made by RegisterEnum&lt;TEnum&gt;, which no enum type's id can
	/// equal.
	/// </summary>
	private readonly int enumType; // to test if this matches a query
	private readonly int enumValue; // the original enum value

	internal HitsoundCue (int index, string name, int enumType, int enumValue) {
		Index = index;
		Name = name;
		this.enumType = enumType;
		this.enumValue = enumValue;
	}

	/// <summary>
	/// For cues derived from enums: gets that enum value back, or false if
	/// this cue wasn't defined as an enum of <typeparamref name="TEnum"/>.
	/// </summary>
	public bool TryGetEnum<TEnum> (out TEnum value) where TEnum : struct, Enum {
		if (enumType != HitsoundEnumType<TEnum>.Value) {
			value = default;
			return false;
		}
		int v = enumValue;
		value = Unsafe.As<int, TEnum>(ref v);
		return true;
	}
}

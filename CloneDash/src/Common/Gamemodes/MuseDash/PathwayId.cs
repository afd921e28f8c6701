/*
 * Pathways are packed as bits of one uint, so sets combine, test and compare with single bitwise
 * operations and no allocation.
 */
using Nucleus.Engine;

using System;
using System.Numerics;

namespace CloneDash.Common.Gamemodes.MuseDash;

/// <summary>
/// Identifies a pathway along a chart. The index bit-packs into a PathwaySet.
/// </summary>
public readonly record struct PathwayId(byte Index)
{
	public PathwaySet AsSet => PathwaySet.Of(this);
}

/// <summary>
/// A fixed-capacity set of pathways, packed into a uint (so up to 32 pathways).
/// </summary>
public readonly struct PathwaySet : IEquatable<PathwaySet>
{
	public static readonly PathwaySet None = new(0);
	/// <summary>
	/// All 32 bits are set, so IsAny holds only when every pathway is present, and removing any one
	/// pathway clears it.
	/// </summary>
	public static readonly PathwaySet Any = new(uint.MaxValue);

	public readonly uint Bits;

	PathwaySet(uint bits) { Bits = bits; }

	/// <summary>
	/// Index must stay below 32, because C# masks a uint shift count to five bits. For example,
	/// Index 33 would set bit 1.
	/// </summary>
	public static PathwaySet Of(PathwayId pathway) => new(1u << pathway.Index);
	public static PathwaySet FromBits(uint bits) => new(bits);

	public bool IsEmpty => Bits == 0;
	public bool IsAny => Bits == uint.MaxValue;
	public int Count => BitOperations.PopCount(Bits);

	/// <summary>
	/// Gives the lowest set bit: Bits 0b1100 yields index 2. For an empty set, TrailingZeroCount
	/// returns 32.
	/// </summary>
	public PathwayId First => new((byte)BitOperations.TrailingZeroCount(Bits));

	/// <summary>
	/// Uses the same shift as Of, so it follows the same index range.
	/// </summary>
	public bool Contains(PathwayId pathway) => (Bits & (1u << pathway.Index)) != 0;
	public bool Overlaps(PathwaySet other) => (Bits & other.Bits) != 0;

	public PathwaySet With(PathwayId pathway) => new(Bits | (1u << pathway.Index));
	public PathwaySet Without(PathwayId pathway) => new(Bits & ~(1u << pathway.Index));

	public static PathwaySet operator |(PathwaySet a, PathwaySet b) => new(a.Bits | b.Bits);
	public static PathwaySet operator &(PathwaySet a, PathwaySet b) => new(a.Bits & b.Bits);

	public static bool operator ==(PathwaySet a, PathwaySet b) => a.Bits == b.Bits;
	public static bool operator !=(PathwaySet a, PathwaySet b) => !(a.Bits == b.Bits);

	public bool Equals(PathwaySet other) => Bits == other.Bits;
	public override bool Equals(object? obj) => obj is PathwaySet other && Equals(other);
	public override int GetHashCode() => (int)Bits;
}

namespace CloneDash.MuseDashCustomPlayCompatibility.Mdcpmf;

/// <summary>
/// Bit and byte helpers used when decoding a stored chart to text.
/// </summary>
internal static class MdcpmfCodec
{
	/// <summary>
	/// The seed table.
	/// </summary>
	private static readonly ulong[] SeedTable = [
		0x0000000000000000UL,
		0x0000000000000000UL,
		0x0000000000000000UL,
		0x0000000000000000UL,
		0x0000000000000000UL
	];

	/// <summary>
	/// SplitMix64 mixing step.
	/// </summary>
	private static ulong Mix64(ulong state)
	{
		// Adds the 64-bit golden-ratio increment before mixing, so a zero input still gives a
		// non-zero output.
		state += 0x9e3779b97f4a7c15UL;
		state = (state ^ (state >> 30)) * 0xbf58476d1ce4e5b9UL;
		state = (state ^ (state >> 27)) * 0x94d049bb133111ebUL;
		return state ^ (state >> 31);
	}

	/// <summary>
	/// Reads one bit from a table of 64-bit words.
	/// </summary>
	private static int GetBit(ReadOnlySpan<ulong> bits, int index)
		=> (int)((bits[index >> 6] >> (index & 63)) & 1UL);

	/// <summary>
	/// Returns the difference of the two values, or their xor when the flag is 1, masked to one byte.
	/// </summary>
	private static int SubtractOrXorByte(int left, int right, int useXor)
	{
		unchecked
		{
			// Two's-complement negation: left + ~right + 1 equals left - right.
			int difference = left + ~right + 1;
			int xor = (left | right) - (left & right);
			// -useXor is all ones when the flag is 1 and zero when 0, selecting a result without
			// branching; other flag values mix both.
			return ((difference & ~-useXor) | (xor & -useXor)) & 0xFF;
		}
	}
}

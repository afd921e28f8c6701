/*
 * Stand-in for the engine: 64-bit FNV-1a hashes of text (optionally ignoring case), and cutting a
 * span at its first null character.
 */
namespace Nucleus.Util;

public static class HashingUtils
{
	public static ulong Hash(ReadOnlySpan<char> text, bool ignoreCase = false)
	{
		ulong hash = 14695981039346656037;
		foreach (char c in text)
		{
			hash ^= ignoreCase ? char.ToLowerInvariant(c) : c;
			hash *= 1099511628211;
		}
		return hash;
	}

	public static ReadOnlySpan<char> SliceNullTerminatedString(this ReadOnlySpan<char> text)
	{
		int end = text.IndexOf('\0');
		return end < 0 ? text : text[..end];
	}
}

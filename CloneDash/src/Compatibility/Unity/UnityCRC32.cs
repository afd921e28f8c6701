/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320) of a string from a 256-entry
 * table built once, feeding only each char's low byte.
 */
namespace CloneDash.Compatibility.Unity;

internal static class UnityCRC32
{
	private static readonly uint[] table;

	static UnityCRC32()
	{
		table = new uint[256];
		for (uint i = 0; i < 256; i++)
		{
			uint c = i;
			for (int j = 0; j < 8; j++)
			{
				c = (c >> 1) ^ ((c & 1) != 0 ? 0xedb88320 : 0);
			}

			table[i] = c;
		}
	}

	public static uint Hash(string s)
	{
		uint crc = uint.MaxValue;
		foreach (char c in s)
		{
			crc = (crc >> 8) ^ table[(byte)(crc ^ c)];
		}

		return crc ^ uint.MaxValue;
	}
}

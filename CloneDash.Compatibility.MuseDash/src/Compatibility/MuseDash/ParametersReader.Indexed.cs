/*
 * More of ParametersReader: reads one of a key's values, parsed in the invariant culture.
 */
using System.Globalization;

namespace CloneDash.Compatibility.MuseDash;

public partial class ParametersReader
{
	/// <summary>A missing key or index throws KeyNotFoundException or IndexOutOfRangeException.</summary>
	public T Read<T>(string key, int index) where T : IParsable<T> => T.Parse(values[key][index], CultureInfo.InvariantCulture);
}

/*
 * Holds named load options as a string-keyed bag of objects, read and written with span keys
 * through the dictionary's alternate lookup.
 */
namespace CloneDash.Common.Game;

public class RhythmGameLoadParameters {
    public const string                     AUTOPLAY = "Autoplay";
    public const string                START_MEASURE = "StartMeasure";
    private readonly Dictionary<string, object> Parameters = [];

    /// <summary>
    /// Returns default when the key is missing or the stored value is not a T.
    /// </summary>
    public T? Get<T>(ReadOnlySpan<char> key) {
	    if (Parameters.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue(key, out var value) && value is T value2)
		    return value2;

	    return default;
    }

    /// <summary>
    /// A null value removes the key, so Get then returns default.
    /// </summary>
    public RhythmGameLoadParameters Set<T>(ReadOnlySpan<char> key, T? value) {
	    if (value == null) {
		    Parameters.GetAlternateLookup<ReadOnlySpan<char>>().Remove(key);
		    return this;
	    }

	    Parameters.GetAlternateLookup<ReadOnlySpan<char>>()[key] = value;
	    return this;
    }
}

/*
 * Holds a chart's timed entries (enemies, events) in chunks of song time, so finding what is
 * visible at a time looks at one chunk rather than the whole chart. Rebuild collects the entries
 * visible at the current time, in the order they were added (chart order), for the frame to read.
 */
namespace CloneDash.Game;

/// <summary>
/// An entry's visible span of song time; read once, when the entry is added.
/// </summary>
public interface ITimeBasedChunkedEntry
{
	double VisibleFrom { get; }
	double VisibleUntil { get; }
}

public class TimeBasedChunkedManager<T> where T : class, ITimeBasedChunkedEntry
{
	public const double CHUNK_LENGTH = 1;

	private readonly List<T> all = [];
	private readonly Dictionary<long, List<T>> chunks = [];
	private T[] visible = [];
	private int visibleCount;

	private static long Chunk(double time) => (long)Math.Floor(time / CHUNK_LENGTH);

	public void Add(T entry) {
		all.Add(entry);
		for (long chunk = Chunk(entry.VisibleFrom), last = Chunk(entry.VisibleUntil); chunk <= last; chunk++) {
			if (!chunks.TryGetValue(chunk, out var list))
				chunks[chunk] = list = [];
			list.Add(entry);
		}
	}

	public void Rebuild(double time) {
		visibleCount = 0;
		if (!chunks.TryGetValue(Chunk(time), out var list))
			return;
		if (visible.Length < list.Count)
			visible = new T[list.Count];
		foreach (T entry in list)
			if (time >= entry.VisibleFrom && time <= entry.VisibleUntil)
				visible[visibleCount++] = entry;
	}

	/// <summary>What the last Rebuild found visible.</summary>
	public Span<T> GetLastVisible() => visible.AsSpan(0, visibleCount);

	/// <summary>The entry that stays visible the longest: the chart's last.</summary>
	public T? GetLast() => all.MaxBy(entry => entry.VisibleUntil);

	public IReadOnlyList<T> GetAll() => all;
}

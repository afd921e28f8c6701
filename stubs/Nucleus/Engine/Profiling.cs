/*
 * Stand-in for the engine: a profiler of nested named stack frames (timed only between Start and
 * End), and the panic screen that shows a drawing over the game until a key is pressed.
 */
using System.Diagnostics;

namespace Nucleus;

public class ProfilerAccumulator
{
	public Stopwatch Timer { get; } = new();
}

public class ProfilerResult(List<string> lines)
{
	public string[] ToStringArray() => [.. lines];
}

public static class StaticSequentialProfiler
{
	private static readonly List<string> lines = [];
	private static readonly Dictionary<string, ProfilerAccumulator> accumulators = [];
	private static int depth;

	public static bool Profiling { get; private set; }

	public static void Start()
	{
		lines.Clear();
		accumulators.Clear();
		depth = 0;
		Profiling = true;
	}

	private sealed class Frame : IDisposable
	{
		private readonly string name;
		private readonly int level;
		private readonly Stopwatch watch = Stopwatch.StartNew();

		public Frame(string name)
		{
			this.name = name;
			level = depth++;
			if (!accumulators.TryGetValue(name, out ProfilerAccumulator? accumulator))
				accumulators[name] = accumulator = new();
			accumulator.Timer.Start();
		}

		public void Dispose()
		{
			depth--;
			accumulators[name].Timer.Stop();
			lines.Add($"{new string(' ', level * 2)}{name}: {watch.Elapsed.TotalMilliseconds:F4} ms");
		}
	}

	private sealed class NoFrame : IDisposable
	{
		public void Dispose() { }
	}

	public static IDisposable StartStackFrame(string name)
	{
		if (!Profiling || Environment.CurrentManagedThreadId != MainThreadID)
			return new NoFrame();
		return new Frame(name);
	}

	internal static int MainThreadID = Environment.CurrentManagedThreadId;

	public static void End(out ProfilerResult result, out List<KeyValuePair<string, ProfilerAccumulator>> accumulated)
	{
		Profiling = false;
		result = new ProfilerResult([.. lines]);
		accumulated = [.. accumulators];
	}
}

public static class PanicSystem
{
	/// <summary>The drawing shown over the game until a key is pressed, if any.</summary>
	public static Action? Interrupting { get; private set; }

	public static void Interrupt(Action draw) => Interrupting = draw;

	internal static void Dismiss() => Interrupting = null;
}

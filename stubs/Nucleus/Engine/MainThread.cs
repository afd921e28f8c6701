/*
 * Stand-in for the engine: work handed to the main thread, run at the start of the next frame
 * (or at once where the caller already is the main thread, for Invoke).
 */
using System.Collections.Concurrent;

namespace Nucleus;

public static class MainThread
{
	private static readonly ConcurrentQueue<Action> queue = new();
	private static int mainThreadID = Environment.CurrentManagedThreadId;

	internal static void Claim() => mainThreadID = Environment.CurrentManagedThreadId;

	public static void RunASAP(Action action) => queue.Enqueue(action);

	public static T Invoke<T>(Func<T> func)
	{
		if (Environment.CurrentManagedThreadId == mainThreadID)
			return func();
		TaskCompletionSource<T> done = new();
		queue.Enqueue(() =>
		{
			try { done.SetResult(func()); }
			catch (Exception ex) { done.SetException(ex); }
		});
		return done.Task.GetAwaiter().GetResult();
	}

	public static void RunQueued()
	{
		while (queue.TryDequeue(out Action? action))
			action();
	}
}

/*
 * Stand-in for the engine: the console log. Print and Info are one level.
 */
namespace Nucleus;

public static class Logs
{
	private static readonly object sync = new();

	private static void Write(string prefix, ReadOnlySpan<char> message)
	{
		lock (sync)
			Console.Out.WriteLine(prefix + message.ToString());
	}

	public static void Print(ReadOnlySpan<char> message) => Write("", message);
	public static void Info(ReadOnlySpan<char> message) => Write("", message);
	public static void Warn(ReadOnlySpan<char> message) => Write("[warn] ", message);
	public static void Error(ReadOnlySpan<char> message) => Write("[error] ", message);
}

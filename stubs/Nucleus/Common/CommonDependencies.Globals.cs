/*
 * Stand-in for the engine: the frame's shared values, read from the current level.
 */
namespace Nucleus.Common;

public static partial class CommonDependencies
{
	public static readonly Globals globals = new();
}

public sealed class Globals
{
	/// <summary>The game time of the last frame in seconds (0 while paused or without a level).</summary>
	public double CurTimeDelta => EngineCore.Level?.CurtimeDelta ?? 0;
}

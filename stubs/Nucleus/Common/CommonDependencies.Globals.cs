/*
 * Stand-in for the engine: the frame's times, as the current level keeps them.
 */
namespace Nucleus.Common;

public static partial class CommonDependencies
{
	public static readonly Globals globals = new();
}

public sealed class Globals
{
	/// <summary>The game time the current level's frame moved on by; 0 without a level.</summary>
	public double CurTimeDelta => EngineCore.Level?.CurtimeDelta ?? 0;
}

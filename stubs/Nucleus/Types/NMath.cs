/*
 * Stand-in for the engine: small maths helpers.
 */
namespace Nucleus.Types;

public static class NMath
{
	public static float ToDegrees(float radians) => radians * 180 / MathF.PI;
}

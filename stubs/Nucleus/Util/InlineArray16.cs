/*
 * Stand-in for the engine: sixteen values held inline in a struct.
 */
using System.Runtime.CompilerServices;

namespace Nucleus.Util;

[InlineArray(16)]
public struct InlineArray16<T>
{
	private T element;
}

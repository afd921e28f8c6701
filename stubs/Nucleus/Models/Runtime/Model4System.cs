/*
 * Stand-in for the engine's model runtime: the stack of colours that tint the models drawn while
 * they are pushed.
 */
using Nucleus.Common.Types;

namespace Nucleus.Models.Runtime;

public static class Model4System
{
	private static readonly Stack<Color> blends = new();

	/// <summary>The top of the stack, or white when it is empty.</summary>
	public static Color RenderBlend => blends.TryPeek(out Color top) ? top : Color.White;

	public static void PushRenderBlend(Color color) => blends.Push(color);

	/// <summary>Popping an empty stack does nothing.</summary>
	public static void PopRenderBlend() => blends.TryPop(out _);
}

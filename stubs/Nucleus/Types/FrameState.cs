/*
 * Stand-in for the engine: the input snapshot taken once per frame, handed to Think and the
 * render hooks.
 */
using Nucleus.Common.Input;

namespace Nucleus.Types;

public struct KeyboardState
{
	public HashSet<ButtonCode> Down;
	public HashSet<ButtonCode> Pressed;
	/// <summary>The characters typed this frame.</summary>
	public List<char> Typed;

	public readonly bool IsKeyDown(ButtonCode key) => Down?.Contains(key) ?? false;
	public readonly bool WasKeyPressed(ButtonCode key) => Pressed?.Contains(key) ?? false;

	public readonly bool ShiftDown => IsKeyDown(ButtonCode.LeftShift) || IsKeyDown(ButtonCode.RightShift);
	public readonly bool ControlDown => IsKeyDown(ButtonCode.LeftControl) || IsKeyDown(ButtonCode.RightControl);
	public readonly bool AltDown => IsKeyDown(ButtonCode.LeftAlt) || IsKeyDown(ButtonCode.RightAlt);
}

public struct MouseState
{
	public Vector2F MousePos;
	public Vector2F MouseDelta;
	public Vector2F Scroll;
	public HashSet<ButtonCode> Down;
	public HashSet<ButtonCode> Pressed;

	public readonly bool Held(ButtonCode button) => Down?.Contains(button) ?? false;
	public readonly bool Clicked(ButtonCode button) => Pressed?.Contains(button) ?? false;
}

public struct FrameState
{
	public KeyboardState Keyboard;
	public MouseState Mouse;
	public float WindowWidth;
	public float WindowHeight;
}

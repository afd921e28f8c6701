/*
 * Stand-in for the engine: reads the frame's keyboard and mouse from the Raylib window.
 */
using Nucleus.Common.Input;
using Nucleus.Types;
using Raylib_cs;

namespace Nucleus;

internal static class RaylibInput
{
	private static readonly ButtonCode[] keys = [.. Enum.GetValues<ButtonCode>().Distinct().Where(k => k != ButtonCode.None && !k.IsMouseCode())];
	private static readonly (ButtonCode Code, MouseButton Button)[] buttons =
	[
		(ButtonCode.MouseLeft, MouseButton.Left), (ButtonCode.MouseRight, MouseButton.Right), (ButtonCode.MouseMiddle, MouseButton.Middle),
		(ButtonCode.Mouse4, MouseButton.Side), (ButtonCode.Mouse5, MouseButton.Extra),
	];

	public static FrameState Read()
	{
		FrameState state = new()
		{
			WindowWidth = Raylib.GetScreenWidth(),
			WindowHeight = Raylib.GetScreenHeight(),
		};
		state.Keyboard.Down = [];
		state.Keyboard.Pressed = [];
		foreach (ButtonCode key in keys)
		{
			if (Raylib.IsKeyDown((KeyboardKey)key)) state.Keyboard.Down.Add(key);
			if (Raylib.IsKeyPressed((KeyboardKey)key)) state.Keyboard.Pressed.Add(key);
		}
		state.Keyboard.Typed = [];
		for (int c = Raylib.GetCharPressed(); c != 0; c = Raylib.GetCharPressed())
			state.Keyboard.Typed.Add((char)c);
		state.Mouse.Scroll = Raylib.GetMouseWheelMoveV();
		state.Mouse.MousePos = Raylib.GetMousePosition();
		state.Mouse.MouseDelta = Raylib.GetMouseDelta();
		state.Mouse.Down = [];
		state.Mouse.Pressed = [];
		foreach (var (code, button) in buttons)
		{
			if (Raylib.IsMouseButtonDown(button)) state.Mouse.Down.Add(code);
			if (Raylib.IsMouseButtonPressed(button)) state.Mouse.Pressed.Add(code);
		}
		return state;
	}
}

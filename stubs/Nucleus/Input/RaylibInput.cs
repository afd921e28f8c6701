/*
 * Stand-in for the engine: reads the frame's keyboard and mouse from the Raylib window. What each
 * input poll brings (presses, clicks, typed text, scrolling) is gathered until the next frame reads
 * it, so a press between two frames reaches the frame, however short.
 */
using Nucleus.Common.Input;
using Nucleus.Types;
using Raylib_cs;

namespace Nucleus;

internal static class RaylibInput
{
	private static readonly ButtonCode[] keys = [.. Enum.GetValues<ButtonCode>().Distinct().Where(k => k != ButtonCode.None && !k.IsMouseCode())];
	private static readonly HashSet<ButtonCode> knownKeys = [.. keys];
	private static readonly (ButtonCode Code, MouseButton Button)[] buttons =
	[
		(ButtonCode.MouseLeft, MouseButton.Left), (ButtonCode.MouseRight, MouseButton.Right), (ButtonCode.MouseMiddle, MouseButton.Middle),
		(ButtonCode.Mouse4, MouseButton.Side), (ButtonCode.Mouse5, MouseButton.Extra),
	];
	private static HashSet<ButtonCode> pressedKeys = [], pressedButtons = [];
	private static List<char> typed = [];
	private static Vector2F scroll, lastMousePos;
	private static bool? rawClicks;

	/// <summary>
	/// Takes in what the last input poll brought. Raylib queues key presses, so a tap that is down
	/// and up within one poll still counts; so do the raw clicks of X11 over the window. Without
	/// them a click counts when a poll finds its button newly down.
	/// </summary>
	public static void Collect()
	{
		for (int key = Raylib.GetKeyPressed(); key != 0; key = Raylib.GetKeyPressed())
			if (knownKeys.Contains((ButtonCode)key)) pressedKeys.Add((ButtonCode)key);
		for (int c = Raylib.GetCharPressed(); c != 0; c = Raylib.GetCharPressed())
			typed.Add((char)c);
		if (rawClicks ??= X11RawClicks.Open())
		{
			foreach (ButtonCode code in X11RawClicks.Read())
				if (code != ButtonCode.None && Raylib.IsCursorOnScreen()) pressedButtons.Add(code);
		}
		else
			foreach (var (code, button) in buttons)
				if (Raylib.IsMouseButtonPressed(button)) pressedButtons.Add(code);
		scroll += (Vector2F)Raylib.GetMouseWheelMoveV();
	}

	public static FrameState Read()
	{
		FrameState state = new()
		{
			WindowWidth = Raylib.GetScreenWidth(),
			WindowHeight = Raylib.GetScreenHeight(),
		};
		state.Keyboard.Down = [];
		foreach (ButtonCode key in keys)
			if (Raylib.IsKeyDown((KeyboardKey)key)) state.Keyboard.Down.Add(key);
		(state.Keyboard.Pressed, pressedKeys) = (pressedKeys, []);
		(state.Keyboard.Typed, typed) = (typed, []);
		(state.Mouse.Scroll, scroll) = (scroll, Vector2F.Zero);
		state.Mouse.MousePos = Raylib.GetMousePosition();
		state.Mouse.MouseDelta = state.Mouse.MousePos - lastMousePos;
		lastMousePos = state.Mouse.MousePos;
		state.Mouse.Down = [];
		foreach (var (code, button) in buttons)
			if (Raylib.IsMouseButtonDown(button)) state.Mouse.Down.Add(code);
		(state.Mouse.Pressed, pressedButtons) = (pressedButtons, []);
		return state;
	}
}

/*
 * Stand-in for the engine: keyboard keys and mouse buttons. Keys carry Raylib's key numbers; mouse
 * buttons sit above them. The callers' several spellings of one button are aliases of one value.
 */
namespace Nucleus.Common.Input;

public enum ButtonCode
{
	None = 0,
	Space = 32, Apostrophe = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
	Zero = 48, One, Two, Three, Four, Five, Six, Seven, Eight, Nine,
	Semicolon = 59, Equal = 61,
	A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
	LeftBracket = 91, Backslash = 92, RightBracket = 93, Grave = 96,
	Escape = 256, Enter = 257, Tab = 258, Backspace = 259, Insert = 260, Delete = 261,
	Right = 262, LeftArrow = 263, Down = 264, Up = 265, PageUp = 266, PageDown = 267, Home = 268, End = 269,
	F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
	LeftShift = 340, LeftControl = 341, LeftAlt = 342, RightShift = 344, RightControl = 345, RightAlt = 346,

	MouseLeft = 1000, MouseRight, MouseMiddle, Mouse4, Mouse5,

	KEY_ESCAPE = Escape,
	BACKSPACE = Backspace,
	MOUSE_LEFT = MouseLeft, Mouse1 = MouseLeft, L1 = MouseLeft, Left = MouseLeft,
	MOUSE_RIGHT = MouseRight, Mouse2 = MouseRight,
	MOUSE_4 = Mouse4, MOUSE_5 = Mouse5,
}

public static class ButtonCodeExtensions
{
	public static bool IsMouseCode(this ButtonCode code) => code >= ButtonCode.MouseLeft && code <= ButtonCode.Mouse5;
}

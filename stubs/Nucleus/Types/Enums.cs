/*
 * Stand-in for the engine: small layout enums. CenterLeft/MiddleLeft and CenterRight/MiddleRight
 * are two spellings of one anchor.
 */
namespace Nucleus.Types;

public enum Anchor
{
	TopLeft, Top, TopRight,
	Left, Center, Right,
	BottomLeft, Bottom, BottomRight,
	CenterLeft = Left, MiddleLeft = Left,
	CenterRight = Right, MiddleRight = Right,
}

public enum Axis
{
	X, Y,
	Horizontal = X, Vertical = Y,
}

public enum TextAlignment
{
	Near, Middle, Far,
	Left = Near, Center = Middle, Right = Far, Top = Near, Bottom = Far,
}

/*
 * Signed focus-line mode: zero is off, negative is black, positive is white.
 */

namespace CloneDash.MD1_Compat.Game.Events;

public enum FocusLineMode : sbyte
{
    Off = 0,
    Black = -1,
    White = 1,
}

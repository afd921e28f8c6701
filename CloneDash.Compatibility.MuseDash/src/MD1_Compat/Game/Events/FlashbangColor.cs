/*
 * Byte-backed palette of eight flash colors; White is the zero default.
 */
namespace CloneDash.MD1_Compat.Game.Events;

public enum FlashbangColor : byte
{
    White,
    Black,
    Red,
    Green,
    Blue,
    Cyan,
    Magenta,
    Yellow
}

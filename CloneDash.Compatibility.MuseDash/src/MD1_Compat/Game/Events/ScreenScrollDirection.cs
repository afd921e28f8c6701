/*
 * Signed scroll direction: zero means no scroll, positive is up, negative is down.
 */
namespace CloneDash.MD1_Compat.Game.Events;

public enum ScreenScrollDirection : sbyte
{
    NoScroll = 0,
    Up = 1,
    Down = -1,
}

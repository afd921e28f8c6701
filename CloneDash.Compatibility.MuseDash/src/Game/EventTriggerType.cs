/*
 * Two event trigger choices; AtTimeMinusLength is the zero default.
 */
namespace CloneDash.Game;

public enum EventTriggerType
{
    AtTimeMinusLength,
    AtTime,
    TO = AtTimeMinusLength,
}

/*
 * Byte-backed curve easing choices; Linear is the zero default.
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1.Data;

public enum MD1_CurveEase : byte 
{
    Linear,
    Smooth,
    EaseIn,
    EaseOut,
}

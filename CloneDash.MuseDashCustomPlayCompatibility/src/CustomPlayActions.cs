/*
 * Holds one input action, created once when the class is statically constructed.
 */
using CloneDash.Game.Input;
using Nucleus;

namespace CloneDash.MuseDashCustomPlayCompatibility;

[MarkForStaticConstruction]
public static class CustomPlayActions
{
    public static readonly InputAction Middle = new();
}

using System.Numerics;

namespace CloneDash.Compatibility.Unity;

/// <summary>
/// An outline effect on a Unity UI canvas element.
/// </summary>
public class CanvasOutline
{
    /// <summary>
    /// Outline colour.
    /// </summary>
    public Vector4 Color;

    /// <summary>
    /// Outline X and Y offset distance.
    /// </summary>
    public Vector2 Distance;

    /// <summary>
    /// Use Alpha from underlying graphic.
    /// </summary>
    public bool UseGraphicAlpha;
}

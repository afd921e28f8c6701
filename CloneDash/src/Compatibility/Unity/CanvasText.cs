using System.Numerics;

namespace CloneDash.Compatibility.Unity;

/// <summary>
/// Text element on a Unity UI canvas.
/// </summary>
public class CanvasText
{
    /// <summary>
    /// Text alignment: 0 = UpperLeft, ..., 4 = MiddleCenter, ..., 8 = LowerRight.
    /// </summary>
    public int Alignment;

    /// <summary>
    /// Text Colour. Default White;
    /// </summary>
    public Vector4 Color = Vector4.One;

    /// <summary>
    /// Font resource path.
    /// </summary>
    public string Font = "";

    /// <summary>
    /// Path to the font file.
    /// </summary>
    public string FontSource;

    /// <summary>
    /// Font size.
    /// </summary>
    public int FontSize;

    /// <summary>
    /// Whether the text is localised.
    /// </summary>
    public bool Localized;

    /// <summary>
    /// Line Height. Default 1.
    /// </summary>
    public float LineSpacing = 1.0f;

    /// <summary>
    /// Text. Default empty.
    /// </summary>
    public string Text = "";
}

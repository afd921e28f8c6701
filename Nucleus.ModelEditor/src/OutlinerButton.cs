/*
 * Declares a button that draws nothing of its own and hands its painting to whoever subscribes.
 */
using System;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

/// <summary>
/// A button whose painting is handed to <see cref="PaintOverride"/>;
/// its background and border are not drawn.
/// </summary>
internal class OutlinerButton(Element parent) : Button(parent)
{
    public event Action<Element, float, float>? PaintOverride;

    /// <summary>
    /// With no subscriber nothing is drawn; each handler gets the button and its size.
    /// </summary>
    public override void Paint(float width, float height) => PaintOverride?.Invoke(this, width, height);
    public override void PaintBackground(float width, float height) { }
    public override void PaintBorder(float width, float height) { }
}

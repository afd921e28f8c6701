/*
 * Lays out a button as an optional icon docked on its left and a label filling the rest, keeps the
 * label's text in step with the button's, and adds up the width those pieces need.
 */
using System;
using Nucleus.Core;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;
using static Nucleus.Common.CommonDependencies;

namespace Nucleus.ModelEditor;

public class IconButton : Button
{
    private const float ICON_SIZE = 24;
    private const float INSET = 4;
    private const float GAP = 6;
    private const float END_PAD = 10;

    private readonly Label label;

    public Image? Icon { get; }

    public IconButton(Element parent, string text, string? icon = null) : base(parent, text)
    {
        if (icon != null)
        {
            Icon = new Image(this);
            Icon.SetPassthru(true);
            // The image element is 32 wide (24 plus 4 on each side), and its left, top and bottom
            // margins of 4 take that inset back.
            Icon.Size = new(ICON_SIZE + INSET * 2);
            Icon.Dock = Dock.Left;
            Icon.DockMargin = RectangleF.TLRB(INSET, INSET, 0, INSET);
            Icon.ImageOrientation = ImageOrientation.Center;
            Icon.Texture = textures.LoadTextureFromFile(icon);
        }

        label = new Label(this, text);
        label.SetPassthru(true);
        label.Dock = Dock.Fill;
        label.DockMargin = RectangleF.TLRB(0, icon == null ? END_PAD : GAP, END_PAD, 0);
        label.SetTextAlignment(icon == null ? Anchor.Center : Anchor.CenterLeft);
    }

    protected override void TextChanged(ReadOnlySpan<char> text)
    {
        base.TextChanged(text);
        // label stays null until the constructor body assigns it, so text set before then is
        // skipped; the constructor hands the text to the label itself.
        if (this.label != null)
            this.label.Text = text;
    }

    public float GetNaturalWidth()
    {
        var text_size = Graphics2D.GetTextSize(localize.Find(this.Text),
            this.label.Font, this.label.GetRenderTextSize());

        // Example: text 50.3 wide with an icon gives 51 + 2 + 10 + (4 + 32 + 6) = 105, and without
        // an icon 51 + 2 + 10 + 10 = 73.
        return MathF.Ceiling(text_size.W) + 2 // +2 - antialias padding
            + END_PAD + (Icon == null ? END_PAD : INSET + (ICON_SIZE + INSET * 2) + GAP);
    }

    public override void Paint(float width, float height)
    {

    }
}

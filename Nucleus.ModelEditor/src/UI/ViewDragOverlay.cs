using System;
using Nucleus.Common;
using Nucleus.Core;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor.UI
{
    /// <summary>Paints over everything while a View is dragged: where the drop would go, and the
    /// View standing by the pointer. It passes every click through.</summary>
    public class ViewDragOverlay : Panel
    {
        public View? Dragging;
        public Vector2F Mouse;
        public ViewDropTarget Target;

        public ViewDragOverlay(Element parent) : base(parent)
        {
            SetPassthru(true);
            BorderSize = 0;
            SetPaintBackgroundEnabled(false);
            SetPaintBorderEnabled(false);
        }

        protected override void OnThink()
        {
            // Resized and brought to front every frame so it keeps covering the whole render area
            // above panels opened since.
            Size = UI.GetRenderBounds().Size;
            MoveToFront();
        }

        public override void Paint(float width, float height)
        {
            // A failed target draws no highlight, but the title beside the pointer still shows.
            RectangleF spot = Target.Highlight;
            if (!Target.Failed)
            {
                if (Target.Tabs != null)
                {
                    // Into a tab bar: the line where it would land.
                    Graphics2D.SetDrawColor(ref ViewColors.Drop);
                    // A 3-wide line centred on the slot's X marks the insertion point between tabs
                    // rather than a filled area.
                    Graphics2D.DrawRectangle(spot.X - 1, spot.Y, 3, spot.H);
                }
                else
                {
                    Graphics2D.SetDrawColor(ref ViewColors.Drop, 70);
                    Graphics2D.DrawRectangle(spot.X, spot.Y, spot.W, spot.H);
                    Graphics2D.SetDrawColor(ref ViewColors.Drop);
                    Graphics2D.DrawRectangleOutline(spot.X, spot.Y, spot.W, spot.H, 2);
                }
            }

            const float rowHeight = 30;
            // Paint assumes Dragging is set whenever the overlay is shown.
            float titleWidth = Graphics2D.GetTextSize(Dragging!.Name.AsSpan(), "Noto Sans", 18).X;
            // 10 left inset, 24 for the icon column when present, 12 right inset; a 60-wide title
            // with an icon gives 106.
            float labelWidth = 10 + (Dragging.Icon != null ? 24 : 0) + titleWidth + 12;

            // Offset right and down so the label does not sit under the pointer.
            Vector2F start = Mouse + new Vector2F(14, rowHeight / 3);
            Graphics2D.SetDrawColor(ref ViewColors.Body);
            Graphics2D.DrawRectangle(start.X, start.Y, labelWidth, rowHeight);

            float x = start.X + 10;
            if (Dragging.Icon != null)
            {
                Graphics2D.SetDrawColor(255, 255, 255);
                Graphics2D.SetTexture(CommonDependencies.textures.LoadTextureFromFile(Dragging.Icon.AsSpan()));
                Graphics2D.DrawTexturedRectangle(new Vector2F(x, start.Y + MathF.Round(6)), new Vector2F(18));
                x += 24;
            }
            Graphics2D.SetDrawColor(ref ViewColors.Text);
            Graphics2D.DrawText(x, start.Y + rowHeight / 2, Dragging.Name.AsSpan(), "Noto Sans", 18, Anchor.CenterLeft);
        }
    }

    /// <summary>
    /// Where a dragged View would land: over a tab bar, between tabs; at a view's edge, beside it.
    /// </summary>
    public struct ViewDropTarget
    {
        public bool Failed;

        /// <summary>The tab bar it would join, and where in it.</summary>
        public ViewGroup? Tabs;
        public int TabIndex;

        /// <summary>The view it would split or stand beside.</summary>
        public ViewGroup? Split;
        public Dock Side;

        public RectangleF Highlight;

        /// <summary>
        /// Only Failed is set; callers should check it before reading the other fields, which stay
        /// at their defaults.
        /// </summary>
        public static ViewDropTarget Fail => new() { Failed = true };
    }
}

/*
 * Builds one button per menu row, sizes a menu to its widest row, and makes each button close the
 * whole menu chain before running its action. Open measures every row with one shared icon flag,
 * so the widths agree, then enforces a minimum width of 140. Each button paints its own hover
 * fill, icon, label and right-aligned hint. Labels are indented whenever any row in the same menu
 * has an icon, so they line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Common;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

namespace Nucleus.ModelEditor.UI
{
    /// <summary>A menu row: its text, an optional icon and hint, whether it is dimmed, and what it does.</summary>
    public record ViewMenuRow(string Text, string? Icon, string? Hint, bool Dim, Action Invoke) : IMenuItem
    {
        public const float ROW_HEIGHT = 30f;

        static bool HasIcons(Menu menu)
        {
            // Runs on every paint and checks the menu's current children, so rows added later are
            // counted too.
            using var coming = menu.GetChildren();
            foreach (Element child in coming)
                if (child is RowButton { row.Icon: not null })
                    return true;

            return false;
        }

        public void Construct(Menu parent)
        {
            Element row = new RowButton(parent, this);
            row.Dock = Dock.Top;
            row.Size = new Vector2F(0, ROW_HEIGHT);
        }

        /// <summary>How wide a row is; sizes a menu to its widest one.</summary>
        public float Width(bool icons)
        {
            // Worked example: text 60 wide, icons on, hint 30 wide gives 10+60+10=80, then 106,
            // then 176, then 192.
            float width = 10 + Graphics2D.GetTextSize(Text, "Noto Sans", 18).X + 10;
            if (icons) width += 24 + 2;
            if (Hint != null) width += 40 + Graphics2D.GetTextSize(Hint, "Noto Sans", 18).X;
            return width + 16;
        }

        /// <summary>Sizes a menu to its rows before it opens, turning at the screen's edge.</summary>
        public static void Open(Menu menu, Vector2F at, bool rightAligned, IEnumerable<ViewMenuRow>? rows = null)
        {
            // A null rows argument counts as empty. If any row has an icon, every row's width
            // includes the icon column.
            bool icons = (rows ?? []).Any(x => x.Icon != null);
            float width = 0;
            bool any = false;
            foreach (ViewMenuRow row in rows ?? [])
            {
                float w = row.Width(icons);
                // The any flag lets the first row set the width instead of comparing against 0.
                width = any ? MathF.Max(width, w) : w;
                any = true;
            }
            if (!any) width = 140;

            // With no rows the width is 140, and narrower menus are raised to 140.
            menu.MinimumWidth = MathF.Max(width, 140);
            // When right-aligned, the menu is moved left by its width plus 12. For example, at
            // x=500 with width 192 it opens at x=296.
            menu.Open(rightAligned ? at - new Vector2F(menu.MinimumWidth + 12, 0) : at, true);
        }

        class RowButton : Button
        {
            internal readonly ViewMenuRow row;
            readonly Menu menu;

            public RowButton(Menu menu, ViewMenuRow row) : base((Element)menu, default, default)
            {
                this.menu = menu;
                this.row = row;
                Text = row.Text.AsSpan();
                BorderSize = 0;
                SetAutoSize(false);
            }

            public override void PaintBackground(float width, float height)
            {
                if (!IsHovered()) return;
                Graphics2D.SetDrawColor(70, 80, 90, 222);
                Graphics2D.DrawRectangle(0, 0, width, height);
            }

            public override void PaintBorder(float width, float height) { }

            public override void Paint(float width, float height)
            {
                float x = 10;
                if (row.Icon != null)
                {
                    Graphics2D.SetDrawColor(255, 255, 255, row.Dim ? 120 : 255);
                    Graphics2D.SetTexture(CommonDependencies.textures.LoadTextureFromFile(row.Icon.AsSpan()));
                    Graphics2D.DrawTexturedRectangle(new Vector2F(x, MathF.Round((height - 18) / 2)), new Vector2F(18));
                }
                // The indent also applies to rows without an icon when a sibling row has one.
                if (HasIcons(menu)) x += 26;

                Color text = row.Dim ? ViewColors.TextDim : ViewColors.Text;
                Graphics2D.SetDrawColor(ref text);
                Graphics2D.DrawText(x, height / 2, row.Text, "Noto Sans", 18, Anchor.CenterLeft);
                if (row.Hint != null)
                {
                    Graphics2D.SetDrawColor(ref ViewColors.TextDim);
                    Graphics2D.DrawText(width - 10, height / 2, row.Hint, "Noto Sans", 18, Anchor.CenterRight);
                }
            }

            protected override bool MouseRelease(Element self, FrameState state, ButtonCode button)
            {
                // A release off the button does nothing, but it still reports the event as
                // handled.
                if (!IsHovered()) return true;
                // Climbs through the parent Menus and closes the outermost one, so nested submenus
                // close too, before Invoke runs.
                Element? level = menu;
                while (level?.GetParent() is Menu parent) level = parent;
                (level as Menu)?.Close();
                row.Invoke();
                return true;
            }
        }
    }
}

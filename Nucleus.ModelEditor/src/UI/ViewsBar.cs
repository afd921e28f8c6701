/*
 * Runs the bar with a Views button, a minimize-all box and a strip of icons for minimized views,
 * all built on the shared ViewHost. Each frame OnThink asks the host for its minimized views and
 * rebuilds the icon strip only when their names change; each icon restores its own view when
 * clicked. MenuRows turns the host's view infos into menu rows, with null entries as separators,
 * and OpenMenu turns those nulls into menu separators and opens the menu at the Views button's
 * bottom-right corner.
 */
using Nucleus.Common;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;
using Nucleus.UI.Windows;

namespace Nucleus.ModelEditor.UI;
public partial class ViewsBar : Panel
{
    private readonly ViewHost host;
    private readonly Button views;
    private readonly Button minimizeAll;
    private readonly Panel icons;
    /// <summary>
    /// Comma-joined names of the minimized views the icon strip was last built for; null until the
    /// first OnThink, so even an empty list ("") triggers one build.
    /// </summary>
    private string? shownIcons;

    public Button ViewsButton => views;
    public Button MinimizeAllButton => minimizeAll;
    /// <summary>
    /// Builds a new list on every read from the icon panel's current Button children, so later
    /// rebuilds in OnThink don't change a list already returned.
    /// </summary>
    public List<Button> MinimizedIcons
    {
        get
        {
            List<Button> result = [];
            using var children = icons.GetChildren();
            foreach (Element child in children)
                if (child is Button button) result.Add(button);
            return result;
        }
    }

    protected override void OnThink()
    {
        List<View> minimized = [.. host.MinimizedViews()];
        // Example: minimized views named Tree and Animations give "Tree,Animations"; the same
        // names in the same order skip the rebuild below, while a change in order also rebuilds.
        string fingerprint = string.Join(",", minimized.Select(x => x.Name));
        if (fingerprint == shownIcons) return;
        shownIcons = fingerprint;
        icons.ClearChildren();
        foreach (View view in minimized)
        {
            MinimizedIcon icon = new(icons, view)
            {
                Dock = Dock.Left,
                Size = new(32, 0),
                DockMargin = RectangleF.TLRB(0, 0, 2, 0)
            };
            icon.SetTooltipText(view.Name);
            // The lambda captures this loop's view, so each icon restores the view it was made
            // for.
            icon.OnButtonClick += (_, _) => host.Restore(view);
        }
        // Each icon is 32 wide plus a 2 pixel right margin, so three icons make the panel 3 * 34 =
        // 102 wide.
        icons.Size = new(minimized.Count * 34, 0);
        InvalidateLayout();
    }

    /// <summary>
    /// Rows skip views the host doesn't allow in its current mode, and a null separator goes in
    /// wherever the next allowed view switches between setup and non-setup. Example: setup A, setup
    /// B, non-setup C give A, B, null, C, then null and Reset Layout; with no allowed views the
    /// list starts with that separator.
    /// </summary>
    public List<ViewMenuRow?> MenuRows()
    {
        List<ViewMenuRow?> rows = [];
        bool? advanced = null;
        foreach (ViewHost.ViewInfo info in host.Infos)
        {
            if (!host.AllowedIn(info, host.Mode)) continue;
            bool itsAdvanced = !info.Setup;
            if (advanced != null && advanced != itsAdvanced) rows.Add(null);
            advanced = itsAdvanced;
            // The shortcut text is Alt+ and the key's name with every "Key" removed; views with no
            // key get no shortcut.
            string? shortcut = info.Key is { } key
                ? "Alt+" + key.ToString().Replace("Key", "")
                : null;
            rows.Add(new ViewMenuRow(info.View.Name, info.Icon, shortcut, host.IsOpen(info.View), () => host.Open(info.Id)));
        }
        rows.Add(null); // let's add a separator before Reset layout.. would be good
        rows.Add(new("Reset Layout", null, null, false, () => host.ResetLayout()));
        return rows;
    }
    private void OpenMenu()
    {
        Menu menu = new(UI);
        List<ViewMenuRow?> rows = MenuRows();
        foreach (ViewMenuRow? row in rows)
        {
            if (row == null) { menu.AddSeparator(); continue; }
            menu.AddItem(row);
        }
        // Global position plus the render width and height is the button's bottom-right corner.
        Vector2F at = views.GetGlobalPosition() + new Vector2F(views.GetRenderBounds().W, views.GetRenderBounds().H);
        // Only the real rows are passed on; the separators are already in the menu.
        ViewMenuRow.Open(menu, at, true, [.. rows.Where(x => x != null)!]);
    }

    private class ViewsBoxButton : Button
    {
        public ViewsBoxButton(Element parent) : base(parent)
        {
        }
        public override void PaintBorder(float width, float height) { }
        /// <summary>
        /// Draws a background only while hovered, tinted by the mouse state.
        /// </summary>
        public override void PaintBackground(float width, float height)
        {
            if (!IsHovered()) return;
            Color color = MixColorBasedOnMouseState(this, ViewColors.TabInactive, new(0, 1, 1.4f, 1), new(0, 1, 0.8f, 1));
            Graphics2D.SetDrawColor(color);
            Graphics2D.DrawRectangle(0, 0, width, height);
        }
        public override void Paint(float width, float height)
        {
            // An 18x18 icon sits 10 pixels in and is centred vertically; the label starts 26
            // pixels further right, and a small right triangle with 6 pixel legs sits 6 pixels
            // from the bottom-right corner.
            float x = 10;
            Graphics2D.SetDrawColor(255, 255, 255);
            Graphics2D.SetTexture(CommonDependencies.textures.LoadTextureFromFile("models/tree.png"));
            Graphics2D.DrawTexturedRectangle(new(x, MathF.Round((height - 18) / 2f)), new(18, 18));

            x += 26;
            Graphics2D.SetDrawColor(ViewColors.Text);
            Graphics2D.DrawText(x, height / 2, "Views", "Noto Sans", 18, Anchor.CenterLeft);
            Graphics2D.DrawTriangle(new(width - 6, height - 12), new(width - 6, height - 6), new(width - 12, height - 6));
        }
    }
    private class MinimizeAllBox : Button
    {
        private readonly ViewHost host;
        public MinimizeAllBox(Element parent, ViewHost host) : base(parent) => this.host = host;
        public override void PaintBorder(float width, float height) { }
        public override void PaintBackground(float width, float height)
        {
            if (!IsHovered()) return;
            Color color = MixColorBasedOnMouseState(this, ViewColors.TabInactive, new(0, 1, 1.4f, 1), new(0, 1, 0.8f, 1));
            Graphics2D.SetDrawColor(color);
            Graphics2D.DrawRectangle(0, 0, width, height);
        }
        public override void Paint(float width, float height)
        {
            bool any = host.MinimizedViews().Any();
            // Drawn bright while hovered or while any view is minimized, dim otherwise.
            Color color = (IsHovered() || any) ? ViewColors.Text : ViewColors.TextDim;
            Graphics2D.SetDrawColor(color);
            float cx = MathF.Round(width / 2);
            float cy = MathF.Round(height / 2);
            // Two 10x8 outlines, the second offset by 4 pixels on both axes, overlap around the
            // centre.
            Graphics2D.DrawRectangleOutline(cx - 7, cy - 6, 10, 8, 1.5f);
            Graphics2D.DrawRectangleOutline(cx - 3, cy - 2, 10, 8, 1.5f);
        }
    }
    private partial class MinimizedIcon : Button
    {
        private readonly View view;
        public override void PaintBorder(float width, float height) { }
        public override void PaintBackground(float width, float height)
        {
            Color color = MixColorBasedOnMouseState(this, ViewColors.TabInactive, new(0, 1, 1.4f, 1), new(0, 1, 0.8f, 1));
            Graphics2D.SetDrawColor(color);
            Graphics2D.DrawRectangle(0, 0, width, height);
        }
        public override void Paint(float width, float height)
        {
            // With no icon only the background from PaintBackground shows.
            if (view.Icon == null) return;
            Graphics2D.SetDrawColor(255, 255, 255);
            Graphics2D.SetTexture(CommonDependencies.textures.LoadTextureFromFile(view.Icon));
            float x = MathF.Round((width - 18) / 2f);
            float y = MathF.Round((height - 18) / 2f);
            Graphics2D.DrawTexturedRectangle(new(x, y), new(18, 18));
        }
    }
}

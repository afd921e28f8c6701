/*
 * Builds a docking layout out of splits, tabbed groups and views. A ViewSplit places two children
 * side by side or stacked, with a ViewSplitter bar between them; dragging the bar changes the
 * split's Ratio and calls host.Changed when released. A ViewGroup keeps an ordered list of views
 * and an active index, shows only the active view in its Body, and has its ViewTabStrip rebuild
 * one ViewTab per view that isn't minimized. Tabs and the strip's menu button turn mouse input
 * into ViewHost calls (BeginDrag/UpdateDrag/EndDrag, Focus, Minimize, Close, Changed), and the
 * host state they read decides what is collapsed, focused and stashed.
 */
using Nucleus.Core;
using Nucleus.Common.Types;
using Nucleus.Common.Input;
using Nucleus.Types;
using Raylib_cs;
using Nucleus.UI;
using Nucleus.UI.Groups;
using Nucleus.UI.Elements;
using System.Diagnostics;
using System.Numerics;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.ModelEditor.UI;

public class View : Panel
{
    public virtual string? Icon { get; set; }
    public virtual string Name { get; set; } = "View";

    public View(Element parent) : base(parent)
    {
        // Views start hidden. ViewGroup.Refresh later makes only the group's active view visible.
        SetVisible(false);
        BorderSize = 0;
    }
}

/// <summary>
/// Shared sizes and colors for tab and splitter painting. ViewTab uses TEXT_SIZE both to measure
/// its width and to draw its name, so the measured width matches the drawn text.
/// </summary>
internal static class ViewColors
{
    public const float TEXT_SIZE = 18f;
    public const float ICON_SIZE = 18f;

    public static Color Body = TabView.SWITCHER_ACTIVE;
    public static readonly Color TabInactive = TabView.SWITCHER_INACTIVE;
    public static Color Drop = new(225, 80, 10, 255);
    public static Color Text = new(225, 228, 232, 255);
    public static Color TextDim = new(140, 145, 155, 255);
}

/// <summary>A vertical or horizontal split of the window.</summary>
public class ViewSplit : Panel
{
    /// <summary>
    /// GAP is the splitter's thickness along the split axis. MIN_SIZE is the smallest size each
    /// side is clamped to, but only when there is room for two of them.
    /// </summary>
    public const float GAP = 4f;
    public const float MIN_SIZE = 60f;

    public bool Vertical;
    private readonly ViewSplitter splitter;
    private readonly ViewHost host;

    /// <summary>
    /// Set assigns these. PerformLayout reads both without a null check, so Set has to be called
    /// before the split is laid out.
    /// </summary>
    public Element First { get; private set; }
    public Element Second { get; private set; }

    /// <summary>First's share of the space, after the splitter.</summary>
    public float Ratio = 0.5f;

    public ViewSplit(ViewHost host, Element parent, bool vertical, float ratio) : base(parent)
    {
        this.host = host;
        Vertical = vertical;
        // The ratio is stored unclamped. PerformLayout clamps the resulting pixel size, and DragTo
        // clamps the ratios it writes.
        Ratio = ratio;
        BorderSize = 0;
        SetPaintBackgroundEnabled(false);
        SetPaintBorderEnabled(false);
        DockPadding = RectangleF.Zero;

        splitter = new ViewSplitter(this, host);
    }

    public void Set(Element first, Element second)
    {
        First = first;
        Second = second;

        // Both children are reparented, and Dock is cleared because PerformLayout places them with
        // explicit Position and Size instead of docking.
        first.SetParent(this);
        second.SetParent(this);
        first.Dock = Dock.None;
        second.Dock = Dock.None;

        InvalidateLayout();
    }

    /// <summary>
    /// Swaps one side in place and does nothing if old is neither side. The old element is not
    /// hidden or reparented here.
    /// </summary>
    public void Replace(Element old, Element with)
    {
        if (First == old)
            First = with;
        else if (Second == old)
            Second = with;
        else
            return;

        with.SetParent(this);
        with.Dock = Dock.None;
        InvalidateLayout();
    }

    /// <summary>
    /// Returns First for any node that isn't First itself, including one that belongs to neither
    /// side.
    /// </summary>
    public Element Other(Element node) => First == node ? Second : First;

    public float Length => Vertical ? GetRenderBounds().H : GetRenderBounds().W;

    protected override void PerformLayout(float width, float height)
    {
        base.PerformLayout(width, height);

        // If one side is collapsed, the other fills the whole area and the bar is hidden. If both
        // are collapsed, Second gets the full size but stays invisible.
        bool firstShown = !ViewHost.IsCollapsed(First);
        bool secondShown = !ViewHost.IsCollapsed(Second);
        First.SetVisible(firstShown);
        Second.SetVisible(secondShown);
        splitter.SetVisible(firstShown && secondShown);

        if (!(firstShown && secondShown))
        {
            Element shown = firstShown ? First : Second;
            shown.Position = Vector2F.Zero;
            shown.Size = new Vector2F(width, height);
            return;
        }

        // Example, vertical with height 404 and Ratio 0.5: length 400, size 200, other 200. With
        // Ratio 0.1, size 40 is raised to 60 and other becomes 340. Below a length of 120 nothing
        // is clamped, so length 100 with Ratio 0.9 gives 90 and 10.
        float length = (Vertical ? height : width) - GAP;
        float size = MathF.Round(length * Ratio);

        if (length >= MIN_SIZE * 2)
            size = Math.Clamp(size, MIN_SIZE, length - MIN_SIZE);

        float other = length - size;

        if (Vertical)
        {
            First.Position = Vector2F.Zero;
            First.Size = new Vector2F(width, size);
            splitter.Position = new Vector2F(0, size);
            splitter.Size = new Vector2F(width, GAP);
            Second.Position = new Vector2F(0, size + GAP);
            Second.Size = new Vector2F(width, other);
        }
        else
        {
            First.Position = Vector2F.Zero;
            First.Size = new Vector2F(size, height);
            splitter.Position = new Vector2F(size, 0);
            splitter.Size = new Vector2F(GAP, height);
            Second.Position = new Vector2F(size + GAP, 0);
            Second.Size = new Vector2F(other, height);
        }
    }

    /// <summary>
    /// Turns a global mouse position into a new Ratio. Host.Changed is not called here; the
    /// splitter calls it once on release.
    /// </summary>
    internal void DragTo(Vector2F mouse)
    {
        Vector2F pos = GetGlobalPosition();
        float length = Length - GAP;

        if (length <= 0)
            return;

        // Subtracting half the gap keeps the bar centered under the cursor. Example: a horizontal
        // split at x 0 with width 404, and the mouse at 102: from is 100, length is 400, so Ratio
        // becomes 0.25.
        float from = (Vertical ? mouse.Y - pos.Y : mouse.X - pos.X) - GAP / 2;
        Ratio = Math.Clamp(from / length, 0.02f, 0.98f);
        InvalidateLayout();
    }
}

/// <summary>The bar between the two sides of a split. Dragging it moves the
/// split's ratio, and it stays active for the whole drag.</summary>
public class ViewSplitter : Panel
{
    private readonly ViewSplit split;
    private readonly ViewHost host;
    private bool dragging;

    public ViewSplitter(ViewSplit split, ViewHost host) : base(split)
    {
        this.split = split;
        this.host = host;
        BorderSize = 0;
        SetPaintBackgroundEnabled(false);
        SetPaintBorderEnabled(false);
    }

    /// <summary>
    /// The bar stays active while dragging even after the pointer leaves it, so the cursor and
    /// highlight persist for the whole drag.
    /// </summary>
    public bool Active => dragging || IsHovered();

    protected override void OnThink()
    {
        if (Active)
            EngineCore.SetMouseCursor(split.Vertical
                ? MouseCursor.ResizeNs : MouseCursor.ResizeEw);
    }

    public override void Paint(float width, float height)
    {
        if (!Active)
            return;

        Color color = ViewColors.Drop;
        Graphics2D.SetDrawColor(ref color);

        // The highlight is a 1-pixel line on each long edge of the bar, not a filled bar.
        if (split.Vertical)
        {
            Graphics2D.DrawRectangle(0, 0, width, 1);
            Graphics2D.DrawRectangle(0, height - 1, width, 1);
        }
        else
        {
            Graphics2D.DrawRectangle(0, 0, 1, height);
            Graphics2D.DrawRectangle(width - 1, 0, 1, height);
        }
    }

    protected override bool MouseClick(FrameState state, ButtonCode button)
    {
        // Only a left press starts a drag; a press with any other button clears the drag flag.
        // Returning true consumes the click.
        dragging = button == ButtonCode.MouseLeft;
        return true;
    }

    protected override bool MouseDrag(Element self, FrameState state, Vector2F delta)
    {
        if (dragging)
            split.DragTo(state.Mouse.MousePos);

        return true;
    }

    protected override bool MouseRelease(Element self, FrameState state, ButtonCode button)
    {
        // The host is notified once per finished drag rather than on every move.
        if (dragging)
        {
            dragging = false;
            host.Changed();
        }

        return true;
    }
}

/// <summary>A group of views sharing one docked area: tab strip over the active view.</summary>
public class ViewGroup : Panel
{
    public readonly ViewHost Host;

    /// <summary>A group shown without a tab strip or body background.</summary>
    public readonly bool Fixed;

    /// <summary>
    /// Index into Views. It can name a minimized view or fall out of range, so readers go through
    /// ActiveView, which falls back to the first shown view.
    /// </summary>
    private int active;

    public readonly ViewTabStrip Strip;
    public readonly Panel Body;
    public readonly List<View> Views = [];
    /// <summary>
    /// Minimized views stay in Views, keeping their order, but are left out of ShownViews and
    /// therefore get no tab.
    /// </summary>
    public readonly HashSet<View> Minimized = [];

    public ViewGroup(ViewHost host, Element parent, bool isFixed = false) : base(parent)
    {
        Host = host;
        Fixed = isFixed;
        BorderSize = 0;
        SetPaintBackgroundEnabled(false);
        SetPaintBorderEnabled(false);
        DockPadding = RectangleF.Zero;

        Strip = new ViewTabStrip(this) { Dock = Dock.Top, Size = new Vector2F(0, ViewTabStrip.HEIGHT) };
        Strip.SetVisible(!isFixed);
        Body = new Panel(this)
        {
            Dock = Dock.Fill,
            BorderSize = 0,
            DockPadding = RectangleF.Zero
        };
        Body.SetPaintBorderEnabled(false);
        Body.SetPaintBackgroundEnabled(!isFixed);
        Body.SetBgColor(ViewColors.Body);
    }

    public IEnumerable<View> ShownViews => Views.Where(x => !Minimized.Contains(x));

    /// <summary>
    /// Example: Views [A, B, C], active 1, B minimized gives A. An empty group, or one with every
    /// view minimized, gives null.
    /// </summary>
    public View? ActiveView => active >= 0 && active < Views.Count && !Minimized.Contains(Views[active])
        ? Views[active]
        : ShownViews.FirstOrDefault();

    public void Add(View view, int index = int.MaxValue)
    {
        // The clamp makes the default index append, and turns a negative index into 0.
        Views.Insert(Math.Clamp(index, 0, Views.Count), view);
        view.SetParent(Body);
        view.Dock = Dock.Fill;
        Refresh();
    }

    public void Remove(View view)
    {
        // Captured before removal so the same view can be found again at its shifted index.
        View? was = ActiveView;

        Views.Remove(view);
        Minimized.Remove(view);
        view.SetVisible(false);
        // The removed view is hidden and parked under the host's Stash element rather than left
        // under this group's Body.
        view.SetParent(Host.Stash);

        // keep the same view active when another one is removed
        if (was != null && was != view)
            active = Views.IndexOf(was);

        // If the removed view was the active one, the index is unchanged and now names whichever
        // view slid into that slot: removing B from [A, B, C] with active 1 makes C active.
        Refresh();
    }

    public void SetActive(View view)
    {
        // A view not in this group is ignored.
        int index = Views.IndexOf(view);

        if (index < 0)
            return;

        active = index;
        Refresh();
    }

    /// <summary>Sets the active view without refreshing.</summary>
    internal void SetActiveQuiet(View view) => active = Math.Max(0, Views.IndexOf(view));

    /// <summary>
    /// Only views whose parent isn't Body are reparented; every view gets Dock.Fill again before
    /// the refresh.
    /// </summary>
    public void Attach()
    {
        // reparent into the body before Refresh sets visibility
        foreach (View view in Views)
        {
            if (view.GetParent() != Body)
                view.SetParent(Body);
            view.Dock = Dock.Fill;
        }

        Refresh();
    }

    public void Refresh()
    {
        // Writing the resolved view's index back keeps active pointing at a shown view after
        // minimizes or removals.
        View? active = ActiveView;

        if (active != null)
            this.active = Views.IndexOf(active);

        // Every view except the active one is hidden, including minimized views.
        foreach (View view in Views)
            view.SetVisible(view == active);

        // Tabs are recreated from scratch on each refresh, so their order follows Views.
        Strip.Rebuild();
        InvalidateLayout();
        Body.InvalidateLayout();
    }
}

/// <summary>The top strip of a group: tabs on the left, a menu button at the right.</summary>
public class ViewTabStrip : Panel
{
    /// <summary>
    /// Also the tab height and the side of the square menu button.
    /// </summary>
    public const float HEIGHT = 30f;

    public readonly ViewGroup Group;

    private readonly Panel tabs;
    private readonly ViewMenuButton menu;

    public ViewTabStrip(ViewGroup group) : base(group)
    {
        Group = group;
        BorderSize = 0;
        SetPaintBackgroundEnabled(false);
        SetPaintBorderEnabled(false);
        DockPadding = RectangleF.Zero;

        menu = new ViewMenuButton(this) { Dock = Dock.Right, Size = new Vector2F(HEIGHT) };

        tabs = new Panel(this)
        {
            Dock = Dock.Fill,
            BorderSize = 0,
            DockPadding = RectangleF.Zero,
            Clipping = true
        };
        tabs.SetPaintBackgroundEnabled(false);
        tabs.SetPaintBorderEnabled(false);
    }

    /// <summary>
    /// Builds a new list on each call, keeping only ViewTab children of the tab area.
    /// </summary>
    public List<ViewTab> Tabs
    {
        get
        {
            List<ViewTab> result = [];

            using Element.ChildSnapshot children = tabs.GetChildren();
            foreach (Element child in children)
            {
                if (child is ViewTab tab)
                    result.Add(tab);
            }

            return result;
        }
    }

    /// <summary>Where tabs can be dropped, as a rect.</summary>
    public RectangleF TabsBounds =>
        RectangleF.FromPosAndSize(tabs.GetGlobalPosition(), tabs.GetRenderBounds().Size);

    public void Rebuild()
    {
        // One tab per shown view, in list order, docked left with a 2-pixel gap after each one.
        tabs.ClearChildren();

        foreach (View view in Group.ShownViews)
        {
            Element tab = new ViewTab(tabs, Group, view) { Dock = Dock.Left };
            tab.DockMargin = RectangleF.TLRB(0, 0, 2, 0);
        }

        tabs.InvalidateLayout();
    }
}

/// <summary>A tab: icon and name, active one highlighted, draggable to relocate.</summary>
public class ViewTab : Button
{
    public readonly ViewGroup Group;
    public readonly View View;

    private Vector2F pressedAt;
    private bool pressed;
    private bool dragging;

    public ViewTab(Element parent, ViewGroup group, View view) : base(parent)
    {
        Group = group;
        View = view;
        Text = view.Name;
        BorderSize = 0;
        SetAutoSize(false);

        float width = Graphics2D.GetTextSize(view.Name, "Noto Sans", ViewColors.TEXT_SIZE).X;
        // Width is a 10 px left pad, plus 24 px when there is an icon (18 icon + 6 gap), plus the
        // text, plus a 12 px right pad. Example: 60 px of text with an icon gives 106.
        Size = new Vector2F(10 + (view.Icon != null ? 24 : 0) + width + 12, ViewTabStrip.HEIGHT);
    }

    private bool IsActive => Group.ActiveView == View;

    public override void PaintBackground(float width, float height)
    {
        // The active tab uses the body color so it reads as joined to the body below it. Inactive
        // tabs shade with the mouse state.
        Color color = IsActive
            ? ViewColors.Body
            : MixColorBasedOnMouseState(this, ViewColors.TabInactive,
                new Vector4(0, 1, 1.4f, 1), new Vector4(0, 1, 0.8f, 1));

        Graphics2D.SetDrawColor(ref color);
        Graphics2D.DrawRectangle(0, 0, width, height);
    }

    public override void PaintBorder(float width, float height)
    {
    }

    public override void Paint(float width, float height)
    {
        float x = 10;

        if (View.Icon != null)
        {
            Graphics2D.SetDrawColor(255, 255, 255, IsActive ? 255 : 170);
            // The texture is looked up by the icon path on every paint.
            Graphics2D.SetTexture(CommonDependencies.textures.LoadTextureFromFile(View.Icon));
            Graphics2D.DrawTexturedRectangle(
                new Vector2F(x, MathF.Round((height - ViewColors.ICON_SIZE) / 2)),
                new Vector2F(ViewColors.ICON_SIZE));
            x += ViewColors.ICON_SIZE + 6;
        }

        Color textColor = IsActive ? ViewColors.Text : ViewColors.TextDim;
        Graphics2D.SetDrawColor(ref textColor);
        // The returned text size sets the underline width below.
        Vector2F text = Graphics2D.DrawText(x, height / 2, View.Name, "Noto Sans", ViewColors.TEXT_SIZE);

        // underline the focused view
        if (Group.Host.FocusedView == View)
        {
            // Example: height 30 gives round(15 + 9) + 1 = 25, just under the text.
            float y = MathF.Round(height / 2 + ViewColors.TEXT_SIZE / 2) + 1;
            Graphics2D.DrawRectangle(x, y, text.X, 1);
        }
    }

    protected override bool MouseClick(FrameState state, ButtonCode button)
    {
        if (button == ButtonCode.MouseLeft)
        {
            pressed = true;
            // The press position is kept so MouseDrag can require 8 px of movement before a drag
            // starts; the base click handling still runs.
            pressedAt = state.Mouse.MousePos;
        }

        return base.MouseClick(state, button);
    }

    protected override bool MouseDrag(Element self, FrameState state, Vector2F delta)
    {
        if (!pressed)
            return true;

        if (!dragging && state.Mouse.MousePos.Distance(pressedAt) > 8)
        {
            dragging = true;
            // Once the threshold is crossed, the host takes over. Each later move is forwarded to
            // UpdateDrag until release.
            Group.Host.BeginDrag(View, Group);
        }

        if (dragging)
            Group.Host.UpdateDrag(state.Mouse.MousePos);

        return true;
    }

    protected override bool MouseRelease(Element self, FrameState state, ButtonCode button)
    {
        bool wasDragging = dragging;

        pressed = dragging = false;

        // A finished drag is handed to EndDrag and skips the click action, so dropping a tab never
        // also activates it.
        if (wasDragging)
        {
            Group.Host.EndDrag(state.Mouse.MousePos);
            return true;
        }

        // A plain left release over the tab activates and focuses its view, then notifies the
        // host.
        if (IsHovered() && button == ButtonCode.MouseLeft)
        {
            Group.SetActive(View);
            Group.Host.Focus(View);
            Group.Host.Changed();
        }

        return true;
    }
}

/// <summary>The hamburger at the end of a strip, with the actions for the view
/// the group is showing.</summary>
public class ViewMenuButton : Button
{
    private readonly ViewTabStrip strip;

    public ViewMenuButton(ViewTabStrip strip) : base(strip)
    {
        this.strip = strip;
        Text = "";
        BorderSize = 0;
        SetTooltipText("Minimize: right click\nClose: double click");
    }

    public override void PaintBackground(float width, float height)
    {
        // The background is painted only on hover, so the button is otherwise flat against the
        // strip.
        if (!IsHovered())
            return;

        Color color = MixColorBasedOnMouseState(this, ViewColors.TabInactive,
            new Vector4(0, 1, 1.4f, 1), new Vector4(0, 1, 0.8f, 1));

        Graphics2D.SetDrawColor(ref color);
        Graphics2D.DrawRectangle(0, 0, width, height);
    }

    public override void PaintBorder(float width, float height)
    {
    }

    public override void Paint(float width, float height)
    {
        Color color = IsHovered() ? ViewColors.Text : ViewColors.TextDim;
        Graphics2D.SetDrawColor(ref color);

        // Three 14 px bars, 2 px tall and spaced 4 px apart, spanning y - 5 to y + 5 around the
        // center.
        float w = 14, x = MathF.Round((width - w) / 2), y = MathF.Round(height / 2);
        Graphics2D.DrawRectangle(x, y - 5, w, 2);
        Graphics2D.DrawRectangle(x, y - 1, w, 2);
        Graphics2D.DrawRectangle(x, y + 3, w, 2);
    }

    protected override bool MouseRelease(Element self, FrameState state, ButtonCode button)
    {
        // Acts only when released over the button, and only for the group's current active view.
        if (!IsHovered())
            return true;

        ViewHost host = strip.Group.Host;
        View? view = strip.Group.ActiveView;

        if (view == null)
            return true;

        if (button == ButtonCode.MouseRight)
        {
            host.Minimize(view);
            return true;
        }

        if (button != ButtonCode.MouseLeft)
            return true;

        // A second left click within 0.3 s of a pending first click closes the view and cancels
        // the pending menu.
        if (menuPending)
        {
            if (Stopwatch.GetElapsedTime(lastClick).TotalSeconds < DOUBLE_CLICK_TIME)
            {
                menuPending = false;
                host.Close(view);
                return true;
            }
        }

        // A single left click only arms the menu. OnThink opens it once the double-click window
        // passes without a second click.
        lastClick = Stopwatch.GetTimestamp();
        menuPending = true;
        return true;
    }

    private const double DOUBLE_CLICK_TIME = 0.3;

    private bool menuPending;
    private long lastClick;

    protected override void OnThink()
    {
        base.OnThink();

        // Returns until a pending click is at least 0.3 s old. The view is resolved here, at open
        // time, not at click time.
        if (!menuPending || Stopwatch.GetElapsedTime(lastClick).TotalSeconds < DOUBLE_CLICK_TIME)
            return;

        menuPending = false;
        ViewHost host = strip.Group.Host;
        View? view = strip.Group.ActiveView;

        if (view == null)
            return;

        // Each row's action is bound to the view captured just above.
        Menu menu = new(UI!);
        ViewMenuRow[] rows = [new ViewMenuRow("Minimize", null, "Right click", false, () => host.Minimize(view)),
            new ViewMenuRow("Close", null, "Double click", false, () => host.Close(view))];
        foreach (ViewMenuRow row in rows) menu.AddItem(row);

        // The menu is anchored at the button's bottom-right corner in global coordinates.
        ViewMenuRow.Open(menu,
            GetGlobalPosition() + new Vector2F(GetRenderBounds().W, GetRenderBounds().H), true, rows);
    }
}

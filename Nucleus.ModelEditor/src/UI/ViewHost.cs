/*
 * Lays out the editor's views as a tree of splits and tab groups, one tree per mode, and keeps
 * that tree in step with user actions and stored settings. Views are registered once and parked in
 * a hidden stash panel. Load parses each mode's stored layout text, or its default, into ViewSplit
 * and ViewGroup nodes, and SetMode shows one tree at a time. Open, Close, Minimize, Restore,
 * ToggleMinimizeAll and the drag-and-drop methods edit the active tree, and each ends in Changed,
 * which relayouts, writes the tree back through Serialize and raises LayoutChanged. SetViewport
 * must run before Load, because Build rejects any layout that lacks the viewport.
 */
using Nucleus.Common.Input;
using Nucleus.Core;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor.UI;

/// <summary>
/// Owns the tree of views. There is one tree per mode, so each mode keeps its own
/// layout, and the stash holds every view that isn't open anywhere.
/// </summary>
public class ViewHost : Panel
{
    /// <summary>
    /// Reserved id for the renderer view; a group listing it in layout text must list nothing else
    /// and becomes the fixed group.
    /// </summary>
    public const string VIEWPORT_ID = "viewport";

    /// <summary>
    /// Setup and Animate say which modes may show the view (see AllowedIn), Side is the edge a new
    /// split is made on when the view is opened with no earlier group, and Key is only stored here.
    /// </summary>
    public record ViewInfo(string Id, View View, string Icon, ButtonCode? Key, bool Setup, bool Animate, Dock Side);

    /// <summary>
    /// Registered views by id; Register overwrites an entry with the same id.
    /// </summary>
    private readonly Dictionary<string, ViewInfo> infos = new();
    /// <summary>
    /// Registration order, exposed through Infos; a repeated id appears here twice.
    /// </summary>
    private readonly List<ViewInfo> order = new();
    /// <summary>
    /// Reverse lookup used by Serialize and by click focus; it also holds the viewport, which is
    /// not in infos.
    /// </summary>
    private readonly Dictionary<View, string> ids = new();
    /// <summary>
    /// Mode name to its default layout text; its keys are the modes that Load builds.
    /// </summary>
    private readonly Dictionary<string, string> defaults = new();
    /// <summary>
    /// Mode name to the root node of that mode's tree, either a ViewGroup or a ViewSplit.
    /// </summary>
    private readonly Dictionary<string, Element> roots = new();

    /// <summary>Views hidden by "minimize all", per mode, so they can all be shown again together.</summary>
    private readonly Dictionary<string, List<View>> minimizedByAll = new();

    /// <summary>Where each view lived when it was last closed, so reopening puts it back there.</summary>
    private readonly Dictionary<(string Mode, View View), ViewGroup> lastGroup = new();

    /// <summary>
    /// Hidden panel that parents every registered view not shown in a group, so the views stay
    /// alive between modes and layouts.
    /// </summary>
    public readonly Panel Stash;
    public View Viewport { get; private set; }
    public string Mode { get; private set; } = "";
    public View FocusedView { get; private set; }

    /// <summary>
    /// Raised after every change to the active tree and after a mode switch.
    /// </summary>
    public event Action LayoutChanged;

    /// <summary>
    /// The overlay exists only while a drag is in progress, and dragFrom is the group the dragged
    /// tab started in.
    /// </summary>
    private ViewDragOverlay overlay;
    private ViewGroup dragFrom;

    public IEnumerable<ViewInfo> Infos => order;

    public ViewHost(Element parent) : base(parent)
    {
        // The host draws nothing itself; the trees it holds fill its whole area.
        SetPaintBackgroundEnabled(false);
        SetPaintBorderEnabled(false);
        BorderSize = 0;
        DockPadding = RectangleF.Zero;
        Stash = new Panel(this);
        Stash.SetVisible(false);
        // Subscribes to global clicks so that clicking anywhere inside a view focuses it;
        // OnRemoval undoes this.
        UI.Input.OnClick += Clicked;
    }

    protected override void OnRemoval()
    {
        base.OnRemoval();
        if (UI != null) UI.Input.OnClick -= Clicked;
    }

    private void Clicked(Element element)
    {
        // Walks up from the clicked element to the nearest ancestor that is a registered view or
        // the viewport, so clicks on a view's child controls still focus the view.
        while (element != null)
        {
            if (element is View view && (ids.ContainsKey(view) || view == Viewport))
            {
                Focus(view);
                return;
            }
            element = element.GetParent();
        }
    }

    /// <summary>The renderer view is created outside, so it is handed in afterwards.</summary>
    public void SetViewport(View viewport)
    {
        Viewport = viewport;
        // Mapping the viewport to its reserved id lets Serialize write it and Clicked recognise
        // it.
        ids[viewport] = VIEWPORT_ID;
    }

    public T Register<T>(string id, T view, string icon, ButtonCode? key, bool setup, bool animate, Dock side = Dock.Right) where T : View
    {
        var info = new ViewInfo(id, view, icon, key, setup, animate, side);
        view.Icon = icon;
        infos[id] = info;
        order.Add(info);
        ids[view] = id;

        // New views start in the stash, so they are hidden until a layout places them.
        view.SetParent(Stash);
        return view;
    }

    public void AddMode(string mode, string defaultLayout)
    {
        defaults[mode] = defaultLayout;
    }

    /// <summary>
    /// Only the "animate" mode checks the Animate flag; every other mode name, including unknown
    /// ones, checks Setup.
    /// </summary>
    public bool AllowedIn(ViewInfo info, string mode) => mode switch
    {
        "animate" => info.Animate,
        _ => info.Setup,
    };

    public Element ActiveRoot => roots.GetValueOrDefault(Mode);

    // ---------------------------------------------------------------- structure

    /// <summary>True when no view in this node is shown.</summary>
    public static bool IsCollapsed(Element node)
    {
        // A fixed group counts as shown even when empty, so any branch holding the viewport never
        // collapses.
        return node switch
        {
            ViewGroup group => !group.Fixed && !group.ShownViews.Any(),
            ViewSplit split => IsCollapsed(split.First) && IsCollapsed(split.Second),
            _ => false,
        };
    }


    /// <summary>
    /// Yields the groups depth-first, first child before second; with no argument it walks the
    /// active tree, which is empty when no mode is set.
    /// </summary>
    public IEnumerable<ViewGroup> Groups(Element node = null)
    {
        node ??= ActiveRoot;
        switch (node)
        {
            case ViewGroup group:
                yield return group;
                break;
            case ViewSplit split:
                foreach (var group in Groups(split.First)) yield return group;
                foreach (var group in Groups(split.Second)) yield return group;
                break;
        }
    }

    /// <summary>
    /// Only the active mode's tree is searched, so a view placed in another mode's layout counts as
    /// closed here.
    /// </summary>
    public ViewGroup GroupOf(View view) => Groups().FirstOrDefault(x => x.Views.Contains(view));

    public bool IsOpen(View view) => GroupOf(view) != null;

    /// <summary>Every view that is open but hidden by minimize.</summary>
    public IEnumerable<View> MinimizedViews()
    {
        // Minimized views stay in group.Views, so they count as open for IsOpen and Serialize.
        foreach (var group in Groups())
            foreach (var view in group.Views)
                if (group.Minimized.Contains(view)) yield return view;
    }

    public View Find(string id) => infos.TryGetValue(id, out var info) ? info.View : null;

    public ViewInfo InfoOf(View view)
    {
        return ids.TryGetValue(view, out var id) ? infos.GetValueOrDefault(id) : null;
    }

    // ------------------------------------------------------------------ layouts

    private static string LayoutKey(string mode) => "modeleditor_layout_" + mode;

    public void Load()
    {
        foreach (var mode in defaults.Keys)
        {
            // Layouts are stored per mode under the key built by LayoutKey.
            var text = Core.Host.GetDataStore<string>(LayoutKey(mode));
            // Stored text is tried first; if it is missing or Build rejects it, the default is
            // built, and a broken default stops loading with an exception.
            roots[mode] = (text is null ? null : Build(text, mode))
                          ?? Build(defaults[mode], mode)
                          ?? throw new Exception("Default layout for " + mode + " is broken");
            // Every root starts hidden; SetMode then shows one of them.
            roots[mode].SetVisible(false);
        }

        // Mode is still empty here, so SetMode never returns early and shows the first mode in
        // defaults.
        SetMode(defaults.Keys.First());
    }

    public void ResetLayout()
    {
        ResetLayout(Mode);
    }

    public void ResetLayout(string mode)
    {
        // Views in the old tree go back to the stash before the tree is removed, so Build can
        // place them again.
        if (roots.TryGetValue(mode, out var root)) DropTree(root);

        // The minimize-all memory refers to the old tree, so it is dropped along with it.
        minimizedByAll.Remove(mode);

        roots[mode] = Build(defaults[mode], mode);
        roots[mode].SetVisible(false);

        if (mode == Mode)
        {
            // Clearing Mode first defeats SetMode's early return, so the new root is shown and its
            // groups attached.
            Mode = "";
            SetMode(mode);
        }

        Save(mode);
    }

    /// <summary>Reparents every view under a root away, so dropping the root doesn't take them with it.</summary>
    private void DropTree(Element root)
    {
        foreach (var group in Groups(root))
        {
            foreach (var view in group.Views.ToList())
            {
                // Only views whose parent is still this group's body are moved; others are left
                // where they are.
                if (view.GetParent() == group.Body)
                {
                    view.SetVisible(false);
                    view.SetParent(Stash);
                }
            }
        }

        root.Remove();
    }

    public void SetMode(string mode)
    {
        if (Mode == mode) return;

        // On the first call Mode is empty and has no root, so nothing is hidden.
        if (roots.TryGetValue(Mode, out var old)) old.SetVisible(false);

        Mode = mode;

        var root = roots[mode];
        root.SetVisible(true);

        // Each group of the shown tree is attached again, since the same view objects may have
        // been used in another mode's tree.
        foreach (var group in Groups(root)) group.Attach();

        // Focus survives a mode switch only if the view is open in the new tree or is the
        // viewport.
        if (FocusedView != null && !IsOpen(FocusedView) && FocusedView != Viewport)
            FocusedView = null;

        Relayout();
        LayoutChanged?.Invoke();
    }

    protected override void PerformLayout(float width, float height)
    {
        base.PerformLayout(width, height);

        var root = ActiveRoot;
        if (root == null) return;

        // The active root always fills the host's whole area.
        root.Position = Vector2F.Zero;
        root.Size = new Vector2F(width, height);
    }

    public void Relayout()
    {
        InvalidateLayout();
        var root = ActiveRoot;
        if (root == null) return;

        root.InvalidateLayout();
        // Invalidates every split and its children down the tree, not just the root, so nested
        // sizes are recomputed.
        Walk(root);
    }

    private static void Walk(Element node)
    {
        node.InvalidateLayout();
        if (node is ViewSplit split)
        {
            Walk(split.First);
            Walk(split.Second);
        }
    }

    internal void Changed()
    {
        Relayout();
        // Only the current mode is saved, since every editing method works on the active tree.
        Save(Mode);
        LayoutChanged?.Invoke();
    }

    private void Save(string mode)
    {
        if (roots.TryGetValue(mode, out var root))
            Core.Host.SetDataStore(LayoutKey(mode), Serialize(root));
    }

    /// <summary>One line per layout: splits are h1234(first,second), groups are [view,view*~].</summary>
    public string Serialize(Element node)
    {
        var builder = new System.Text.StringBuilder();
        Write(node, builder);
        return builder.ToString();
    }

    private void Write(Element node, System.Text.StringBuilder builder)
    {
        switch (node)
        {
            case ViewSplit split:
                // Example: a vertical split at 0.3 holding a scene group and the viewport writes
                // v0.3([scene*],[viewport]); the ratio is written with the invariant culture and
                // at most four decimals.
                builder.Append(split.Vertical ? 'v' : 'h');
                builder.Append(split.Ratio.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
                builder.Append('(');
                Write(split.First, builder);
                builder.Append(',');
                Write(split.Second, builder);
                builder.Append(')');
                break;
            case ViewGroup group:
                builder.Append('[');
                var active = group.ActiveView;
                for (var i = 0; i < group.Views.Count; i++)
                {
                    var view = group.Views[i];
                    if (i > 0) builder.Append(',');
                    builder.Append(ids[view]);
                    // The active marker is written only for non-fixed groups, and a minimized view
                    // carries '~' after any '*'.
                    if (view == active && !group.Fixed) builder.Append('*');
                    if (group.Minimized.Contains(view)) builder.Append('~');
                }

                builder.Append(']');
                break;
        }
    }

    /// <summary>Rebuilds a layout from text. Null when the text is broken or has lost the viewport.</summary>
    public Element Build(string layout, string mode)
    {
        var at = 0;
        var used = new HashSet<string>();
        Element root;
        // Snapshot of the host's children, so nodes created during a failed parse can be told
        // apart from existing ones.
        Element[] before = [.. GetChildren()];
        try
        {
            root = Parse(layout, ref at, mode, used);
        }
        catch (FormatException)
        {
            // Groups and splits built before the text broke still hang on the host; they are taken
            // down again.
            foreach (var node in GetChildren())
                if (!before.Contains(node)) DropTree(node);
            return null;
        }

        // Text left after the first complete node, or an empty result, also rejects the layout, as
        // does a missing viewport group.
        if (root == null || at != layout.Length || !used.Contains(VIEWPORT_ID))
        {
            if (root != null) DropTree(root);
            return null;
        }

        return root;
    }

    private Element Parse(string layout, ref int at, string mode, HashSet<string> used)
    {
        // Running out of text in mid-node raises FormatException, which Build catches.
        if (at >= layout.Length) throw new FormatException();

        var ch = layout[at];
        if (ch is 'h' or 'v')
        {
            at++;
            var start = at;
            while (at < layout.Length && (char.IsDigit(layout[at]) || layout[at] == '.')) at++;

            var ratio = float.Parse(layout.AsSpan(start, at - start), System.Globalization.CultureInfo.InvariantCulture);

            Expect(layout, ref at, '(');
            var first = Parse(layout, ref at, mode, used);
            Expect(layout, ref at, ',');
            var second = Parse(layout, ref at, mode, used);
            Expect(layout, ref at, ')');

            // A half that parsed to null, for example a group whose views are all unknown, drops
            // the split and the other half takes its place.
            if (first == null) return second;
            if (second == null) return first;

            // The ratio is clamped to 0.02 to 0.98, so a stored 0 or 1 still leaves both halves
            // visible.
            var split = new ViewSplit(this, this, ch == 'v', Math.Clamp(ratio, 0.02f, 0.98f));
            split.Set(first, second);
            return split;
        }

        if (ch == '[')
        {
            at++;
            var entries = new List<(string Id, bool Active, bool Minimized)>();
            while (at < layout.Length && layout[at] != ']')
            {
                var start = at;
                while (at < layout.Length && (char.IsLetterOrDigit(layout[at]) || layout[at] == '_')) at++;

                var id = layout[start..at];
                // A character that is not part of an id and not a separator is skipped as an empty
                // id, which matches no registered view and is dropped below.
                if (at == start && at < layout.Length && layout[at] is not (',' or ']')) at++;
                var active = false;
                var minimized = false;
                while (at < layout.Length && layout[at] is '*' or '~')
                {
                    if (layout[at] == '*') active = true;
                    else minimized = true;
                    at++;
                }

                entries.Add((id, active, minimized));
                if (at < layout.Length && layout[at] == ',') at++;
            }

            Expect(layout, ref at, ']');

            // A viewport entry must be alone in its brackets, must appear once in the whole
            // layout, and needs SetViewport to have been called; anything else breaks the layout.
            if (entries.Any(x => x.Id == VIEWPORT_ID))
            {
                if (entries.Count != 1 || !used.Add(VIEWPORT_ID) || Viewport == null) throw new FormatException();
                return new ViewGroup(this, this, true) { Views = { Viewport } };
            }

            ViewGroup group = null;
            View active2 = null;
            foreach (var entry in entries)
            {
                // Unknown ids, views not allowed in this mode and ids already used elsewhere in
                // the layout are skipped, so each view appears at most once per tree.
                if (!infos.TryGetValue(entry.Id, out var info) || !AllowedIn(info, mode) || !used.Add(entry.Id))
                    continue;

                // The group is created only when a first entry survives, so a group with no usable
                // entries yields null instead of an empty group.
                group ??= new ViewGroup(this, this, false);
                group.Views.Add(info.View);
                if (entry.Minimized) group.Minimized.Add(info.View);
                if (entry.Active) active2 = info.View;
            }

            // With several '*' markers the last one wins; with none, the active view is left to
            // ViewGroup's own default.
            if (group != null && active2 != null) group.SetActiveQuiet(active2);
            return group;
        }

        throw new FormatException();
    }

    private static void Expect(string layout, ref int at, char expected)
    {
        if (at >= layout.Length || layout[at] != expected) throw new FormatException();
        at++;
    }


    private void ReplaceNode(Element old, Element with)
    {
        // When the old node sits in a split, the split swaps it; otherwise it was the root, and
        // the new node becomes the mode's root filling the host.
        if (old.GetParent() is ViewSplit split)
        {
            split.Replace(old, with);
            return;
        }

        with.SetParent(this);
        with.Dock = Dock.Fill;
        roots[Mode] = with;
    }

    /// <summary>Takes a group out of its split, so the other half takes up the space.</summary>
    private void RemoveGroup(ViewGroup group)
    {
        // A group that is the root has no split to leave, so it stays even when empty.
        if (group.GetParent() is not ViewSplit split) return;

        var sibling = split.Other(group);
        ReplaceNode(split, sibling);
        split.Remove();
    }

    /// <summary>Puts a group next to a node, on one edge.</summary>
    private void SplitNode(Element target, ViewGroup with, Dock side, float share)
    {
        var vertical = side is Dock.Top or Dock.Bottom;
        // For Left and Top the new group is the first child and gets the share directly; for Right
        // and Bottom it is second and the ratio is 1 - share. Example: Right with 0.25 gives ratio
        // 0.75, target first.
        var first = side is Dock.Left or Dock.Top;

        var split = new ViewSplit(this, this, vertical, first ? share : 1 - share);
        ReplaceNode(target, split);

        if (first) split.Set(with, target);
        else split.Set(target, with);
    }

    private void TakeOut(View view, ViewGroup group)
    {
        // Remembers the group per mode and view, so Open can put the view back into the same group
        // later.
        lastGroup[(Mode, view)] = group;
        group.Remove(view);
    }

    private void CleanUp(ViewGroup group)
    {
        // Fixed groups are kept even when empty; any other group that loses its last view gives
        // its space to its sibling.
        if (!group.Fixed && group.Views.Count == 0)
            RemoveGroup(group);
    }

    /// <summary>Focus stays with the last view the user picked.</summary>
    public void Focus(View view)
    {
        FocusedView = view;
    }

    public void Open(string id)
    {
        // Ids that are unknown or not allowed in the current mode are ignored.
        if (!infos.TryGetValue(id, out var info) || !AllowedIn(info, Mode)) return;

        var view = info.View;
        var group = GroupOf(view);

        if (group == null)
        {
            // The remembered group is reused only if it is still in the active tree and is not
            // fixed; otherwise the view gets a new group split off the first fixed group.
            if (lastGroup.TryGetValue((Mode, view), out var previous) && Groups().Contains(previous) && !previous.Fixed)
            {
                previous.Add(view, int.MaxValue);
                group = previous;
            }
            else
            {
                group = Groups().First(x => x.Fixed);
                var added = new ViewGroup(this, this, false);
                added.Add(view, int.MaxValue);
                // The new group takes 30% of the space when docked at the bottom and 25% on any
                // other side.
                SplitNode(group, added, info.Side, info.Side == Dock.Bottom ? 0.3f : 0.25f);
                group = added;
            }
        }

        // Opening always unhides the view, including from the minimize-all list, so a later toggle
        // won't try to restore it.
        group.Minimized.Remove(view);
        minimizedByAll.GetValueOrDefault(Mode)?.Remove(view);
        group.SetActive(view);
        Focus(view);
        Changed();
    }

    public void Close(View view)
    {
        var group = GroupOf(view);
        // Views in fixed groups, such as the viewport, can't be closed; closed views are not in
        // any group.
        if (group is not { Fixed: false }) return;

        TakeOut(view, group);
        CleanUp(group);
        if (FocusedView == view) FocusedView = null;
        Changed();
    }

    /// <summary>Hide a view, keeping it open.</summary>
    public void Minimize(View view)
    {
        var group = GroupOf(view);
        // As with Close, fixed groups are never minimized.
        if (group is not { Fixed: false }) return;

        group.Minimized.Add(view);
        group.Refresh();

        if (FocusedView == view) FocusedView = null;
        Changed();
    }

    public void Restore(View view)
    {
        var group = GroupOf(view);
        if (group == null) return;

        group.Minimized.Remove(view);
        minimizedByAll.GetValueOrDefault(Mode)?.Remove(view);
        group.SetActive(view);
        Focus(view);
        Changed();
    }

    /// <summary>
    /// Hides every view, or puts back the ones a previous minimize-all hid.
    /// Fixed groups like the viewport are never touched.
    /// </summary>
    public void ToggleMinimizeAll()
    {
        // A non-empty list for this mode means the last toggle hid views, so this call shows them
        // again; views closed since then have no group and are skipped.
        if (minimizedByAll.TryGetValue(Mode, out var hidden) && hidden.Count > 0)
        {
            foreach (var view in hidden)
            {
                var group = GroupOf(view);
                if (group == null) continue;
                group.Minimized.Remove(view);
                group.Refresh();
            }

            hidden.Clear();
        }
        else
        {
            hidden = new List<View>();
            foreach (var group in Groups().Where(x => !x.Fixed))
            {
                // Only views currently shown are recorded, so views minimized before stay
                // minimized after the next toggle.
                foreach (var view in group.ShownViews.ToList())
                {
                    group.Minimized.Add(view);
                    hidden.Add(view);
                }
            }

            foreach (var group in Groups()) group.Refresh();

            minimizedByAll[Mode] = hidden;
            // The viewport keeps focus, since fixed groups are never hidden.
            if (FocusedView != null && FocusedView != Viewport) FocusedView = null;
        }

        Changed();
    }

    internal void BeginDrag(View view, ViewGroup from)
    {
        // A drag left unfinished is discarded before a new one starts.
        overlay?.Remove();
        dragFrom = from;
        overlay = new ViewDragOverlay(UI) { Dragging = view };
        overlay.Position = Vector2F.Zero;
        overlay.Size = UI.GetRenderBounds().Size;
        // The drop target starts as failed until UpdateDrag reports a mouse position.
        overlay.Target = ViewDropTarget.Fail;
    }

    internal void UpdateDrag(Vector2F mouse)
    {
        if (overlay == null || dragFrom == null) return;
        overlay.Mouse = mouse;
        overlay.Target = DropTargetAt(overlay.Dragging, dragFrom, mouse);
    }

    internal void EndDrag(Vector2F mouse)
    {
        if (overlay == null || dragFrom == null) return;

        var view = overlay.Dragging;
        var from = dragFrom;
        overlay.Remove();
        overlay = null;
        dragFrom = null;

        // The target is worked out again at the release point rather than taken from the overlay,
        // so a drop with no prior update still lands correctly.
        var target = DropTargetAt(view, from, mouse);
        if (!target.Failed) Drop(view, from, target);
    }

    public bool IsDragging => overlay != null;

    public ViewDropTarget DropTargetAt(View view, ViewGroup from, Vector2F mouse)
    {
        foreach (var group in Groups())
        {
            // The first visible group whose rectangle holds the mouse decides the target; hidden
            // groups of other modes are skipped.
            if (!group.IsVisible()) continue;

            var bounds = RectangleF.FromPosAndSize(group.GetGlobalPosition(), group.GetRenderBounds().Size);
            if (!bounds.ContainsPoint(mouse)) continue;

            // Over the tab strip: insert into the row.
            var strip = group.Strip;
            var stripBounds = RectangleF.FromPosAndSize(strip.GetGlobalPosition(), strip.GetRenderBounds().Size);

            // Fixed groups take no tabs; dropping on them only splits their body.
            if (!group.Fixed && stripBounds.ContainsPoint(mouse))
            {
                var target = new ViewDropTarget { Tabs = group, TabIndex = group.Views.Count };
                var highlightX = -1f;
                ViewTab before = null;

                foreach (var tab in strip.Tabs)
                {
                    var pos = tab.GetGlobalPosition();
                    var size = tab.GetRenderBounds().Size;

                    // The view is inserted before the first tab whose midpoint lies right of the
                    // mouse. Example: a tab at x 100 with width 60 has its midpoint at 130, so the
                    // mouse at 120 inserts before it; past every midpoint, TabIndex stays at the
                    // end.
                    if (mouse.X < pos.X + size.W / 2)
                    {
                        target.TabIndex = group.Views.IndexOf(tab.View);
                        highlightX = pos.X;
                        break;
                    }

                    before = tab;
                }

                if (highlightX < 0) highlightX = before == null ? stripBounds.X : before.GetGlobalPosition().X + before.GetRenderBounds().W;

                // The highlight is a zero-width line at the insertion point, across the strip's
                // full height.
                target.Highlight = RectangleF.XYWH(highlightX, stripBounds.Y, 0, stripBounds.H);
                return target;
            }

            // Over the body. Dragging a group's only view back onto itself does nothing.
            if (group == from && group.Views.Count == 1) return ViewDropTarget.Fail;

            var u = (mouse.X - bounds.X) / bounds.W;
            var v = (mouse.Y - bounds.Y) / bounds.H;

            // u and v are the mouse position as fractions of the group's width and height; the
            // nearest edge wins, with ties going Left, Right, Top, then Bottom. Example: u 0.1 and
            // v 0.5 give distance 0.1, so Left.
            var distance = MathF.Min(MathF.Min(u, 1 - u), MathF.Min(v, 1 - v));
            var side = distance == u ? Dock.Left
                : distance == 1 - u ? Dock.Right
                : distance == v ? Dock.Top
                : Dock.Bottom;

            // The highlight covers the third of the group that the new split gives the dropped
            // view, matching the 1/3 share used in Drop.
            RectangleF highlight = side switch
            {
                Dock.Left => RectangleF.XYWH(bounds.X, bounds.Y, bounds.W / 3, bounds.H),
                Dock.Right => RectangleF.XYWH(bounds.X + bounds.W * 2 / 3, bounds.Y, bounds.W / 3, bounds.H),
                Dock.Top => RectangleF.XYWH(bounds.X, bounds.Y, bounds.W, bounds.H / 3),
                _ => RectangleF.XYWH(bounds.X, bounds.Y + bounds.H * 2 / 3, bounds.W, bounds.H / 3),
            };

            return new ViewDropTarget { Split = group, Side = side, Highlight = highlight };
        }

        return ViewDropTarget.Fail;
    }

    public void Drop(View view, ViewGroup from, ViewDropTarget target)
    {
        if (target.Failed) return;

        if (target.Tabs is { } tabs)
        {
            var index = target.TabIndex;
            if (tabs == from)
            {
                // Removing the view first shifts later indices down by one. Example: views a, b, c
                // with a dropped before c gives index 2, which becomes 1, so the order is b, a, c.
                if (from.Views.IndexOf(view) < index) index--;
                from.Views.Remove(view);
                from.Views.Insert(Math.Clamp(index, 0, from.Views.Count), view);
                from.SetActive(view);
            }
            else
            {
                // A minimized view stays minimized after moving to another group.
                var minimized = from.Minimized.Contains(view);
                TakeOut(view, from);
                tabs.Add(view, index);
                if (minimized) tabs.Minimized.Add(view);
                tabs.SetActive(view);
                CleanUp(from);
            }
        }
        else if (target.Split is { } split)
        {
            TakeOut(view, from);
            var group = new ViewGroup(this, this, false);
            group.Add(view, int.MaxValue);
            // The dropped view gets a third of the target group's space on the chosen side.
            SplitNode(split, group, target.Side, 1f / 3);
            // CleanUp runs after the split, so even if the source group empties and is removed,
            // the new split is already in place.
            CleanUp(from);
        }

        Focus(view);
        Changed();
    }
}

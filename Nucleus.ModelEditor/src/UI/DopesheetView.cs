using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Engine;
using Nucleus.Extensions;
using Nucleus.Models;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

namespace Nucleus.ModelEditor.UI;

/// <summary>
/// The "Dope Sheet" timeline editor: the shared <see cref="AnimationRows"/> model drawn as a keyframe grid
/// with parameter curves, plus the frame controls (Current, Loop Start/End) and lock buttons. Keys
/// are selected, shift-moved, box-scaled and copy-pasted, and edits apply live to the animation through
/// <see cref="KeyEdit"/>.
/// </summary>
public partial class DopesheetView : BaseTimelineView
{
    private partial class KeysPanel : Panel
    {
        private DopesheetView view;

        public override void Paint(float width, float height) => view.PaintKeys(width, height);

        protected override bool MouseClick(FrameState state, ButtonCode button)
            => view.KeysPress(button, GetMousePos(), state);

        protected override bool MouseDrag(Element self, FrameState state, Vector2F delta)
            => view.KeysDrag(GetMousePos(), state);

        protected override bool MouseRelease(Element self, FrameState state, ButtonCode button)
            => view.KeysRelease(button, GetMousePos(), state);

        protected override bool MouseScroll(Element self, FrameState state, Vector2F delta)
        {
            // One wheel notch scrolls two rows.
            view.ScrollOffset -= delta.Y * ROW_HEIGHT * 2f;
            return true;
        }
    }

    private partial class NamesPanel : Panel
    {
        private DopesheetView view;

        public override void Paint(float width, float height) => view.PaintNames(width, height);

        protected override bool MouseClick(FrameState state, ButtonCode button)
            => view.NamesPress(button, GetMousePos());

        protected override bool MouseDrag(Element self, FrameState state, Vector2F delta)
            => view.NamesDrag(GetMousePos());

        protected override bool MouseRelease(Element self, FrameState state, ButtonCode button)
            => view.NamesRelease(button, GetMousePos(), state);

        protected override bool MouseScroll(Element self, FrameState state, Vector2F delta)
        {
            view.ScrollOffset -= delta.Y * ROW_HEIGHT * 2f;
            return true;
        }
    }

    public const float ROW_HEIGHT = 26f;

    private const float KEY_WIDTH = 7f;
    private const float KEY_HIT = 6f;
    private const float DRAG_START = 4f;
    private const double DOUBLE_CLICK = 0.3;
    private const double BOX_KEEP_PAUSE = 0.25;

    public static readonly Color END_COLOR = new(255, 140, 30);

    private readonly KeysPanel keysPanel;
    private readonly NamesPanel names;

    public override string Name => "Dope Sheet";
    public override bool LockDragDirection => false;

    /// <summary>Dragging a key also moves every later key on all rows.</summary>
    public bool ShiftKeys { get; set; }

    /// <summary>Follow the Playhead, scrolling the sheet while the animation runs.</summary>
    public bool FollowPlayhead { get; set; }

    /// <summary>True when this Dope Sheet has keyboard focus — applies its copy/paste instead of the graph's
    /// curve editor. Set by clicking or dragging inside the Dope Sheet.</summary>
    public bool Focused { get; set; }

    // The frame boxes for Current, Loop Start and Loop End.
    private Textbox currentBox, loopStartBox, loopEndBox;

    /// <summary>The rows shown vertically, top to bottom.</summary>
    public IReadOnlyList<TimelineRow> ShownRows => Rows.Shown;

    /// <summary>Every row, shown or not.</summary>
    public IReadOnlyList<TimelineRow> AllRows => Rows.All;

    /// <summary>The row model.</summary>
    public AnimationRows Rows { get; } = new();

    public bool Locked => Rows.Locked;

    // Shorthands for the active file's timeline and its frame rate.
    private static TimelineManager Timeline => ModelEditor.Active.File.Timeline;
    private static double FPS => Timeline.GetReferenceFPS();

    public DopesheetView(Element parent) : base(parent)
    {
        keysPanel = new KeysPanel(this) { Dock = Dock.Fill, DockMargin = RectangleF.Zero };
        keysPanel.SetPaintBackgroundEnabled(false);
        keysPanel.SetPaintBorderEnabled(false);
        names = new NamesPanel(this, ButtonsAndNames) { Dock = Dock.Fill, DockMargin = RectangleF.Zero };
        names.SetPaintBackgroundEnabled(false);
        names.SetPaintBorderEnabled(false);

        BuildToolbar();
        KeyframeOverlay.MoveToFront();

        // Keyframe add and remove from anywhere, the timeline panel or the viewport, flips the rows stale.
        ModelEditor.Active.File.KeyframeCreated += (_, _, _) => Rows.MarkDirty();
        ModelEditor.Active.File.KeyframeRemoved += (_, _, _) => Rows.MarkDirty();

        ModelEditor.Active.File.Timeline.FrameChanged += (_, _) => SyncCurrentBox();
        ModelEditor.Active.File.Timeline.FrameElapsed += (_, _) => SyncCurrentBox();
    }

    public override void CreateChannels()
    {
        Rows.MarkDirty();
        // After a rebuild the rows are new objects, so a pending double-click cannot match a stale
        // row.
        lastClick = null;
    }

    // Room below the last row, so it can be aimed at.
    protected override float MaxScrollOffset => Math.Max(0f, Rows.Shown.Count * ROW_HEIGHT - RowsHeight + ROW_HEIGHT);

    /// <summary>The height of the rows area.</summary>
    public float RowsHeight => keysPanel?.GetRenderBounds().H ?? 0f;

    #region Row content

    /// <summary>Locks or unlocks the rows.</summary>
    public void SetLocked(bool locked) => Rows.SetLocked(locked);

    /// <summary>Refreshes the locked bones.</summary>
    public void RefreshLocked() => Rows.RefreshLocked();

    /// <summary>Selects the locked bones.</summary>
    public void SelectLockedBones() => Rows.SelectLockedBones();

    /// <summary>Collapses and uncollapses a group of animated parameters.</summary>
    public void ToggleCollapsed(IEditorType owner) => Rows.ToggleCollapsed(owner);

    public bool IsCollapsed(IEditorType owner) => Rows.IsCollapsed(owner);

    /// <summary>All keyframes of a row at a time.</summary>
    public IEnumerable<IKeyframe> KeysAt(TimelineRow row, double time) => Rows.KeysAt(row, time);

    #endregion

    #region Clipboard, selection

    /// <summary>Deletes selected keyframes.</summary>
    public void DeleteSelected() => Rows.DeleteSelected();

    /// <summary>Copies the selected keyframes.</summary>
    public void CopySelected() => Rows.CopySelected();

    /// <summary>Cuts the selected keyframes.</summary>
    public void CutSelected() => Rows.CutSelected();

    /// <summary>Pastes the clipboard.</summary>
    public void Paste() => Rows.Paste();

    public void SelectAllKeys() => Rows.SelectAllKeys();

    public void SetInterpolation(KeyframeInterpolation interpolation) => Rows.SetInterpolation(interpolation);

    /// <summary>The copied keyframes.</summary>
    public KeyEdit.Clip? Clipboard => AnimationRows.Clipboard;

    #endregion

    #region Toolbar

    // The toolbar splits into two rows so it fits one editor window: the current frame and the loop,
    // then locking bones, editing their keyframes and the toggles.
    // The controls dock left in each row, only the shared height is fixed.
    internal static Panel ToolbarRow(Panel parent, float top)
    {
        var row = new Panel(parent)
        {
            Dock = Dock.Top,
            Size = new Vector2F(32f),
            DockMargin = RectangleF.TLRB(top, 0f, 0f, 0f),
            DockPadding = RectangleF.Zero
        };
        row.SetPaintBackgroundEnabled(false);
        row.SetPaintBorderEnabled(false);

        return row;
    }

    internal static Button TextButton(Panel row, string text, float width, Action click)
    {
        var button = new Button(row) { Dock = Dock.Left, Size = new Vector2F(width), DockMargin = RectangleF.TLRB(0f, 0f, 4f, 0f), Text = text, TextSize = 18f };
        button.OnButtonClick += (_, _) => click();

        return button;
    }

    internal static CheckboxButton ToggleButton(Panel row, string text, float width, Func<bool> get, Action<bool> set)
    {
        var button = new CheckboxButton(row) { Dock = Dock.Left, Size = new Vector2F(width), DockMargin = RectangleF.TLRB(0f, 0f, 4f, 0f), Text = text, TextSize = 18f };
        button.OnCheckedChanged += c => set(c.Checked);
        // The checkbox reads its state back every frame, so changes made elsewhere show.
        button.Thinking += _ => button.Checked = get();

        return button;
    }

    internal static Button IconButton(Panel row, string icon, Action click)
    {
        var button = new Button(row) { Dock = Dock.Left, Size = new Vector2F(32f), DockMargin = RectangleF.TLRB(0f, 0f, 4f, 0f), Text = "" };
        // Square and centred, or the image fills the cell and squashes the icon.
        var image = SetButtonImage(button, CommonDependencies.textures.LoadTextureFromFile(icon));
        image.ImageOrientation = ImageOrientation.OriginalSize;
        image.ImagePadding = new Vector2F(4f);
        button.OnButtonClick += (_, _) => click();

        return button;
    }

    /// <summary>A gap between two toolbar groups.</summary>
    internal static void Space(Panel row, float width)
        => new Panel(row) { Dock = Dock.Left, Size = new Vector2F(width) }.SetVisible(false);

    private static Textbox FrameBox(Panel row, float width)
        => new(row) { Dock = Dock.Left, Size = new Vector2F(width), DockMargin = RectangleF.TLRB(0f, 0f, 12f, 0f), TextSize = 18f };

    internal static void LockButtons(Panel row, AnimationRows rows)
    {
        ToggleButton(row, "Lock", 64f, () => rows.Locked, rows.SetLocked);
        var refresh = TextButton(row, "Refresh", 84f, rows.RefreshLocked);
        var select = TextButton(row, "Select", 70f, rows.SelectLockedBones);
        // Refresh and Select only act on locked bones, so they take no clicks while unlocked.
        refresh.Thinking += _ => refresh.SetMouseInputEnabled(rows.Locked);
        select.Thinking += _ => select.SetMouseInputEnabled(rows.Locked);
    }

    internal static void KeyButtons(Panel row, AnimationRows rows)
    {
        var copy = IconButton(row, "models/copy.png", rows.CopySelected);
        var cut = IconButton(row, "models/cut.png", rows.CutSelected);
        var remove = IconButton(row, "models/remove.png", rows.DeleteSelected);
        var paste = IconButton(row, "models/paste.png", rows.Paste);

        // Copy, Cut and Remove work on selected keys, Paste on the clipboard.
        foreach (var selectionButton in new[] { copy, cut, remove })
            selectionButton.Thinking += s => s.SetMouseInputEnabled(ModelEditor.Active.KeyframesSelected);

        // Paste needs both a clipboard and an active animation to paste into.
        paste.Thinking += s => s.SetMouseInputEnabled(AnimationRows.Clipboard != null && ModelEditor.Active.File.ActiveAnimation != null);

        Space(row, 12f);

        var constant = IconButton(row, "models/curve_constant.png", () => rows.SetInterpolation(KeyframeInterpolation.Constant));
        var linear = IconButton(row, "models/curve_linear.png", () => rows.SetInterpolation(KeyframeInterpolation.Linear));
        var bezier = IconButton(row, "models/curve_bezier.png", () => rows.SetInterpolation(KeyframeInterpolation.Bezier));

        foreach (var interpolationButton in new[] { constant, linear, bezier })
            interpolationButton.Thinking += s => s.SetMouseInputEnabled(ModelEditor.Active.KeyframesSelected);
    }

    private void BuildToolbar()
    {
        TopButtonPanel!.Size = new Vector2F(0f, 80f);

        // The playhead and the loop.
        var playRow = ToolbarRow(TopButtonPanel, 0f);
        ToggleButton(playRow, "Play", 60f, () => Timeline.PlayDirection != 0, v => Timeline.PlayDirection = v ? 1 : 0);
        ToggleButton(playRow, "Current", 90f, () => FollowPlayhead, v => FollowPlayhead = v);

        currentBox = FrameBox(playRow, 70f);
        currentBox.OnUserPressedEnter += (_, _, text) =>
        {
            if (double.TryParse(text, out double frame))
                Timeline.SetFrame(Math.Max(0, frame));

            SyncCurrentBox();
        };
        SyncCurrentBox();

        TextButton(playRow, "Loop Start", 100f, () => SetLoop(true));
        loopStartBox = FrameBox(playRow, 60f);
        loopStartBox.OnUserPressedEnter += (_, _, text)
            => Timeline.LoopStart = double.TryParse(text, out double frame) ? Math.Max(0, frame) : null;

        TextButton(playRow, "End", 56f, () => SetLoop(false));
        loopEndBox = FrameBox(playRow, 60f);
        loopEndBox.OnUserPressedEnter += (_, _, text)
            => Timeline.LoopEnd = double.TryParse(text, out double frame) ? Math.Max(0, frame) : null;

        // The loop boxes follow the timeline's loop unless they are being typed in.
        loopStartBox.Thinking += _ => { if (!loopStartBox.IsKeyboardFocused()) loopStartBox.Text = Timeline.LoopStart?.ToString("0.##") ?? ""; };
        loopEndBox.Thinking += _ => { if (!loopEndBox.IsKeyboardFocused()) loopEndBox.Text = Timeline.LoopEnd?.ToString("0.##") ?? ""; };

        // Lock bones, edit what they key, and the toggles.
        var boneRow = ToolbarRow(TopButtonPanel, 4f);
        LockButtons(boneRow, Rows);
        Space(boneRow, 12f);
        KeyButtons(boneRow, Rows);
        Space(boneRow, 12f);
        ToggleButton(boneRow, "Shift", 70f, () => ShiftKeys, v => ShiftKeys = v);
    }

    private void SyncCurrentBox()
    {
        // The box is not overwritten while it has keyboard focus, so playback doesn't replace text
        // being typed.
        if (currentBox == null || currentBox.IsKeyboardFocused()) return;

        currentBox.Text = $"{Math.Round(Timeline.GetVisualPlayhead(), 2)}";
    }

    /// <summary>Sets the loop start or end at the current playhead, or clears it when it is already there.</summary>
    private void SetLoop(bool start)
    {
        // Frame is in seconds; times FPS and rounded to 2 places, like the loop boxes show. This
        // is what makes the equality test used to clear the loop work.
        double frame = Math.Round(Timeline.Frame * FPS, 2);

        if (start)
            Timeline.LoopStart = Timeline.LoopStart == frame ? null : frame;
        else
            Timeline.LoopEnd = Timeline.LoopEnd == frame ? null : frame;
    }

    #endregion

    #region Drawing

    internal static Color RowColor(TimelineRow row)
    {
        bool selected = row.Kind switch
        {
            RowKind.Group => ModelEditor.Active.IsObjectSelected(row.Owner),
            RowKind.Property => row.Parent?.Kind == RowKind.Group && ModelEditor.Active.IsObjectSelected(row.Parent!.Owner),
            _ => false
        };

        return row.Kind switch
        {
            RowKind.Overview => new Color(58, 82, 92),
            RowKind.Group => selected ? new Color(70, 100, 112) : new Color(46, 64, 74),
            _ => selected ? new Color(40, 49, 60) : new Color(30, 36, 44)
        };
    }

    private int firstVisibleRow => Math.Max(0, (int)(ScrollOffset / ROW_HEIGHT));

    /// <summary>A key's position on screen, for the keyframe overlay.</summary>
    public Vector2F KeyScreenPosition(TimelineRow row, double time)
        => keysPanel.GetGlobalPosition() + new Vector2F((float)FrameToX(time * FPS), Rows.IndexOf(row) * ROW_HEIGHT - ScrollOffset + ROW_HEIGHT / 2f);

    /// <summary>A names row label's position on screen.</summary>
    public Vector2F NameScreenPosition(TimelineRow row, float x)
        => names.GetGlobalPosition() + new Vector2F(x, Rows.IndexOf(row) * ROW_HEIGHT - ScrollOffset + ROW_HEIGHT / 2f);

    private void PaintKeys(float width, float height)
    {
        var animation = ModelEditor.Active.File.ActiveAnimation;
        var rows = Rows.Shown;
        Rows.ComputeMarks();

        if (animation == null)
            return;

        // The animation's end, where its duration stops.
        float loopX = (float)FrameToX(animation.CalculateMaxTime() * FPS);
        int step = CalcXMajorDivisions();

        for (int i = firstVisibleRow; i < rows.Count; i++)
        {
            // Rows are laid out in content space; subtracting the scroll gives the panel Y.
            float y = i * ROW_HEIGHT - ScrollOffset;
            // Rows below the panel are not drawn.
            if (y > height) break;

            var row = rows[i];
            var rowColor = RowColor(row);
            Graphics2D.SetDrawColor(ref rowColor);
            Graphics2D.DrawRectangle(0, y, width, ROW_HEIGHT);

            // Past the end is not part of the animation, so it is tinted.
            if (loopX < width)
            {
                Graphics2D.SetDrawColor(0, 0, 0, 80);
                Graphics2D.DrawRectangle(Math.Max(0, loopX), y, width - Math.Max(0, loopX), ROW_HEIGHT);
            }

            // The vertical divisions run down every row, matching the ruler above.
            Graphics2D.SetDrawColor(0, 0, 0, 50);
            // The first division is snapped down to a multiple of step, so the lines line up with
            // the ruler when panned, and never start before frame 0.
            double first = Math.Max(0, Math.Floor(XToFrameExact(0) / step) * step);

            for (double frame = first; ; frame += step)
            {
                float x = (float)FrameToX(frame);
                if (x > width) break;

                Graphics2D.DrawLine(x, y, x, y + ROW_HEIGHT);
            }

            Graphics2D.SetDrawColor(0, 0, 0, 120);
            Graphics2D.DrawLine(0, y + ROW_HEIGHT - 1, width, y + ROW_HEIGHT - 1);

            if (row.Kind == RowKind.Property)
                PaintLines(row, y, width);

            foreach (var mark in row.Marks)
                PaintMark(mark, y, width);
        }

        if (box is { } b)
        {
            float x1 = (float)FrameToX(b.X);
            float x2 = (float)FrameToX(b.X + b.W);
            var rect = RectangleF.XYWH(Math.Min(x1, x2), b.Y - ScrollOffset, Math.Abs(x2 - x1), b.H);

            Graphics2D.SetDrawColor(120, 170, 255, 40);
            Graphics2D.DrawRectangle(rect);
            Graphics2D.SetDrawColor(150, 190, 255);
            Graphics2D.DrawRectangleOutline(rect, 1f);
        }

        // Where a dragged group name will land.
        if (dropIndex >= 0)
        {
            var drop = FrameMarkerColor;
            Graphics2D.SetDrawColor(ref drop);
            Graphics2D.DrawRectangle(0, dropIndex * ROW_HEIGHT - ScrollOffset - 1, width, 2);
        }
    }

    private void PaintMark(KeyMark mark, float y, float width)
    {
        float x = (float)FrameToX(mark.Time * FPS);
        // A key half off either edge is still drawn, so it is clipped and not dropped.
        if (x < -KEY_WIDTH || x > width + KEY_WIDTH) return;

        var rect = RectangleF.XYWH(x - KEY_WIDTH / 2, y + 4, KEY_WIDTH, ROW_HEIGHT - 8);

        var fill = mark.Selected ? mark.Color.Adjust(saturation: -0.3f, luminance: 0.4f) : mark.Color;
        Graphics2D.SetDrawColor(ref fill);
        Graphics2D.DrawRectangle(rect);

        if (mark.Selected)
        {
            Graphics2D.SetDrawColor(255, 255, 255);
            Graphics2D.DrawRectangleOutline(RectangleF.XYWH(rect.X - 1, rect.Y - 1, rect.W + 2, rect.H + 2), 2f);
        }
        else
        {
            Graphics2D.SetDrawColor(10, 10, 10);
            Graphics2D.DrawRectangleOutline(rect, 1f);
        }
    }

    private void PaintLines(TimelineRow row, float y, float width)
    {
        // Only the first curve sets the key times; the others are checked only to find equal
        // values.
        var curve = row.Curves[0];
        var color = row.Timeline.Color;

        Graphics2D.SetDrawColor((int)color.R, (int)color.G, (int)color.B, 170);

        float axisY = y + ROW_HEIGHT / 2;

        for (int i = 0; i + 1 < curve.Count; i++)
        {
            // The line stops at the first key that is not a float key.
            if (curve.KeyAt(i) is not KeyframeRef<float> a)
                break;

            float x1 = (float)FrameToX(a.Time * FPS) + KEY_WIDTH / 2;
            float x2 = (float)FrameToX(curve.KeyAt(i + 1).GetTime() * FPS) - KEY_WIDTH / 2;

            // Segments left of the view are skipped, and the loop ends at the first one starting
            // past the right side.
            if (x2 < 0) continue;
            // Keys closer than a key width leave no room between them, so nothing is drawn.
            if (x2 <= x1) continue;
            if (x1 > width) break;

            // Nothing is drawn between keys that hold the same value.
            if (SameValue(row.Curves, i)) continue;

            switch (a.Interpolation)
            {
                case KeyframeInterpolation.Constant:
                    Graphics2D.DrawDottedLine(new(x1, axisY), new(x2, axisY));
                    break;

                case KeyframeInterpolation.Linear:
                    Graphics2D.DrawLine(x1, axisY, x2, axisY);
                    break;

                default:
                {
                    // An eased slope between the two keys.
                    float dx = x2 - x1;
                    Graphics2D.DrawCubicBezier(new(x1, axisY + 4), new(x1 + dx * 0.4f, axisY + 4), new(x1 + dx * 0.6f, axisY - 4), new(x2, axisY - 4));
                    break;
                }
            }
        }
    }

    private static bool SameValue(IFCurve[] curves, int i)
    {
        foreach (var curve in curves)
        {
            // Every curve must hold the same value over the span. A curve with fewer keys counts
            // as changing.
            if (i + 1 >= curve.Count || curve.KeyAt(i) is not KeyframeRef<float> here) return false;
            if (curve.KeyAt(i + 1) is not KeyframeRef<float> next || here.Value != next.Value) return false;
        }

        return true;
    }

    /// <summary>Keys, the animation end and the loop over the ruler strip.</summary>
    protected override void PaintTimeOverlay(float width, float height)
    {
        var animation = ModelEditor.Active.File.ActiveAnimation;
        if (animation == null || Rows.Shown.Count == 0) return;

        PaintRulerKeys(this, Rows.Shown[0].Marks, animation, width, height);
        PaintLoop(height);
    }

    /// <summary>The keys and the animation end, against the ruler strip or one drawn on its own.</summary>
    internal static void PaintRulerKeys(BaseTimelineView view, IEnumerable<KeyMark> marks,
        EditorAnimation animation, float width, float height)
    {
        // The keys are diamonds in the Dope Sheet's orange.
        var endColor = END_COLOR;
        Graphics2D.SetDrawColor(ref endColor);

        foreach (var mark in marks)
        {
            float x = (float)view.FrameToX(mark.Time * FPS);
            if (x < 0 || x > width) continue;

            float cy = height - 7, r = 4;
            Graphics2D.DrawTriangle(new(x, cy - r), new(x - r, cy), new(x + r, cy));
            Graphics2D.DrawTriangle(new(x - r, cy), new(x, cy + r), new(x + r, cy));
        }

        // The animation's end, where its duration stops.
        float loopX = (float)view.FrameToX(animation.CalculateMaxTime() * FPS);
        if (loopX >= 0 && loopX <= width)
            Graphics2D.DrawLine(loopX, height / 2f, loopX, height);
    }

    protected override void PaintPanelOverlay(float width, float height)
    {
        var animation = ModelEditor.Active.File.ActiveAnimation;
        if (animation == null) return;

        // The animation's end, where its duration stops.
        float loopX = (float)FrameToX(animation.CalculateMaxTime() * FPS);
        var endColor = END_COLOR;
        Graphics2D.SetDrawColor(ref endColor);
        Graphics2D.DrawLine(loopX, 0, loopX, height);

        PaintLoop(height);
    }

    private void PaintLoop(float height)
    {
        Graphics2D.SetDrawColor(80, 220, 80);

        foreach (double? loopFrame in new[] { Timeline.LoopStart, Timeline.LoopEnd })
        {
            if (loopFrame is not { } frame) continue;

            float x = (float)FrameToX(frame);
            Graphics2D.DrawLine(x, 0, x, height);
        }
    }

    #endregion

    protected override void OnThink()
    {
        base.OnThink();
        // Rows refresh every frame before drawing and input, so marks made stale by events are
        // rebuilt first.
        Rows.Refresh();

        // The view only follows during playback; a stopped playhead leaves the view where the user
        // put it.
        if (FollowPlayhead && Timeline.PlayDirection != 0 && keysPanel != null)
        {
            float playheadX = (float)FrameToX(Timeline.Frame * FPS);
            float width = keysPanel.GetRenderBounds().W;

            if (playheadX < 0 || playheadX > width)
                FrameOffset += playheadX - width * 0.1f;
        }
    }

    #region Input

    private enum DragMode { None, Pending, Keys, Box, Scale, Pan }

    private TimelineRow RowAt(float y)
    {
        var rows = Rows.Shown;
        int index = (int)Math.Floor((y + ScrollOffset) / ROW_HEIGHT);
        // Above the first row or below the last, this returns null.
        return index < 0 || index >= rows.Count ? null : rows[index];
    }

    private KeyMark? MarkAt(TimelineRow row, float x)
    {
        KeyMark? best = null;
        float bestDist = KEY_HIT;

        foreach (var mark in row.Marks)
        {
            // The closest key within KEY_HIT pixels wins, so nearby keys pick the one nearest the
            // mouse.
            float dist = Math.Abs((float)FrameToX(mark.Time * FPS) - x);
            if (dist > bestDist) continue;

            bestDist = dist;
            best = mark;
        }

        return best;
    }

    /// <summary>True when the mouse is over a side of the selection box, dragging it resizes the keys.</summary>
    private bool OnBoxEdge(Vector2F pos, out bool right)
    {
        right = false;

        if (box is not { } b) return false;

        float y = pos.Y + ScrollOffset;
        // The box is only grabbed within its own rows.
        if (y < b.Y || y > b.Y + b.H) return false;

        float left = (float)FrameToX(b.X);
        float right2 = (float)FrameToX(b.X + b.W);

        // The right edge is tested first, so on a narrow box where both edges are in reach, the
        // right one is grabbed.
        if (Math.Abs(pos.X - right2) <= KEY_HIT) { right = true; return true; }
        return Math.Abs(pos.X - left) <= KEY_HIT;
    }

    private double FrameAt(float x, bool snap) => snap ? XToFrame(x) : XToFrameExact(x);

    /// <summary>A click or drag in the Dope Sheet focuses it, which takes copy and paste off the curve editor.</summary>
    private void Focus()
    {
        Focused = true;
        ModelEditor.Active.Graph.Focused = false;
    }

    private DragMode mode;
    private Vector2F pressPos;
    private bool pressCtrl, pressShift, pressAlt, pressOnKey, dragged;
    private TimelineRow pressRow;
    private double pressTime;
    private double lastMoveTime;
    private Vector2F lastMouse;
    private RectangleF? box;
    private double boxStartFrame;
    private float boxStartY;
    private List<KeyEdit.Key> moving = [];
    private bool scaleRight;
    private double scaleFixed, scaleEdge;
    private KeyEdit edit;
    private double lastClickTime = -1;
    private (TimelineRow Row, double Time)? lastClick;
    private int dropIndex = -1;

    private bool KeysPress(ButtonCode button, Vector2F pos, FrameState state)
    {
        Focus();
        // Marks are rebuilt before hit-testing, so the press is tested against the current keys,
        // not last frame's.
        Rows.ComputeMarks();

        pressPos = lastMouse = pos;
        dragged = false;
        // The press counts as movement, so a box released without moving after the press is not
        // kept.
        lastMoveTime = EngineCore.Level.Realtime;

        if (button == ButtonCode.MOUSE_RIGHT)
        {
            mode = DragMode.Pan;
            return true;
        }

        if (button != ButtonCode.MOUSE_LEFT)
            return true;

        pressCtrl = state.Keyboard.ControlDown;
        pressShift = state.Keyboard.ShiftDown;
        pressAlt = state.Keyboard.AltDown;

        pressRow = RowAt(pos.Y);
        var mark = pressRow != null ? MarkAt(pressRow, pos.X) : null;
        pressOnKey = mark.HasValue;
        pressTime = mark?.Time ?? 0;

        mode = DragMode.Pending;

        // Grabbing a side of the selection box scales the selected keys, it wins over starting a new selection box.
        if (OnBoxEdge(pos, out scaleRight) && ModelEditor.Active.KeyframesSelected)
        {
            var b = box!.Value;
            // The edge opposite the one grabbed stays fixed. Both values are in frames, the same
            // units as the box.
            scaleFixed = scaleRight ? b.X : b.X + b.W;
            scaleEdge = scaleRight ? b.X + b.W : b.X;
            mode = DragMode.Scale;
            return true;
        }

        // Pressing an unselected key selects it, pressing a selected one keeps the selection so dragging moves all
        // of them. Ctrl alone leaves the selection to the release, which toggles the key.
        if (pressOnKey && (!pressCtrl || pressShift) && !mark!.Value.Selected)
            ModelEditor.Active.SelectKeyframes(Rows.KeysAt(pressRow, pressTime).ToList(), false);

        return true;
    }

    private bool KeysDrag(Vector2F pos, FrameState state)
    {
        if (pos != lastMouse)
        {
            lastMouse = pos;
            lastMoveTime = EngineCore.Level.Realtime;
        }

        // Snap to whole frames unless shift is held.
        bool snap = !state.Keyboard.ShiftDown;

        switch (mode)
        {
            case DragMode.Pan:
                var delta = state.Mouse.MouseDelta;
                // Panning moves by the raw pixel delta, so the grid follows the mouse one to one.
                FrameOffset -= delta.X;
                ScrollOffset -= delta.Y;
                return true;

            case DragMode.Pending:
                // Movement shorter than DRAG_START pixels stays a click, so a shaky click does not
                // nudge keys.
                if ((pos - pressPos).Length < DRAG_START) return true;

                dragged = true;
                // Ctrl alone never drags keys; it starts a box that adds to the selection. Ctrl
                // with shift drags copies.
                if (pressOnKey && (!pressCtrl || pressShift))
                    BeginKeyDrag(pressCtrl && pressShift);
                else
                {
                    mode = DragMode.Box;
                    // The box start is taken from the press point, not from where the threshold
                    // was crossed, so the box covers everything from the press.
                    boxStartFrame = FrameAt(pressPos.X, snap);
                    // Box Y values are in content space (scroll included), so the box stays on its
                    // rows while scrolling.
                    boxStartY = pressPos.Y + ScrollOffset;
                }

                // The same event is handled again in the new mode, so the first movement past the
                // threshold already moves the keys or sizes the box.
                return KeysDrag(pos, state);

            case DragMode.Keys:
                UpdateKeyDrag(pos.X, snap);
                return true;

            case DragMode.Box:
                double endFrame = FrameAt(pos.X, snap);
                // The box cannot reach past the last row or above the first.
                float endY = Math.Clamp(pos.Y + ScrollOffset, 0f, Rows.Shown.Count * ROW_HEIGHT);

                box = RectangleF.XYWH(
                    (float)Math.Min(boxStartFrame, endFrame), (float)Math.Min(boxStartY, endY),
                    (float)Math.Abs(endFrame - boxStartFrame), Math.Abs(endY - boxStartY));
                return true;

            case DragMode.Scale:
                if (!dragged)
                {
                    // Scaling starts at a quarter of the usual threshold, because the grab point
                    // is already exact.
                    if ((pos - pressPos).Length < DRAG_START / 4f) return true;

                    dragged = true;
                    BeginScale();
                }

                UpdateScale(FrameAt(pos.X, snap), snap);
                return true;

            default:
                return true;
        }
    }

    private bool KeysRelease(ButtonCode button, Vector2F pos, FrameState state)
    {
        // The mode is cleared before it is handled, so a handler that fails or returns early still
        // leaves no drag pending.
        var wasDragging = mode;
        mode = DragMode.None;

        switch (wasDragging)
        {
            case DragMode.Keys:
            case DragMode.Scale:
                if (edit != null)
                {
                    // Overlaps are resolved only on release, so keys can pass through each other
                    // while dragging without being merged early.
                    edit.ResolveOverlaps(moving);
                    // Only keys that still exist after overlaps are resolved are reselected; a key
                    // merged into another is left out.
                    AnimationRows.Select(moving.Where(k => edit.Find(k.Primary) != null), false);
                }

                edit = null;
                // A fresh list on every release, so the next drag never sees keys from the last
                // edit.
                moving = [];
                // Key times changed, so the marks are rebuilt from the animation on the next
                // refresh.
                Rows.MarkDirty();
                break;

            case DragMode.Box:
                SelectInBox(pressCtrl);

                // The box stays only when the mouse rested before the release, so its sides can then be dragged
                // to scale the keys. A release while still moving clears it.
                if (EngineCore.Level.Realtime - lastMoveTime < BOX_KEEP_PAUSE)
                    box = null;

                break;

            case DragMode.Pending:
                Click(pos, state);
                break;
        }

        return true;
    }

    private static bool SameRow(TimelineRow first, TimelineRow second)
        => first.Kind == second.Kind && first.Owner == second.Owner && first.Timeline == second.Timeline;

    private void Click(Vector2F pos, FrameState state)
    {
        double now = EngineCore.Level.Realtime;

        // A click selects the key, ctrl-click toggles it, and a double-click on a key deletes it.
        // A click lands on the key it was pressed over, so test the press, not the release position.
        if (pressOnKey && pressRow != null)
        {
            var hit = Rows.KeysAt(pressRow, pressTime).ToList();

            // A double-click is only two clicks on the same key of an equal row within
            // DOUBLE_CLICK seconds. Rows are compared by kind, owner and timeline, since rows can
            // be rebuilt between the clicks.
            bool double_ = lastClick is var last && last is { } l && SameRow(l.Row, pressRow)
                && Math.Abs(l.Time - pressTime) <= 1e-5 && now - lastClickTime < DOUBLE_CLICK;

            // A double-click clears the last click, so a third quick click starts a new pair and
            // does not delete again.
            lastClick = double_ ? null : (pressRow, pressTime);
            lastClickTime = now;

            if (double_)
            {
                // A double-click deletes the keys under it.
                ModelEditor.Active.SelectKeyframes(hit, false);

                Rows.DeleteSelected();
                return;
            }

            if (pressCtrl)
            {
                if (hit.All(ModelEditor.Active.IsKeyframeSelected))
                    ModelEditor.Active.UnselectKeyframes(hit);
                else
                    ModelEditor.Active.SelectKeyframes(hit, true);
            }
            else
            {
                ModelEditor.Active.SelectKeyframes(hit, false);
                // Key times are in seconds; the timeline frame is times FPS.
                Timeline.SetFrame(pressTime * FPS);
            }

            // While locked, clicking a key selects its bone, so the viewport and panel show what the key animates.
            if (Rows.Locked && pressRow.Kind == RowKind.Property && pressRow.Owner != null)
                ModelEditor.Active.SelectObject(pressRow.Owner);
        }
        else
        {
            lastClick = null;
            box = null;

            if (!pressCtrl) ModelEditor.Active.UnselectAllKeyframes();
            // A click on empty space moves the playhead there, snapped to a whole frame unless
            // shift is held.
            Timeline.SetFrame(FrameAt(pos.X, !state.Keyboard.ShiftDown));
        }
    }

    private void SelectInBox(bool additive)
    {
        if (box is not { } b) return;

        var rows = Rows.Shown;
        var keys = new List<IKeyframe>();

        for (int i = 0; i < rows.Count; i++)
        {
            float y = i * ROW_HEIGHT;
            // A row counts when any part of it overlaps the box vertically.
            if (y + ROW_HEIGHT < b.Y || y > b.Y + b.H) continue;

            foreach (var mark in rows[i].Marks)
            {
                double frame = mark.Time * FPS;
                // The small tolerance keeps a key sitting exactly on a snapped box edge inside the
                // box, despite float rounding.
                if (frame < b.X - 1e-5 || frame > b.X + b.W + 1e-5) continue;

                keys.AddRange(Rows.KeysAt(rows[i], mark.Time));
            }
        }

        ModelEditor.Active.SelectKeyframes(keys, additive);
    }

    // Dragging keys moves the selected keys. With Shift on or alt held it also moves every later key on all rows,
    // and a ctrl-shift drag moves copies of the keys.
    private void BeginKeyDrag(bool duplicate)
    {
        var animation = ModelEditor.Active.File.ActiveAnimation;

        if (animation == null)
        {
            mode = DragMode.None;
            return;
        }

        mode = DragMode.Keys;

        // Alt works like the Shift toggle for one drag.
        bool shiftRows = ShiftKeys || pressAlt;
        List<EditorTimeline> timelines;

        if (shiftRows)
        {
            timelines = [];
            // Shifting later keys covers every property row, including hidden ones.
            foreach (var row in Rows.All)
                if (row.Kind == RowKind.Property)
                    timelines.Add(row.Timeline);
        }
        else
        {
            timelines = Rows.SelectedTimelines();
        }

        edit = new KeyEdit(animation, timelines);
        moving = [];

        foreach (var key in edit.Keys)
            if (AnimationRows.IsSelected(key))
                moving.Add(key);

        // Shift or alt moves the keys after the pressed one as well.
        if (shiftRows)
            moving.AddRange(edit.Keys.Where(k => k.OriginalTime > pressTime + 1e-5 && !moving.Contains(k)));

        if (duplicate)
        {
            // Ctrl-shift drags copies of the keys, leaving the originals in place, and selects the copies.
            var copies = new List<KeyEdit.Key>();

            foreach (var key in moving)
                copies.Add(edit.Duplicate(key));

            // Once copies are made, only the copies move; the originals keep their times.
            moving = copies;
            AnimationRows.Select(moving, false);
        }
    }

    private void UpdateKeyDrag(float x, bool snap)
    {
        if (edit == null) return;

        // Keys move by the offset of the pointer since the press, measured from the pressed key's
        // frame, not from the key's current position. Each drag update recomputes from the
        // original times, so rounding never piles up across mouse moves.
        double originFrame = pressTime * FPS;
        double frame = originFrame + XToFrameExact(x) - XToFrameExact(pressPos.X);
        if (snap) frame = Math.Round(frame);

        // One shared shift, so the selected keys keep the frames between them.
        double offset = (frame - originFrame) / FPS;
        foreach (var key in moving)
            edit.SetTime(key, key.OriginalTime + offset);

        edit.Finish();
    }

    // Box-scaling stretches the selected keys between the box edges, the other edge fixed, snapped to whole frames
    // unless shift is held.
    private void BeginScale()
    {
        var animation = ModelEditor.Active.File.ActiveAnimation;

        if (animation == null)
        {
            mode = DragMode.None;
            return;
        }

        edit = new KeyEdit(animation, Rows.SelectedTimelines());
        moving = [];

        foreach (var key in edit.Keys)
            if (AnimationRows.IsSelected(key))
                moving.Add(key);
    }

    private void UpdateScale(double edgeFrame, bool snap)
    {
        if (edit == null || box is not { } b) return;

        double range = scaleEdge - scaleFixed;

        // A box with zero width has no range to divide by, so the drag does nothing.
        if (Math.Abs(range) < 1e-9)
            return;

        // The factor is 1 at the press and 0 when the dragged edge reaches the fixed one,
        // collapsing every key onto the fixed frame.
        double factor = (edgeFrame - scaleFixed) / range;

        foreach (var key in moving)
        {
            // Each key keeps its original distance from the fixed edge, scaled by the factor. With
            // fixed 10, edge 20 and the mouse at 30, the factor is 2, and a key at frame 15 lands
            // on 20. A factor below zero mirrors the keys past the fixed edge.
            double frame = scaleFixed + (key.OriginalTime * FPS - scaleFixed) * factor;
            edit.SetTime(key, (snap ? Math.Round(frame) : frame) / FPS);
        }

        edit.Finish();

        // The selection box rides along with the scaled keys.
        double left = Math.Min(scaleFixed, edgeFrame), right = Math.Max(scaleFixed, edgeFrame);
        // The box is stored in frames, not pixels, so it stays on the keys when the view pans or
        // zooms.
        box = RectangleF.XYWH((float)left, b.Y, (float)(right - left), b.H);
    }

    #endregion

    #region Names

    private TimelineRow namePressRow;
    private Vector2F namePressPos;
    private bool nameDragging;

    internal static void PaintRowNames(AnimationRows rows, float scroll, float width, float height, float indent)
    {
        var all = rows.Shown;
        int first = Math.Max(0, (int)(scroll / ROW_HEIGHT));

        for (int i = first; i < all.Count; i++)
        {
            float y = i * ROW_HEIGHT - scroll;
            if (y > height) break;

            var row = all[i];

            var color = RowColor(row);
            Graphics2D.SetDrawColor(ref color);
            Graphics2D.DrawRectangle(0, y, width, ROW_HEIGHT);

            Graphics2D.SetDrawColor(0, 0, 0, 120);
            Graphics2D.DrawLine(0, y + ROW_HEIGHT - 1, width, y + ROW_HEIGHT - 1);

            float mid = y + ROW_HEIGHT / 2;
            float textX = indent + 8;

            switch (row.Kind)
            {
                case RowKind.Group:
                    // A minus when open, a plus when collapsed.
                    Graphics2D.SetDrawColor(220, 220, 220);
                    Graphics2D.DrawRectangle(indent + 5, mid - 1, 10, 2);
                    // The vertical bar turns the minus into a plus.
                    if (rows.IsCollapsed(row.Owner))
                        Graphics2D.DrawRectangle(indent + 9, mid - 5, 2, 10);

                    DrawIcon(row.Icon, indent + 22, mid);
                    textX = indent + 44;
                    break;

                case RowKind.Property:
                    bool grouped = row.Parent?.Kind == RowKind.Group;
                    DrawIcon(row.Icon, indent + (grouped ? 30 : 8), mid);
                    textX = indent + (grouped ? 52 : 30);
                    break;
            }

            Graphics2D.SetDrawColor(235, 235, 235);
            Graphics2D.DrawText(textX, mid, row.Name, "Noto Sans", 18, Anchor.MiddleLeft);
        }
    }

    private void PaintNames(float width, float height)
    {
        PaintRowNames(Rows, ScrollOffset, width, height, 0);

        if (dropIndex >= 0)
        {
            var drop = FrameMarkerColor;
            Graphics2D.SetDrawColor(ref drop);
            Graphics2D.DrawRectangle(0, dropIndex * ROW_HEIGHT - ScrollOffset - 1, width, 2);
        }
    }

    private static void DrawIcon(string icon, float x, float mid)
    {
        if (icon == null) return;

        Graphics2D.SetDrawColor(255, 255, 255);
        Graphics2D.SetTexture(CommonDependencies.textures.LoadTextureFromFile(icon));
        Graphics2D.DrawTexturedRectangle(new Vector2F(x, mid - 8), new Vector2F(16));
    }

    /// <summary>The row index a dragged group drops at, given the content position it hovers over.</summary>
    internal static int GroupDropIndex(AnimationRows rows, float contentY)
    {
        var all = rows.Shown;
        // The lowest index is 1, so a group never lands above the overview row. For example, a
        // content Y of 80 at 26 per row rounds to 3.
        int index = Math.Clamp((int)Math.Round(contentY / ROW_HEIGHT), 1, all.Count);

        // Never drop between a group and its own animated parameters.
        while (index < all.Count && all[index].Kind == RowKind.Property && all[index].Parent?.Kind == RowKind.Group)
            index++;

        return index;
    }

    /// <summary>Moves a group so it lands above the row it was dropped on.</summary>
    internal static void DropGroup(AnimationRows rows, TimelineRow row, int dropIndex)
    {
        var all = rows.Shown;

        // The drop index counts the overview row, the moved group slot is among the groups below it.
        int slot = 0;
        // The drop index counts shown rows; the slot counts only the groups above it.
        for (int i = 0; i < Math.Min(dropIndex, all.Count); i++)
            if (all[i].Kind == RowKind.Group && all[i] != row)
                slot++;

        rows.MoveGroup(row.Owner!, slot);
    }

    /// <summary>Selects what a key row shows, the group's object or the bone with the tool to move it.</summary>
    internal static void ClickRowName(TimelineRow row, bool ctrl)
    {
        switch (row.Kind)
        {
            case RowKind.Overview:
                ModelEditor.Active.SelectObject(row.Owner);
                break;

            case RowKind.Group:
            case RowKind.Property:
                // Rows with no owner do nothing when clicked.
                if (row.Owner == null) return;

                // Ctrl toggles the bone in and out of the selection, so a whole set is picked by clicking each name.
                if (ctrl && ModelEditor.Active.IsObjectSelected(row.Owner))
                    ModelEditor.Active.UnselectObject(row.Owner);
                else
                    ModelEditor.Active.SelectObject(row.Owner, ctrl);

                // The tool follows the property row that was clicked. Group rows have no property,
                // so the tool stays as it was.
                EditorDefaultOperator? tool = row.Property switch
                {
                    KeyframeProperty.Bone_Rotation => EditorDefaultOperator.RotateSelection,
                    KeyframeProperty.Bone_Translation => EditorDefaultOperator.TranslateSelection,
                    KeyframeProperty.Bone_Scale => EditorDefaultOperator.ScaleSelection,
                    KeyframeProperty.Bone_Shear => EditorDefaultOperator.ShearSelection,
                    _ => null
                };

                if (tool is { } op)
                    ModelEditor.Active.Editor.SetEditorOperator(op);
                break;
        }
    }

    private bool NamesPress(ButtonCode button, Vector2F pos)
    {
        Focus();

        namePressRow = RowAt(pos.Y);
        namePressPos = pos;
        nameDragging = false;

        if (namePressRow == null) return true;

        // A group collapses or expands from its expander, or from a right click anywhere on it.
        if (namePressRow.Kind == RowKind.Group && (button == ButtonCode.MOUSE_RIGHT || pos.X < 20f))
        {
            Rows.ToggleCollapsed(namePressRow.Owner);
            namePressRow = null;
        }

        return true;
    }

    /// <summary>Insertion index for a group being dragged, just above the row it hovers over.</summary>
    private bool NamesDrag(Vector2F pos)
    {
        // Only group rows can be dragged; a press on other rows or on the expander sets no drag.
        if (namePressRow?.Kind != RowKind.Group) return true;

        // Only vertical movement counts here, since groups can only be reordered up and down.
        if (!nameDragging && Math.Abs(pos.Y - namePressPos.Y) < DRAG_START) return true;

        nameDragging = true;
        dropIndex = GroupDropIndex(Rows, pos.Y + ScrollOffset);

        return true;
    }

    /// <summary>Selects what a clicked row shows, or moves a dragged group to the drop.</summary>
    private bool NamesRelease(ButtonCode button, Vector2F pos, FrameState state)
    {
        var row = namePressRow;
        namePressRow = null;

        // A release after dragging a group always drops it; the click action is skipped.
        if (nameDragging && row != null)
        {
            DropGroup(Rows, row, dropIndex);
            // The drop marker is cleared, so it is drawn no more in either panel.
            dropIndex = -1;
            nameDragging = false;
            return true;
        }

        if (row != null && button == ButtonCode.MOUSE_LEFT)
            ClickRowName(row, state.Keyboard.ControlDown);

        return true;
    }

    #endregion
}

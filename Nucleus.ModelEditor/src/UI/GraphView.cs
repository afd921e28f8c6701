/*
 * Draws the float curves of the chosen animation lines against time and value, and edits their
 * keys and Bezier handles with the mouse. Two nested panels pass their paint and mouse events to
 * the owner. The curve panel handles selection, box select, key and handle drags, time scaling,
 * panning and zooming. The names panel lists rows with visibility dots and lets groups be
 * reordered. The shown curves are rebuilt only when the shared AnimationRows Version or the local
 * visibility counter changes, which is why readers go through the Curves property. A press sets
 * the mode to Pending; moving far enough picks the real drag mode, and a release either commits
 * the drag or is handled as a click.
 */
using System.Numerics;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Core.Events;
using Nucleus.Extensions;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor.UI;

/// <summary>
/// The value axis puts ValueCenter at the vertical middle of the curve panel and uses ValueZoom
/// pixels per unit, with larger values drawn higher. The time axis uses the base class frame
/// mapping through FrameToX, XToFrame and XToFrameExact.
/// </summary>
public class GraphView : BaseTimelineView
{
	/// <summary>
	/// One drawn curve: the row it comes from, the float curve found at Index in that row's Curves
	/// array, and its draw colour. Instances are created only by RefreshCurves.
	/// </summary>
	public class GraphCurve
	{
		public required TimelineRow Row;
		public required FCurve<float> Curve;
		public required int Index;
		public required Color Color;
	}

	/// <summary>
	/// Side is 0 for a key, -1 for its left handle and +1 for its right handle, as HitTest builds
	/// it. Handle code reads Side &gt; 0 as the right side.
	/// </summary>
	public readonly record struct Hit(GraphCurve Curve, KeyframeRef<float> Key, int Side);

	/// <summary>
	/// Pending lasts from the press until the pointer moves DRAG_START pixels or the button is
	/// released. CurveDrag then chooses Keys, Handle, Box, Pan or ZoomAxes. Scale is different: it
	/// is chosen at press time, when the press lands on an edge of the box.
	/// </summary>
	private enum DragMode
	{
		None,
		Pending,
		Keys,
		Handle,
		Box,
		Scale,
		Pan,
		ZoomAxes,
	}

	private class CurvePanel(GraphView owner) : Panel(owner)
	{
		public override void Paint(float width, float height) { owner.PaintCurves(width, height); }
		protected override bool MouseClick(FrameState state, Common.Input.ButtonCode button) { return owner.CurvePress(button, GetMousePos(), state); }
		protected override bool MouseDrag(Element self, FrameState state, Vector2F delta) { return owner.CurveDrag(GetMousePos(), state); }
		protected override bool MouseRelease(Element self, FrameState state, Common.Input.ButtonCode button) { return owner.CurveRelease(button, GetMousePos(), state); }

		/// <summary>
		/// One scroll step multiplies both the time zoom and ValueZoom by 1.15, and a step of -1
		/// divides them by 1.15, so both axes zoom together around the pointer.
		/// </summary>
		protected override bool MouseScroll(Element self, FrameState state, Vector2F delta)
		{
			Vector2F pos = GetMousePos();
			double factor = Math.Pow(1.15, delta.Y);

			// The value under the pointer is read before the zoom changes. ValueCenter is then
			// solved from YToValue so that the same value stays under the pointer at the new
			// ValueZoom.
			double valueUnderCursor = owner.YToValue(pos.Y);
			owner.ZoomAround(owner.Zoom * factor, pos.X);
			owner.ValueZoom *= factor;
			owner.ValueCenter = valueUnderCursor - (owner.curveHeight / 2f - pos.Y) / owner.ValueZoom;
			return true;
		}
	}

	/// <summary>
	/// Sits inside the base class ButtonsAndNames panel and passes its painting and mouse input to
	/// the owner's Names methods.
	/// </summary>
	private class NamesPanel(GraphView owner, Panel parent) : Panel(parent)
	{
		public override void Paint(float width, float height) { owner.PaintNames(width, height); }
		protected override bool MouseClick(FrameState state, Common.Input.ButtonCode button) { return owner.NamesPress(button, GetMousePos(), state); }
		protected override bool MouseDrag(Element self, FrameState state, Vector2F delta) { return owner.NamesDrag(GetMousePos()); }
		protected override bool MouseRelease(Element self, FrameState state, Common.Input.ButtonCode button) { return owner.NamesRelease(button, GetMousePos(), state); }
		/// <summary>
		/// Each scroll step moves the row list by two row heights, which is 52 pixels.
		/// </summary>
		protected override bool MouseScroll(Element self, FrameState state, Vector2F delta) { owner.ScrollOffset -= delta.Y * ROW_HEIGHT * 2; return true; }
	}

	private const float ROW_HEIGHT = 26f;
	private const float KEY_SIZE = 7f;
	/// <summary>
	/// HIT is the half-width, in pixels, of the square around a key, handle or box edge that counts
	/// as under the pointer.
	/// </summary>
	private const float HIT = 6f;
	private const float HANDLE_RADIUS = 4f;
	/// <summary>
	/// DRAG_START is the distance in pixels a press must travel before it becomes a drag. AXIS_SNAP
	/// is the distance within which a key drag keeps that axis unchanged.
	/// </summary>
	private const float DRAG_START = 4f;
	private const float AXIS_SNAP = 8f;
	/// <summary>
	/// DOT_SPACE is the width of the visibility dot column on the right of the names panel.
	/// </summary>
	private const float DOT_SPACE = 28f;
	/// <summary>
	/// Both times are in seconds of EngineCore.Level.Realtime.
	/// </summary>
	private const double DOUBLE_CLICK = 0.3;
	private const double BOX_KEEP_PAUSE = 0.25;
	/// <summary>
	/// With this many groups or fewer, every line starts out shown. With more groups, only the
	/// first group's lines are shown.
	/// </summary>
	private const int AUTO_VISIBLE_GROUPS = 3;

	private readonly NamesPanel names;
	private readonly CurvePanel curvePanel;
	/// <summary>
	/// The timelines whose curves are drawn. Every change to this set increments visibilityVersion
	/// so the cached curves get rebuilt.
	/// </summary>
	private readonly HashSet<EditorTimeline> visible = [];
	/// <summary>
	/// Each entry is a key reference plus true for its right handle or false for its left handle.
	/// This selection is kept apart from the keyframe selection held by ModelEditor.
	/// </summary>
	private readonly HashSet<(KeyframeRef<float>, bool)> selectedHandles = [];
	private readonly List<GraphCurve> curves = [];
	/// <summary>
	/// Holds the same FCurves as curves, so BeginKeyDrag can quickly check whether a key's curve is
	/// shown.
	/// </summary>
	private readonly HashSet<IFCurve> visibleCurves = [];
	/// <summary>
	/// The Rows.Version and visibilityVersion the cache was built for. Starting at -1 forces the
	/// first build.
	/// </summary>
	private int curvesVersion = -1;
	private int curvesVisibility = -1;
	private int visibilityVersion;

	/// <summary>
	/// The animation, lock state and property list that UpdateAutoVisibility last acted on.
	/// </summary>
	private readonly List<EditorTimeline> autoKey = [];
	private EditorAnimation? autoAnimation;
	private bool autoLocked;
	private double autoMin;
	private double autoMax;
	/// <summary>
	/// The visibilityVersion that DoAutoFrame last fitted. Setting it to -1 forces the next think
	/// to refit.
	/// </summary>
	private int autoFramedVisibility = -1;

	private Hit? hovered;

	private DragMode mode = DragMode.None;
	private Vector2F pressPos;
	private Vector2F lastMouse;
	private bool pressCtrl;
	private bool pressShift;
	private bool pressAlt;
	private bool rightPress;
	private Hit? pressHit;
	/// <summary>
	/// Realtime of the last pointer movement. The box release compares against it to decide whether
	/// the box is kept.
	/// </summary>
	private double lastMoveTime;
	/// <summary>
	/// Set while a key drag is held on an axis, and read while painting the snap guides.
	/// </summary>
	private bool snappedTime;
	private bool snappedValue;

	/// <summary>
	/// Stored in frames horizontally and in values vertically, not in pixels, so the box follows
	/// pans and zooms.
	/// </summary>
	private RectangleF? box;
	private double boxStartFrame;
	private double boxStartValue;

	/// <summary>
	/// The frame of the box edge that stays fixed and the frame of the edge being dragged, both
	/// recorded at press time.
	/// </summary>
	private double scaleFixed;
	private double scaleEdge;
	/// <summary>
	/// A KeyEdit that stays open for the whole of a key or scale drag. moving holds the keys it
	/// repositions.
	/// </summary>
	private KeyEdit? edit;
	private List<KeyEdit.Key> moving = [];

	/// <summary>
	/// For each moving key: a shown float curve index and its value at drag start. Each frame's
	/// value offset is applied from that start value, so offsets do not pile up.
	/// </summary>
	private readonly List<(KeyEdit.Key Key, int Index, float StartValue)> valueTargets = [];

	/// <summary>
	/// The handle as it was at press time; handleSeparate is true when that handle was Free.
	/// </summary>
	private KeyframeHandle<float> handleStart;
	private bool handleSeparate;

	/// <summary>
	/// The last clicked key, used for double-click detection. It is cleared after a double click so
	/// a third click starts fresh.
	/// </summary>
	private KeyframeRef<float>? lastClick;
	private double lastClickTime = -1;
	private bool pressWasSelected;
	private double panStartOffset;

	private double panStartValue;
	/// <summary>
	/// zoomStartX is the frame and zoomStartY the value under the press point; the ZoomAxes drag
	/// keeps both pinned to it.
	/// </summary>
	private double zoomStartTime;
	private double zoomStartValue;
	private double zoomStartX;

	private double zoomStartY;
	private TimelineRow? namePressRow;
	private Vector2F namePressPos;
	private bool nameDragging;
	/// <summary>
	/// -1 means no group drop marker is drawn.
	/// </summary>
	private int dropIndex = -1;

	public override string Name => "Graph Editor";
	public override bool LockDragDirection => false;

	/// <summary>Whether this page, rather than the Dopesheet, has the focus.</summary>
	public bool Focused { get; set; }

	public double ValueCenter { get; set; }

	/// <summary>
	/// Refreshes before returning, so callers always get curves that match the current rows and
	/// visibility.
	/// </summary>
	public IReadOnlyList<GraphCurve> Curves
	{
		get
		{
			RefreshCurves();
			return curves;
		}
	}

	public IReadOnlyCollection<EditorTimeline> Visible => visible;

	public IReadOnlyCollection<(KeyframeRef<float>, bool)> SelectedHandles => selectedHandles;

	private static TimelineManager Timeline => ModelEditor.Active.File.Timeline;

	private static double FPS => Timeline.GetReferenceFPS();

	public AnimationRows Rows { get; } = new AnimationRows { HideOtherRowsOnSelection = false };

	public bool AutoFrame { get; set; } = true;

	public double ValueZoom { get; set; } = 1;

	public GraphView(Element parent) : base(parent)
	{
		curvePanel = new CurvePanel(this) { Dock = Dock.Fill, DockMargin = RectangleF.Zero };
		curvePanel.SetPaintBackgroundEnabled(false);
		curvePanel.SetPaintBorderEnabled(false);
		names = new NamesPanel(this, ButtonsAndNames) { Dock = Dock.Fill, DockMargin = RectangleF.Zero };
		names.SetPaintBackgroundEnabled(false);
		names.SetPaintBorderEnabled(false);
		BuildToolbar();
		KeyframeOverlay.MoveToFront(); // Over the two floating panels

		// Adding or removing a key anywhere in the file marks the shared rows dirty.
		ModelEditor.Active.File.KeyframeCreated += delegate { Rows.MarkDirty(); };
		ModelEditor.Active.File.KeyframeRemoved += delegate { Rows.MarkDirty(); };
	}

	public override void CreateChannels()
	{
		Rows.MarkDirty();
		// Forgets the last click so a double click cannot pair clicks from before and after the
		// rows were rebuilt.
		lastClick = null;
	}

	protected override float MaxScrollOffset
	{
		get
		{
			// names is assigned in the constructor, so the null check covers any read that happens
			// earlier. The limit is the total rows' height minus the panel height plus one spare
			// row: for 10 rows and a 200 pixel panel, 260 - 200 + 26 = 86.
			float panel = names?.GetRenderBounds().H ?? 0;
			return Math.Max(0, Rows.Shown.Count * ROW_HEIGHT - panel + ROW_HEIGHT);
		}
	}

	protected override double ZoomLimit => 20000;

	/// <summary>
	/// Both sizes are 0 until the curve panel exists. FrameCurves and DoAutoFrame stop early at a
	/// height of 0.
	/// </summary>
	private float curveHeight => curvePanel?.GetRenderBounds().H ?? 0;

	private float curveWidth => curvePanel?.GetRenderBounds().W ?? 0;

	private void BuildToolbar()
	{
		TopButtonPanel.Size = new(0, 80);

		Panel row = DopesheetView.ToolbarRow(TopButtonPanel, 0);
		DopesheetView.LockButtons(row, Rows);
		DopesheetView.Space(row, 12);
		DopesheetView.TextButton(row, "Frame", 76, FrameCurves);
		// Turning Auto on resets the framed version, so the next think refits the values.
		DopesheetView.ToggleButton(row, "Auto", 64, () => AutoFrame, b => { AutoFrame = b; if (b) autoFramedVisibility = -1; });

		Panel row2 = DopesheetView.ToolbarRow(TopButtonPanel, 4);
		DopesheetView.KeyButtons(row2, Rows);
		DopesheetView.Space(row2, 12);
		Preset(row2, "Automatic", 104, AnimationRows.HandlePreset.Automatic);
		Preset(row2, "Separate", 94, AnimationRows.HandlePreset.Separate);
		Preset(row2, "Flat", 56, AnimationRows.HandlePreset.Flat);
		Preset(row2, "Bounce", 82, AnimationRows.HandlePreset.Bounce);
		Preset(row2, "Ease Out", 90, AnimationRows.HandlePreset.EaseOut);
		Preset(row2, "Ease In", 80, AnimationRows.HandlePreset.EaseIn);
	}

	private void Preset(Panel row, string text, float width, AnimationRows.HandlePreset preset)
	{
		var b = DopesheetView.TextButton(row, text, width, () => Rows.ApplyPreset(preset));
		// Preset buttons take mouse input only while some keyframe is selected; this is checked on
		// every Thinking event.
		b.Thinking += s => s.SetMouseInputEnabled(ModelEditor.Active.KeyframesSelected);
	}

	public bool IsVisible(TimelineRow row) => Rows.PropertiesUnder(row).Any(r => visible.Contains(r.Timeline));

	/// <summary>Multiple toggles the row's lines within the shown set; otherwise only they are shown.</summary>
	public void ClickDot(TimelineRow row, bool multiple)
	{
		List<EditorTimeline> line = [];
		foreach (var r in Rows.PropertiesUnder(row))
			line.Add(r.Timeline);
		if (multiple)
		{
			// With multiple set, if every line under the row is already shown they are all hidden;
			// otherwise they are all added.
			if (line.All(visible.Contains)) visible.ExceptWith(line);
			else visible.UnionWith(line);
		}
		else
		{
			visible.Clear();
			visible.UnionWith(line);
		}
		// Incrementing the version makes RefreshCurves rebuild and lets DoAutoFrame refit to the
		// new set.
		visibilityVersion++;
	}

	// Every line is shown when following the selection or with few groups, else the first group's lines.
	private void UpdateAutoVisibility()
	{
		EditorAnimation? animation = ModelEditor.Active.File.ActiveAnimation;
		var rows = Rows.All;

		List<EditorTimeline> key = [];
		foreach (var r in rows)
			if (r.Kind == RowKind.Property) key.Add(r.Timeline);

		// The comparison key is the property timelines in order. Nothing is reset unless the
		// animation, the lock state or that list changed, so manual toggles survive ordinary
		// frames.
		if (animation == autoAnimation && Rows.Locked == autoLocked && key.SequenceEqual(autoKey)) return;

		bool wasLocked = autoLocked;
		autoAnimation = animation;
		autoLocked = Rows.Locked;
		autoKey.Clear();
		autoKey.AddRange(key);
		// Stops only when the lock was on before and is still on. Locking or unlocking still
		// resets the visible set.
		if (Rows.Locked && wasLocked) return; // Keep manual toggling while the lock holds

		visible.Clear();
		var groups = new List<TimelineRow>();
		foreach (var r in rows)
			if (r.Kind == RowKind.Group) groups.Add(r);
		// For example, three groups show every line, while four groups show only the first group's
		// lines.
		if (Rows.FollowingSelection || groups.Count <= AUTO_VISIBLE_GROUPS)
			visible.UnionWith(autoKey);
		else if (groups.Count > 0)
			visible.UnionWith(Rows.PropertiesUnder(groups[0]).Select(r => r.Timeline));
		visibilityVersion++;
	}

	private static Color CurveColor(EditorTimeline timeline, int index, int count)
	{
		// Slot colour timelines use fixed colours chosen by curve index. For the two-colour
		// timeline, indices 4 to 6 are darker versions of 0 to 2. Index 3 and any unlisted index
		// use light grey.
		if (timeline is SlotColorAlphaTimeline) return new Color(225, 225, 225);
		if (timeline is SlotTwoColorTimeline)
		{
			return index switch
			{
				0 => new Color(235, 85, 85),
				1 => new Color(95, 210, 95),
				2 => new Color(95, 145, 255),
				3 => new Color(225, 225, 225),
				4 => new Color(150, 50, 50),
				5 => new Color(55, 130, 55),
				6 => new Color(55, 85, 160),
				_ => new Color(225, 225, 225),
			};
		}
		if (timeline is SlotColorTimeline or SlotColorRGBTimeline)
		{
			return index switch
			{
				0 => new Color(235, 85, 85),
				1 => new Color(95, 210, 95),
				2 => new Color(95, 145, 255),
				_ => new Color(225, 225, 225),
			};
		}

		// Other timelines use their own colour, and the second curve is shifted only when the row
		// has more than one float curve.
		Color c = timeline.Color;
		return count > 1 && index == 1 ? c.Adjust(temperature: -0.35f, brightness: 0.3f) : c; // Green more visible
	}

	private void RefreshCurves()
	{
		// Rows refresh and auto visibility run before the version check, because either can change
		// one of the versions being compared.
		Rows.Refresh();
		UpdateAutoVisibility();

		if (curvesVersion == Rows.Version && curvesVisibility == visibilityVersion) return;
		curvesVersion = Rows.Version;
		curvesVisibility = visibilityVersion;

		curves.Clear();
		visibleCurves.Clear();
		foreach (var row in Rows.All)
		{
			if (row.Kind != RowKind.Property || !visible.Contains(row.Timeline)) continue;
			// Deform timelines never get graph curves, even when they are in the visible set.
			if (row.Timeline is DeformTimeline) continue;

			// float_count is only used for colouring. Index j is the position in row.Curves, which
			// also counts entries that are not float curves.
			int float_count = row.Curves.Count(c => c is FCurve<float>);
			for (int j = 0; j < row.Curves.Length; j++)
			{
				// Empty curves are skipped, so every GraphCurve has at least one key. PaintCurve
				// relies on this when it reads keys[0] and keys[^1].
				if (row.Curves[j] is not FCurve<float> curve || curve.Count == 0) continue;
				curves.Add(new GraphCurve { Row = row, Curve = curve, Index = j, Color = CurveColor(row.Timeline, j, float_count) });
				visibleCurves.Add(curve);
			}
		}
	}

	/// <summary>
	/// Example: with a height of 400, ValueCenter 1 and ValueZoom 100, the value 2 maps to 200 -
	/// 100 = 100. YToValue reverses it: 1 + (200 - 100) / 100 = 2.
	/// </summary>
	public float ValueToY(double value) { return (float)(curveHeight / 2f - (value - ValueCenter) * ValueZoom); }

	public double YToValue(float y) { return ValueCenter + (curveHeight / 2f - y) / ValueZoom; }

	/// <summary>
	/// Key times are in seconds and are turned into frames with the reference FPS; for example, 0.5
	/// s at 30 FPS is frame 15.
	/// </summary>
	private float TimeToX(double time) { return (float)FrameToX(time * FPS); }

	/// <summary>
	/// These screen positions add the curve panel's global position to the same local mapping used
	/// for painting.
	/// </summary>
	public Vector2F KeyScreenPosition(KeyframeRef<float> key) { return curvePanel.GetGlobalPosition() + new Vector2F(TimeToX(key.Time), ValueToY(key.Value)); }

	public Vector2F HandleScreenPosition(KeyframeHandle<float> handle) { return curvePanel.GetGlobalPosition() + new Vector2F(TimeToX(handle.Time), ValueToY(handle.Value)); }

	public Vector2F CurveScreenPosition(double time, double value) { return curvePanel.GetGlobalPosition() + new Vector2F(TimeToX(time), ValueToY(value)); }

	public RectangleF CurveScreenBounds
	{
		get
		{
			Vector2F p = curvePanel.GetGlobalPosition();
			RectangleF b = curvePanel.GetRenderBounds();
			return RectangleF.XYWH(p.X, p.Y, b.W, b.H);
		}
	}

	public Vector2F NameScreenPosition(TimelineRow row, float x)
	{
		// Adding 13, half of ROW_HEIGHT, puts y at the row's vertical centre.
		float y = Rows.IndexOf(row) * ROW_HEIGHT - ScrollOffset + 13;
		return names.GetGlobalPosition() + new Vector2F(x, y);
	}

	/// <summary>
	/// Uses the same 14 pixel inset from the right edge that PaintNames uses for its dot.
	/// </summary>
	public Vector2F DotScreenPosition(TimelineRow row) { return NameScreenPosition(row, names.GetRenderBounds().W - 14); }

	/// <summary>
	/// Gathers the time and value extents of the shown curves. If nothing is included it returns
	/// false and leaves min at MaxValue and max at MinValue. With selectedOnly set, keys count when
	/// they are selected, and handles count when they are in selectedHandles.
	/// </summary>
	private bool Bounds(bool selectedOnly, out double minTime, out double maxTime, out double minValue, out double maxValue)
	{
		minTime = minValue = double.MaxValue;
		maxTime = maxValue = double.MinValue;

		bool any = false;

		foreach (var c in Curves)
		{
			var keys = c.Curve.Keyframes;
			for (int i = 0; i < keys.Count; i++)
			{
				var k = keys[i];
				bool selected = ModelEditor.Active.IsKeyframeSelected(c.Curve.RefAt(i));
				if (!selectedOnly || selected)
				{
					Include(k.Time, k.Value, ref minTime, ref maxTime, ref minValue, ref maxValue);
					any = true;
				}
				// Selected keys also fit their shown Bezier handles (else default tangents can go unseen)
				if (k.Interpolation == KeyframeInterpolation.Bezier && i + 1 < keys.Count)
				{
					if (k.RightHandle is { } right && (!selectedOnly || selectedHandles.Contains((c.Curve.RefAt(i), true))))
					{
						Include(right.Time, right.Value, ref minTime, ref maxTime, ref minValue, ref maxValue);
						any = true;
					}
					if (keys[i + 1].LeftHandle is { } left && (!selectedOnly || selectedHandles.Contains((c.Curve.RefAt(i + 1), false))))
					{
						Include(left.Time, left.Value, ref minTime, ref maxTime, ref minValue, ref maxValue);
						any = true;
					}
				}
			}
		}
		return any;
	}

	private static void Include(double time, double value, ref double minTime, ref double maxTime, ref double minValue, ref double maxValue)
	{
		minTime = Math.Min(minTime, time);
		maxTime = Math.Max(maxTime, time);
		minValue = Math.Min(minValue, value);
		maxValue = Math.Max(maxValue, value);
	}

	/// <summary>
	/// The value span fills 80% of the panel height. Values 0 to 2 at height 400 give ValueZoom 160
	/// and ValueCenter 1. A flat set of 3s gets a span of 1.5, and a flat set of 0s gets a span of
	/// 1. ValueZoom never drops below 1e-6.
	/// </summary>
	private void FitValues(double minValue, double maxValue)
	{
		double span = maxValue - minValue;
		if (span < 0.0001) span = Math.Max(Math.Abs(minValue) * 0.5, 1);
		ValueZoom = Math.Max(1e-6, curveHeight * 0.8 / span);
		ValueCenter = (minValue + maxValue) / 2;
	}

	public void FrameCurves()
	{
		if (curveHeight <= 0) return;
		// Fits the selected keys and handles; when there are none, it falls back to everything
		// shown.
		if (!Bounds(true, out double startTime, out double endTime, out double minValue, out double maxValue) && !Bounds(false, out startTime, out endTime, out minValue, out maxValue)) return;

		FitValues(minValue, maxValue);

		// The frame range, including the fitted handles a little past the end keys
		double start = startTime * FPS, end = endTime * FPS;
		// A range shorter than 10 frames is widened so one key or close keys do not zoom in
		// without limit.
		double span = Math.Max(end - start, 10);
		Zoom = curveWidth * 0.8 / span;
		// Uses the same offset form as the ZoomAxes drag, with the middle frame of the range in
		// place of the pressed frame and half the panel width in place of the press x.
		FrameOffset = defaultXOffset + (start + end) / 2 * Zoom - curveWidth / 2;
	}

	// Re-fit only when the bounds or the visible set change, so scrolling and zooming don't fight it
	private void DoAutoFrame()
	{
		// No refit happens during any drag, so the view does not jump under the pointer.
		if (!AutoFrame || mode != DragMode.None || curveHeight <= 0) return;
		if (!Bounds(false, out _, out _, out double minValue, out double maxValue)) return;

		bool visibilityChanged = autoFramedVisibility != visibilityVersion;
		// The bounds are compared exactly and stored every time, so the same change is seen only
		// once.
		bool boundsChanged = minValue != autoMin || maxValue != autoMax;
		autoMin = minValue;
		autoMax = maxValue;

		bool outOfView = ValueToY(maxValue) < 0 || ValueToY(minValue) > curveHeight;
		// A visibility change always refits. A bounds change refits only when the curves have left
		// the view. Only the value axis is fitted; the time zoom is left alone.
		if (!visibilityChanged && !(boundsChanged && outOfView)) return;

		autoFramedVisibility = visibilityVersion;
		FitValues(minValue, maxValue);
	}

	protected override void OnThink()
	{
		base.OnThink();
		// Refreshing before auto-framing means the bounds are measured on this frame's curves.
		RefreshCurves();
		DoAutoFrame();
	}

	/// <summary>
	/// Rounds raw up to 1, 2, 5 or 10 times a power of ten. For example, 0.35 gives magnitude 0.1
	/// and fraction 3.5, so the result is 0.5. Raw must be positive for Log10.
	/// </summary>
	private static double NiceStep(double raw)
	{
		double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
		double fraction = raw / magnitude;
		double nice = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10;
		return nice * magnitude;
	}

	private void PaintCurves(float width, float height)
	{
		var animation = ModelEditor.Active.File.ActiveAnimation;
		Rows.ComputeMarks();
		if (animation == null) return;

		// Dim the part past the end; the yellow end line sits above it and is painted after the curves.
		float animationEnd = TimeToX(animation.CalculateMaxTime());
		if (animationEnd < width)
		{
			Graphics2D.SetDrawColor(0, 0, 0, 70);
			Graphics2D.DrawRectangle(Math.Max(0, animationEnd), 0, width - Math.Max(0, animationEnd), height);
		}

		// Time gridlines
		Graphics2D.SetDrawColor(255, 255, 255, 14);
		int frameStep = CalcXMajorDivisions();
		// Starts at the last multiple of frameStep at or left of the panel edge, never below frame
		// 0, and runs until past the right edge.
		for (double frame = Math.Max(0, Math.Floor(XToFrameExact(0) / frameStep) * frameStep); ; frame += frameStep)
		{
			float x = (float)FrameToX(frame);
			if (x > width) break;
			Graphics2D.DrawLine(x, 0, x, height);
		}

		// Value gridlines and labels
		double valueStep = NiceStep(70.0 / ValueZoom);
		int decimals = Math.Max(0, (int)-Math.Floor(Math.Log10(valueStep)));
		// Starts at the lowest multiple of the step at or above the bottom edge and climbs until
		// the line goes past the top.
		for (double value = Math.Ceiling(YToValue(height) / valueStep) * valueStep; ; value += valueStep)
		{
			float y = ValueToY(value);
			if (y < 0) break;
			// Any line within half a step of 0 is the zero line. It is drawn brighter and labelled
			// exactly 0, so small sums left over from adding steps do not print as -0.00.
			bool zero = Math.Abs(value) < valueStep / 2;
			Graphics2D.SetDrawColor(255, 255, 255, zero ? 40 : 14);
			Graphics2D.DrawLine(0, y, width, y);

			Graphics2D.SetDrawColor(150, 155, 162);
			Graphics2D.DrawText(width - 6, y, (zero ? 0 : value).ToString("F" + decimals).AsSpan(), "Noto Sans", 18, Anchor.TopRight);
		}

		var curveList = Curves;
		// The hover found while painting is also used for draw order below.
		hovered = curvePanel.IsHovered() ? HitTest(curvePanel.GetMousePos()) : null;
		double end = animation.CalculateMaxTime();

		// Curves with no selected key are drawn first, then curves with a selected key, and the
		// hovered curve last so it sits on top.
		GraphCurve? hoveredCurve = hovered?.Curve;
		foreach (var c in curveList)
			if (c != hoveredCurve && !HasSelection(c)) PaintCurve(c, width, end);
		foreach (var c in curveList)
			if (c != hoveredCurve && HasSelection(c)) PaintCurve(c, width, end);
		if (hoveredCurve != null) PaintCurve(hoveredCurve, width, end);

		// Box and snap guides stay above the curves
		if (box is { } b)
		{
			float left = (float)FrameToX(b.X), right = (float)FrameToX(b.X + b.W);
			// The box's upper value becomes the top pixel, because larger values are drawn higher.
			float top = ValueToY(b.Y + b.H), bottom = ValueToY(b.Y);
			var rect = RectangleF.XYWH(Math.Min(left, right), top, Math.Abs(right - left), bottom - top);
			Graphics2D.SetDrawColor(120, 170, 255, 40);
			Graphics2D.DrawRectangle(rect);
			Graphics2D.SetDrawColor(150, 190, 255);
			Graphics2D.DrawRectangleOutline(rect);
		}
		if (mode == DragMode.Keys && pressHit is { } hit && (snappedTime || snappedValue))
		{
			Graphics2D.SetDrawColor(255, 255, 255, 160);
			if (snappedTime)
			{
				// The guides go through the pointed key's current position, which stays on its
				// start time or value while that axis is held.
				float x = TimeToX(hit.Key.Time);
				Graphics2D.DrawLine(x, 0, x, height);
			}
			if (snappedValue)
			{
				float y = ValueToY(hit.Key.Value);
				Graphics2D.DrawLine(0, y, width, y);
			}
		}
	}

	private static bool HasSelection(GraphCurve curve)
	{
		for (int i = 0; i < curve.Curve.Keyframes.Count; i++)
			if (ModelEditor.Active.IsKeyframeSelected(curve.Curve.RefAt(i))) return true;
		return false;
	}

	private void PaintCurve(GraphCurve curve, float width, double end)
	{
		var keys = curve.Curve.Keyframes;
		// Automatic handles are recomputed for every key before the segments that use them are
		// drawn.
		for (int i = 0; i < keys.Count; i++) curve.Curve.UpdateAutoHandles(i);

		var ghost = new Color(curve.Color.R, curve.Color.G, curve.Color.B, 70);
		// In repeat mode, faint copies are drawn shifted one animation length before and after.
		// Lines join the last key of each copy to the first key of the next.
		if (Timeline.Repeat && end > 0)
		{
			// Faint copies of the curve before and after, joined across the loop
			Graphics2D.SetDrawColor(ref ghost);
			PaintSegments(curve, -end, width);
			PaintSegments(curve, end, width);

			var first = keys[0];
			var last = keys[^1];
			Graphics2D.DrawLine(TimeToX(last.Time - end), ValueToY(last.Value), TimeToX(first.Time), ValueToY(first.Value));
			Graphics2D.DrawLine(TimeToX(last.Time), ValueToY(last.Value), TimeToX(first.Time + end), ValueToY(first.Value));
		}
		else
		{
			Graphics2D.SetDrawColor(ref ghost);
			float firstY = ValueToY(keys[0].Value), lastY = ValueToY(keys[^1].Value);
			// Without repeat, faint flat lines carry the first value to the left edge and the last
			// value to the right edge.
			Graphics2D.DrawLine(0, firstY, TimeToX(keys[0].Time), firstY);
			Graphics2D.DrawLine(TimeToX(keys[^1].Time), lastY, width, lastY);
		}

		Graphics2D.SetDrawColor(ref curve.Color);
		PaintSegments(curve, 0, width);

		for (int i = 0; i < keys.Count; i++)
		{
			var key = keys[i];
			float x = TimeToX(key.Time);
			// Keys more than 20 pixels outside the panel are not drawn.
			if (x < -20 || x > width + 20) continue;

			bool selected = ModelEditor.Active.IsKeyframeSelected(curve.Curve.RefAt(i));
			// Handles are drawn before the key square so the square covers the ends of the levers.
			if (selected) PaintHandles(curve, i);

			float cy = ValueToY(key.Value);
			var rect = RectangleF.XYWH(x - KEY_SIZE / 2, cy - KEY_SIZE / 2, KEY_SIZE, KEY_SIZE);
			var fill = selected ? new Color(255, 255, 255) : curve.Color;
			Graphics2D.SetDrawColor(ref fill);
			Graphics2D.DrawRectangle(rect);
			var outline = selected ? curve.Color : new Color(10, 10, 10);
			Graphics2D.SetDrawColor(ref outline);
			Graphics2D.DrawRectangleOutline(rect);
		}

		// Other curves' handles are hidden with the keys, but selected handles stay visible
		foreach (var (reference, right) in selectedHandles)
		{
			int i = curve.Curve.IndexOf(reference);
			// A selected handle of an unselected key is drawn through PaintHandles, which draws
			// both of that key's shown handles.
			if (i >= 0 && !ModelEditor.Active.IsKeyframeSelected(reference)) PaintHandles(curve, i);
		}
	}

	/// <summary>
	/// Draws each segment with the offset added to its times in seconds, and skips segments
	/// entirely outside the panel.
	/// </summary>
	private void PaintSegments(GraphCurve curve, double offset, float width)
	{
		var keys = curve.Curve.Keyframes;
		for (int i = 0; i + 1 < keys.Count; i++)
		{
			var from = keys[i];
			var to = keys[i + 1];

			float left = TimeToX(from.Time + offset);
			float right = TimeToX(to.Time + offset);
			if (right < 0 || left > width) continue;

			float fromY = ValueToY(from.Value), toY = ValueToY(to.Value);
			switch (from.Interpolation)
			{
				// A Step segment holds the first value up to the next key, then jumps straight to
				// the second value.
				case KeyframeInterpolation.Step:
					Graphics2D.DrawLine(left, fromY, right, fromY);
					Graphics2D.DrawLine(right, fromY, right, toY);
					break;
				case KeyframeInterpolation.Linear:
					Graphics2D.DrawLine(left, fromY, right, toY);
					break;
				default:
					// Any other interpolation is sampled evenly in time, roughly every 5 pixels,
					// with between 2 and 48 steps; a 100 pixel segment gets 20 steps.
					int steps = Math.Clamp((int)((right - left) / 5), 2, 48);
					float prevX = left, prevY = fromY;
					for (int s = 1; s <= steps; s++)
					{
						double time = from.Time + (to.Time - from.Time) * s / steps;
						float x = TimeToX(time + offset);
						float y = ValueToY(Keyframe<float>.EvaluateBezier(time, in from, in to));
						Graphics2D.DrawLine(prevX, prevY, x, y);
						prevX = x;
						prevY = y;
					}
					break;
			}
		}
	}

	/// Only Bezier segments show their handles
	private static KeyframeHandle<float>? ShownHandle(List<Keyframe<float>> keys, int i, bool right)
	{
		// A right handle needs a following key and key i set to Bezier. A left handle needs the
		// previous key's segment to be Bezier.
		if (right) return i + 1 < keys.Count && keys[i].Interpolation == KeyframeInterpolation.Bezier ? keys[i].RightHandle : null;
		return i > 0 && keys[i - 1].Interpolation == KeyframeInterpolation.Bezier ? keys[i].LeftHandle : null;
	}

	private void PaintHandles(GraphCurve curve, int i)
	{
		var keys = curve.Curve.Keyframes;
		var key = keys[i];
		var keyPos = new Vector2F(TimeToX(key.Time), ValueToY(key.Value));

		foreach (bool right in new[] { false, true })
		{
			var handle = ShownHandle(keys, i, right);
			if (handle is not { } h) continue;

			var pos = new Vector2F(TimeToX(h.Time), ValueToY(h.Value));
			bool selected = selectedHandles.Contains((curve.Curve.RefAt(i), right));

			Graphics2D.SetDrawColor(200, 200, 200, 170);
			Graphics2D.DrawDottedLine(keyPos, pos, thickness: 3);

			var fill = selected ? new Color(255, 255, 255) : curve.Color;
			Graphics2D.SetDrawColor(ref fill);
			// Unified, Aligned, Mirror and Free handles are drawn as triangles; every other handle
			// type is drawn as a circle.
			if (h.HandleType is KeyframeHandleType.Unified or KeyframeHandleType.Aligned or KeyframeHandleType.Mirror or KeyframeHandleType.Free)
				Graphics2D.DrawTriangle(new(pos.X, pos.Y - 4 - 1), new(pos.X - 4 - 1, pos.Y + 4), new(pos.X + 4 + 1, pos.Y + 4));
			else Graphics2D.DrawCircle(pos, HANDLE_RADIUS);
		}

	}

	protected override void PaintTimeOverlay(float width, float height)
	{
		var animation = ModelEditor.Active.File.ActiveAnimation;
		if (animation == null || Rows.Shown.Count == 0) return;
		// Same keys as the Dopesheet, from the same shared row
		DopesheetView.PaintRulerKeys(this, Rows.Shown[0].Marks, animation, width, height);
	}

	protected override void PaintPanelOverlay(float width, float height)
	{
		// Yellow end line, above both the Timeline and the (also transparent) curve panel
		var animation = ModelEditor.Active.File.ActiveAnimation;
		if (animation == null) return;
		float endX = TimeToX(animation.CalculateMaxTime());
		Graphics2D.SetDrawColor(DopesheetView.END_COLOR);
		Graphics2D.DrawLine(endX, 0, endX, height);
	}

	/// <summary>
	/// Finds what a press would grab. Handles are checked before keys, and curves from last to
	/// first, matching the order they are painted.
	/// </summary>
	public Hit? HitTest(Vector2F pos)
	{
		var curveList = Curves;

		// Handles of selected keys come first, topmost curve first.
		for (int c = curveList.Count - 1; c >= 0; c--)
		{
			var curve = curveList[c];
			var keys = curve.Curve.Keyframes;
			for (int i = 0; i < keys.Count; i++)
			{
				var reference = curve.Curve.RefAt(i);
				// Handles are tested only on keys that are selected or have a selected handle,
				// which is the same set whose handles are painted.
				if (!ModelEditor.Active.IsKeyframeSelected(reference) && !selectedHandles.Contains((reference, false)) && !selectedHandles.Contains((reference, true))) continue;
				foreach (bool right in new[] { false, true })
				{
					if (ShownHandle(keys, i, right) is { } handle && Near(pos, handle.Time, handle.Value))
						return new Hit(curve, reference, right ? 1 : -1);
				}
			}
		}

		var keysAt = KeysAt(pos);
		if (keysAt.Count == 0) return null;
		var selected = new List<Hit>();
		foreach (var h in keysAt)
			if (ModelEditor.Active.IsKeyframeSelected(h.Key)) selected.Add(h);
		// A single selected key under the pointer wins, else the topmost one
		return selected.Count == 1 ? selected[0] : keysAt[0];
	}

	/// <summary>Every key under the pointer, topmost curve first.</summary>
	public List<Hit> KeysAt(Vector2F pos)
	{
		var curveList = Curves;
		List<Hit> keysAt = [];
		for (int c = curveList.Count - 1; c >= 0; c--)
		{
			var curve = curveList[c];
			var keys = curve.Curve.Keyframes;
			for (int i = 0; i < keys.Count; i++)
			{
				var key = curve.Curve.RefAt(i);
				// Curves are walked from last to first, so the first entry belongs to the curve
				// painted last. The reference check keeps a key from being listed twice.
				if (Near(pos, key.Time, key.Value) && !keysAt.Any(h => ReferenceEquals(h.Key, key))) keysAt.Add(new Hit(curve, key, 0));
			}
		}
		return keysAt;
	}

	private bool Near(Vector2F pos, double time, double value)
	{
		// Uses a square test, not a circle: the point must be within HIT pixels on both axes.
		return Math.Abs(TimeToX(time) - pos.X) <= HIT && Math.Abs(ValueToY(value) - pos.Y) <= HIT;
	}

	private bool OnBoxEdge(Vector2F pos, out bool right)
	{
		right = false;
		if (box is not { } b) return false;
		// The press must fall inside the box's value range. The right edge is checked first, so it
		// wins when a narrow box puts both edges within HIT.
		if (pos.Y < ValueToY(b.Y + b.H) || pos.Y > ValueToY(b.Y)) return false;

		float left = (float)FrameToX(b.X), rightX = (float)FrameToX(b.X + b.W);
		if (Math.Abs(pos.X - rightX) <= HIT) { right = true; return true; }
		return Math.Abs(pos.X - left) <= HIT;
	}

	/// <summary>
	/// Snapping goes through the base class XToFrame, while unsnapped positions use XToFrameExact.
	/// </summary>
	private double FrameAt(float x, bool snap) { return snap ? XToFrame(x) : XToFrameExact(x); }

	private void Focus()
	{
		Focused = true;
		ModelEditor.Active.Dopesheet.Focused = false; // Only one page has focus at a time
	}

	/// <summary>
	/// Records the press state, including modifiers and hit, so that drag and release logic can
	/// read it later.
	/// </summary>
	private bool CurvePress(Common.Input.ButtonCode button, Vector2F pos, FrameState state)
	{
		Focus();
		pressPos = lastMouse = pos;
		lastMoveTime = EngineCore.Level.Realtime;
		pressCtrl = state.Keyboard.ControlDown;
		pressShift = state.Keyboard.ShiftDown;
		pressAlt = state.Keyboard.AltDown;
		pressHit = HitTest(pos);
		// Measured before this press changes the selection. Click uses it to cycle through stacked
		// keys.
		pressWasSelected = pressHit is { Side: 0 } keyHit && ModelEditor.Active.IsKeyframeSelected(keyHit.Key);
		rightPress = button == Common.Input.ButtonCode.Mouse2;

		if (rightPress)
		{
			mode = DragMode.Pending;
			return true;
		}
		if (button != Common.Input.ButtonCode.Mouse1) return true;
		mode = DragMode.Pending;

		// Dragging an edge of the box scales the selected keys in time
		if (OnBoxEdge(pos, out bool right) && ModelEditor.Active.KeyframesSelected)
		{
			var b = box!.Value;
			scaleFixed = right ? b.X : b.X + b.W;
			scaleEdge = right ? b.X + b.W : b.X;
			mode = DragMode.Scale;
			edit = null;
			return true;
		}

		// An unselected key is selected on press, so dragging it right away moves it. Ctrl without
		// Shift leaves the toggle to Click.
		if (pressHit is { Side: 0 } hit && (!pressCtrl || pressShift) && !ModelEditor.Active.IsKeyframeSelected(hit.Key))
		{
			ModelEditor.Active.SelectKeyframes([hit.Key]);
			selectedHandles.Clear();
		}
		return true;
	}

	private bool CurveDrag(Vector2F pos, FrameState state)
	{
		if (pos != lastMouse)
		{
			lastMouse = pos;
			lastMoveTime = EngineCore.Level.Realtime;
		}
		// Holding Shift turns off frame snapping for the box, key and scale modes.
		bool snap = !state.Keyboard.ShiftDown;

		switch (mode)
		{
			case DragMode.Pending:
			{
				if ((pos - pressPos).Length < DRAG_START) return true;
				if (rightPress)
				{
					if (pressAlt)
					{
						mode = DragMode.ZoomAxes;
						zoomStartTime = Zoom;
						zoomStartValue = ValueZoom;
						zoomStartX = XToFrameExact(pressPos.X);
						zoomStartY = YToValue(pressPos.Y);
					}
					else
					{
						mode = DragMode.Pan;
						panStartOffset = FrameOffset;
						panStartValue = ValueCenter;
					}
				}
				else if (pressHit is { } hit && hit.Side != 0) BeginHandleDrag(hit);
				else if (pressHit != null && (!pressCtrl || pressShift)) BeginKeyDrag(duplicate: pressCtrl && pressShift);
				else
				{
					mode = DragMode.Box;
					boxStartFrame = FrameAt(pressPos.X, snap);
					boxStartValue = YToValue(pressPos.Y);
				}
				return CurveDrag(pos, state); // Apply the drag on its first event, not the next one
			}
			case DragMode.Pan:
				// Time pans one pixel per pixel moved. Dragging down raises ValueCenter, so the
				// curves follow the pointer.
				FrameOffset = panStartOffset - (pos.X - pressPos.X);
				ValueCenter = panStartValue + (pos.Y - pressPos.Y) / ValueZoom;
				return true;
			case DragMode.ZoomAxes:
				var d = pos - pressPos;
				// The zoom is exponential. 100 pixels right multiplies the time zoom by about
				// 2.72, and dragging up raises ValueZoom by the same rule. The next lines keep the
				// pressed frame and value under the press point.
				Zoom = zoomStartTime * Math.Exp(d.X * 0.01);
				FrameOffset = defaultXOffset + zoomStartX * Zoom - pressPos.X;
				ValueZoom = zoomStartValue * Math.Exp(-d.Y * 0.01);
				ValueCenter = zoomStartY - (curveHeight / 2f - pressPos.Y) / ValueZoom;
				return true;
			case DragMode.Keys:
				UpdateKeyDrag(pos, snap);
				return true;
			case DragMode.Handle:
				UpdateHandleDrag(pos, state.Keyboard.AltDown);
				return true;
			case DragMode.Box:
			{
				double frame = FrameAt(pos.X, snap);
				double value = YToValue(pos.Y);
				// Uses Min and Abs so the box always has a positive width and height, whichever
				// way the drag goes.
				box = RectangleF.XYWH((float)Math.Min(boxStartFrame, frame), (float)Math.Min(boxStartValue, value), (float)Math.Abs(frame - boxStartFrame), (float)Math.Abs(value - boxStartValue));
				return true;
			}
			case DragMode.Scale:
				// Scale mode skips the Pending threshold, so any move of under one pixel still
				// counts as a click on the box.
				if (edit == null && (pos - pressPos).Length < 1) return true; // Still a click
				if (edit == null) BeginScale();
				UpdateScale(FrameAt(pos.X, snap), snap);
				return true;
		}
		return true;
	}

	private bool CurveRelease(Common.Input.ButtonCode button, Vector2F pos, FrameState state)
	{
		var current = mode;
		// The mode is reset before the switch, so DoAutoFrame can run again on the next think.
		mode = DragMode.None;

		switch (current)
		{
			case DragMode.Keys:
			case DragMode.Scale:
				// Overlaps between moved keys are resolved once, on release, rather than on every
				// drag step.
				edit?.ResolveOverlaps(moving);
				edit = null;
				moving = [];
				valueTargets.Clear();
				snappedTime = snappedValue = false;
				Rows.MarkDirty();
				break;
			case DragMode.Box:
				SelectInBox(pressCtrl);
				if (EngineCore.Level.Realtime - lastMoveTime < BOX_KEEP_PAUSE)
					box = null; // A pause before releasing keeps the box for scaling
				break;
			case DragMode.Pending:
				// A press that never became a drag is handled as a click.
				if (rightPress) RightClick();
				else Click();
				break;
		}
		return true;
	}

	/// <summary>Right-click selects the item that owns the key.</summary>
	private void RightClick()
	{
		if (pressHit is { } hit && hit.Curve.Row.Owner is { } owner)
			ModelEditor.Active.SelectObject(owner);
	}

	/// <summary>
	/// A click on empty space clears the box and the double-click memory, and also clears both
	/// selections unless Ctrl is held.
	/// </summary>
	private void Click()
	{
		Hit hit;
		double now = EngineCore.Level.Realtime;
		if (pressHit is { } found) hit = found;
		else
		{
			lastClick = null;
			box = null;
			if (!pressCtrl)
			{
				ModelEditor.Active.UnselectAllKeyframes();
				selectedHandles.Clear();
			}
			return;
		}

		if (hit.Side != 0)
		{
			var key = (hit.Key, hit.Side > 0);
			if (pressCtrl)
			{
				// With Ctrl, the handle is toggled: it is removed if present, otherwise added.
				// Without Ctrl it becomes the only selected handle.
				if (!selectedHandles.Remove(key)) selectedHandles.Add(key);
			}
			else
			{
				selectedHandles.Clear();
				selectedHandles.Add(key);
			}
			return;
		}

		// Clicking again on the selected key cycles to the next one under the cursor
		if (!pressCtrl && pressWasSelected)
		{
			var under = KeysAt(pressPos);
			if (under is { Count: > 1 })
			{
				int i = under.FindIndex(h => ReferenceEquals(h.Key, hit.Key));
				// Moves to the next key under the pointer and wraps around, so repeated clicks go
				// through every stacked key.
				hit = under[(i + 1) % under.Count];
				lastClick = null;
				ModelEditor.Active.SelectKeyframes([hit.Key]);
				selectedHandles.Clear();
				Timeline.SetFrame(hit.Key.Time * FPS);
				return;
			}
		}

		// A double click means the same key clicked again within 0.3 seconds. It deletes that key
		// through the rows.
		bool isDouble = ReferenceEquals(lastClick, hit.Key) && now - lastClickTime < DOUBLE_CLICK;
		lastClick = isDouble ? null : hit.Key;
		lastClickTime = now;

		if (isDouble)
		{
			ModelEditor.Active.SelectKeyframes([hit.Key]);
			Rows.DeleteSelected();
			selectedHandles.Clear();
		}
		else if (pressCtrl)
		{
			// Ctrl toggles the key in the selection
			if (ModelEditor.Active.IsKeyframeSelected(hit.Key)) ModelEditor.Active.UnselectKeyframe(hit.Key);
			else ModelEditor.Active.SelectKeyframes([hit.Key], additive: true);
		}
		else
		{
			ModelEditor.Active.SelectKeyframes([hit.Key]);
			selectedHandles.Clear();
			Timeline.SetFrame(hit.Key.Time * FPS);
		}
		// With the lock the curves belong to the whole item, so keyframe selections give it to the parent
		if (Rows.Locked && hit.Curve.Row.Owner is { } owner) ModelEditor.Active.SelectObject(owner);
	}

	private void SelectInBox(bool additive)
	{
		if (box is not { } b) return;
		var selection = new List<IKeyframe>();
		foreach (var curve in Curves)
		{
			for (int i = 0; i < curve.Curve.Keyframes.Count; i++)
			{
				var key = curve.Curve.Keyframes[i];
				double frame = key.Time * FPS;
				// A 1e-5 frame tolerance covers keys whose seconds-to-frames conversion lands just
				// beside a snapped box edge. Values are compared exactly.
				if (frame >= b.X - 1e-5 && frame <= b.X + b.W + 1e-5 && key.Value >= b.Y && key.Value <= b.Y + b.H)
					selection.Add(curve.Curve.RefAt(i));
			}
		}
		// Plain drag replaces handles; ctrl-drag keeps them
		if (!additive) selectedHandles.Clear();
		ModelEditor.Active.SelectKeyframes(selection, additive);
	}

	/// <summary>
	/// Opens a KeyEdit on the selected timelines, then builds the moving keys, their value targets
	/// and the redirected press hit.
	/// </summary>
	private void BeginKeyDrag(bool duplicate)
	{
		var animation = ModelEditor.Active.File.ActiveAnimation;
		if (animation == null || pressHit is not { } hit) { mode = DragMode.None; return; }

		mode = DragMode.Keys;
		edit = new KeyEdit(animation, Rows.SelectedTimelines(), true);
		var source = edit.Keys.Where(AnimationRows.IsSelected).ToList();

		// Only the shown, selected curves of each key take part
		List<int[]> shownCurves = [];
		foreach (var key in source)
		{
			List<int> indices = [];
			for (int i = 0; i < key.Curves.Length; i++)
				if (visibleCurves.Contains(key.Curves[i]) && ModelEditor.Active.IsKeyframeSelected(key.Keyframes[i])) indices.Add(i);
			shownCurves.Add(indices.ToArray());
		}
		// When duplicating, copies are moved and the source keys stay in place.
		moving = duplicate ? source.Select(edit.Duplicate).ToList() : source;

		valueTargets.Clear();
		List<IKeyframe> selection = [];
		for (int k = 0; k < moving.Count; k++)
		foreach (int i in shownCurves[k])
		{
			selection.Add(moving[k].Keyframes[i]);
			// Only float keys outside deform timelines get value targets; others move in time
			// only.
			if (moving[k].Timeline is not DeformTimeline && moving[k].Keyframes[i] is KeyframeRef<float> reference)
				valueTargets.Add((moving[k], i, reference.Value));
			// Points pressHit at the moved copy, so UpdateKeyDrag measures from the key actually
			// being dragged.
			if (ReferenceEquals(source[k].Keyframes[i], hit.Key))
				pressHit = hit with { Key = (KeyframeRef<float>)moving[k].Keyframes[i] };
		}
		if (duplicate) ModelEditor.Active.SelectKeyframes(selection);
	}

	private void UpdateKeyDrag(Vector2F pos, bool snap)
	{
		if (edit == null || pressHit is not { } hit) return;

		var d = pos - pressPos;
		// Each axis stays put while the pointer is within 8 pixels of the press. For example,
		// moving 5 pixels right and 40 down changes only the value.
		snappedTime = Math.Abs(d.X) < AXIS_SNAP;
		snappedValue = Math.Abs(d.Y) < AXIS_SNAP;

		// Where the pointed key started, and the frame it is dragged to now
		double startFrame = (moving.FirstOrDefault(k => k.Keyframes.Contains(hit.Key))?.OriginalTime ?? hit.Key.Time) * FPS;
		double frame = startFrame + XToFrameExact(pos.X) - XToFrameExact(pressPos.X);
		if (snap) frame = Math.Round(frame);

		double timeDelta = snappedTime ? 0 : (frame - startFrame) / FPS;
		// The pixel offset is negated so that dragging up raises the values.
		double valueDelta = snappedValue ? 0 : -d.Y / ValueZoom;

		// Times and values move from each key's own start
		foreach (var key in moving)
			edit.SetTime(key, key.OriginalTime + timeDelta);
		foreach (var (key, i, start) in valueTargets)
			edit.SetValue(key, i, (float)(start + valueDelta));
		edit.Finish();
	}

	private void BeginScale()
	{
		var animation = ModelEditor.Active.File.ActiveAnimation;
		if (animation == null) { mode = DragMode.None; return; }
		edit = new KeyEdit(animation, Rows.SelectedTimelines(), true);
		moving = edit.Keys.Where(AnimationRows.IsSelected).ToList();
	}

	/// <summary>
	/// Scales each key's start frame about the fixed edge. Fixed 10 and edge 20 dragged to 30 give
	/// a ratio of 2, so a key at frame 15 moves to 20. Dragging past the fixed edge gives a
	/// negative ratio and mirrors the keys.
	/// </summary>
	private void UpdateScale(double edgeFrame, bool snap)
	{
		if (edit == null || box is not { } b) return;

		double width = scaleEdge - scaleFixed;
		if (Math.Abs(width) < 1e-9) return; // A box without width can't scale

		double ratio = (edgeFrame - scaleFixed) / width;
		foreach (var key in moving)
		{
			double frame = scaleFixed + (key.OriginalTime * FPS - scaleFixed) * ratio;
			edit.SetTime(key, (snap ? Math.Round(frame) : frame) / FPS);
		}
		edit.Finish();

		double minFrame = Math.Min(scaleFixed, edgeFrame), maxFrame = Math.Max(scaleFixed, edgeFrame);
		// The box is rebuilt from the fixed edge and the dragged edge, so it keeps matching the
		// scaled keys.
		box = RectangleF.XYWH((float)minFrame, b.Y, (float)(maxFrame - minFrame), b.H);
	}

	private void BeginHandleDrag(Hit hit)
	{
		var animation = ModelEditor.Active.File.ActiveAnimation;
		var handle = hit.Side > 0 ? hit.Key.RightHandle : hit.Key.LeftHandle;
		if (animation == null || handle == null) { mode = DragMode.None; return; }

		mode = DragMode.Handle;
		ModelEditor.Active.Actions.TrackAnimation(animation);
		handleStart = handle.Value;
		// A Free handle starts as a separate drag; otherwise the opposite handle stays aligned.
		handleSeparate = handle.Value.HandleType == KeyframeHandleType.Free;

		var key = (hit.Key, hit.Side > 0);
		// A handle that is not already selected becomes the only selected handle.
		if (!selectedHandles.Contains(key)) { selectedHandles.Clear(); selectedHandles.Add(key); }
	}

	private void UpdateHandleDrag(Vector2F pos, bool alt)
	{
		if (pressHit is not { } hit) return;
		var key = hit.Key;
		bool right = hit.Side > 0;
		// Holding Alt during the drag switches between separate and aligned.
		bool separate = handleSeparate ^ alt;

		double time = handleStart.Time + (XToFrameExact(pos.X) - XToFrameExact(pressPos.X)) / FPS;
		double value = handleStart.Value - (pos.Y - pressPos.Y) / ValueZoom;
		// The handle time is clamped so a right handle never goes before its key and a left handle
		// never after it.
		time = right ? Math.Max(key.Time, time) : Math.Min(key.Time, time);

		var type = separate ? KeyframeHandleType.Free : KeyframeHandleType.Aligned;
		var moved = new KeyframeHandle<float> { HandleType = type, Time = time, Value = (float)value };
		var opposite = right ? key.LeftHandle : key.RightHandle;
		if (opposite is { } other)
		{
			if (!separate)
			{
				// Mirror the lever through the key, keeping the other side's length
				double dt = (time - key.Time) * FPS * Zoom, dv = (value - key.Value) * ValueZoom;
				double length = Math.Sqrt(dt * dt + dv * dv);
				double otherT = (other.Time - key.Time) * FPS * Zoom, otherV = (other.Value - key.Value) * ValueZoom;
				double otherLength = Math.Sqrt(otherT * otherT + otherV * otherV);
				if (length > 1e-6)
				{
					otherT = -dt / length * otherLength;
					otherV = -dv / length * otherLength;
					other = other with { Time = key.Time + otherT / (FPS * Zoom), Value = (float)(key.Value + otherV / ValueZoom) };
				}
				// The opposite handle is marked Aligned even when the dragged lever has zero
				// length and its position is left unchanged.
				other = other with { HandleType = KeyframeHandleType.Aligned };
			}
			else other = other with { HandleType = KeyframeHandleType.Free };

			if (right) key.LeftHandle = other;
			else key.RightHandle = other;
		}

		if (right) key.RightHandle = moved;
		else key.LeftHandle = moved;
		var animation = ModelEditor.Active.File.ActiveAnimation!;
		// Handle edits change the keyframes directly, so the file is notified and an animation
		// update is queued on every drag step.
		ModelEditor.Active.File.NotifyAnimationEdited(animation);
		ModelEditor.Active.QueueAnimationUpdate();
	}

	/// <summary>Selects every key of the curves with a selection; when those are all selected already, every shown key.</summary>
	public void SelectAllKeys()
	{
		List<IKeyframe> selection = [];
		foreach (var curve in Curves)
			if (HasSelection(curve))
				for (int i = 0; i < curve.Curve.Keyframes.Count; i++)
					selection.Add(curve.Curve.RefAt(i));
		// Selects every key of each curve that already has a selected key. If those keys are all
		// selected, or none is, every shown key is selected instead.
		if (selection.Count > 0 && !selection.All(ModelEditor.Active.IsKeyframeSelected)) ModelEditor.Active.SelectKeyframes(selection);
		else
		{
			selection = [];
			foreach (var curve in Curves)
				for (int i = 0; i < curve.Curve.Keyframes.Count; i++)
					selection.Add(curve.Curve.RefAt(i));
			ModelEditor.Active.SelectKeyframes(selection);
		}
	}

	private TimelineRow? RowAt(float y)
	{
		var shown = Rows.Shown;
		// Floor makes any y above the first row give a negative index, which returns null.
		int i = (int)Math.Floor((y + ScrollOffset) / ROW_HEIGHT);
		return i >= 0 && i < shown.Count ? shown[i] : null;
	}

	private void PaintNames(float width, float height)
	{
		RefreshCurves(); // Dots must match the curves
		// Row names are painted narrower by DOT_SPACE so the dot column can be drawn over the
		// right-hand side.
		DopesheetView.PaintRowNames(Rows, ScrollOffset, width - DOT_SPACE, height, 0);

		var shown = Rows.Shown;
		// Starts at the first row the scroll offset reaches and stops once a row begins below the
		// panel.
		for (int i = Math.Max(0, (int)(ScrollOffset / ROW_HEIGHT)); i < shown.Count; i++)
		{
			float y = i * ROW_HEIGHT - ScrollOffset;
			if (y > height) break;
			var row = shown[i];

			var fill = DopesheetView.RowColor(row);
			Graphics2D.SetDrawColor(ref fill);
			Graphics2D.DrawRectangle(width - DOT_SPACE, y, DOT_SPACE, ROW_HEIGHT);
			Graphics2D.SetDrawColor(0, 0, 0, 120);
			Graphics2D.DrawLine(width - DOT_SPACE, y + ROW_HEIGHT - 1, width, y + ROW_HEIGHT - 1);

			// Lines without value curves get no dot
			bool curveOwner = row.Kind != RowKind.Property || row.Timeline is not (DeformTimeline or EventTimeline or DrawOrderTimeline);
			if (!curveOwner || row.Kind == RowKind.Property && !row.Curves.Any(c => c is FCurve<float>)) continue;

			var button = new Vector2F(width - 14, y + 13);

			int shownCount = 0, total = 0;
			foreach (var r in Rows.PropertiesUnder(row))
			{
				total++;
				if (visible.Contains(r.Timeline)) shownCount++;
			}
			// Three states: an empty ring when no line under the row is shown, a ring with a
			// centre dot when some are shown, and a filled dot when all are shown.
			if (shownCount == 0)
			{
				// Empty ring: nothing under this row is shown
				var hollow = new Color(120, 125, 132);
				Graphics2D.SetDrawColor(ref hollow);
				Graphics2D.DrawRing(button, 4, 5.5f);
			}
			else if (shownCount < total)
			{
				// Ring with a dot in the centre: some lines under it are shown
				var half = new Color(235, 235, 235);
				Graphics2D.SetDrawColor(ref half);
				Graphics2D.DrawRing(button, 4, 5.5f);
				Graphics2D.DrawCircle(button, 2.5f);
			}
			else
			{
				var dot = new Color(235, 235, 235);
				Graphics2D.SetDrawColor(ref dot);
				Graphics2D.DrawCircle(button, 5.5f);
			}
		}
		if (dropIndex >= 0)
		{
			var marker = FrameMarkerColor;
			Graphics2D.SetDrawColor(ref marker);
			// The drop marker is a 2 pixel bar on the boundary above row dropIndex.
			Graphics2D.DrawRectangle(0, dropIndex * ROW_HEIGHT - ScrollOffset - 1, width, 2);
		}
	}

	private bool NamesPress(Common.Input.ButtonCode button, Vector2F pos, FrameState state)
	{
		Focus();
		namePressRow = RowAt(pos.Y);
		namePressPos = pos;
		nameDragging = false;
		if (namePressRow == null) return true;
		if (pos.X >= names.GetRenderBounds().W - DOT_SPACE)
		{
			// In the dot column, the right button or Ctrl toggles these lines within the shown
			// set; a plain left click shows only them.
			ClickDot(namePressRow, button == Common.Input.ButtonCode.Mouse2 || state.Keyboard.ControlDown);
			namePressRow = null;
			return true;
		}
		// A group collapses on a right click or a click in its leftmost 20 pixels. Clearing the
		// pressed row then stops a drag and the release click.
		if (namePressRow.Kind == RowKind.Group && (button == Common.Input.ButtonCode.Mouse2 || pos.X < 20))
		{
			Rows.ToggleCollapsed(namePressRow.Owner!);
			namePressRow = null;
		}
		return true;
	}

	private bool NamesDrag(Vector2F pos)
	{
		// Only a grabbed group can be reordered
		if (namePressRow?.Kind != RowKind.Group) return true;
		// Reordering starts only after the pointer moves 4 pixels vertically. After that, every
		// move updates the drop index.
		if (!nameDragging && Math.Abs(pos.Y - namePressPos.Y) < 4) return true;
		nameDragging = true;
		dropIndex = DopesheetView.GroupDropIndex(Rows, pos.Y + ScrollOffset);
		return true;
	}

	private bool NamesRelease(Common.Input.ButtonCode button, Vector2F pos, FrameState state)
	{
		var pressed = namePressRow;
		namePressRow = null;
		// A finished group drag drops the group at the marker. Otherwise a left release counts as
		// a click on the row name, with Ctrl passed along.
		if (nameDragging && pressed != null)
		{
			DopesheetView.DropGroup(Rows, pressed, dropIndex);
			dropIndex = -1;
			nameDragging = false;
			return true;
		}
		if (pressed != null && button == Common.Input.ButtonCode.Mouse1) DopesheetView.ClickRowName(pressed, state.Keyboard.ControlDown);
		return true;
	}
}

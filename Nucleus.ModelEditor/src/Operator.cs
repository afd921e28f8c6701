/*
 * Operators: a modal Operator (started from the properties panel, it waits for the user to pick an
 * object in the viewport or outliner and then acts on it), and the viewport's DefaultOperator
 * tools, which get the viewport's clicks, drags and releases and drive the gizmo of the selection.
 */
using Nucleus.Core;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

/// <summary>
/// Provides two kinds of tool. An Operator waits in the file's ActiveOperator until an object is
/// picked: HoverTest filters the pick, Selected acts on it and Deactivate(true) ends the operator,
/// while Escape or a change of file ends it with Deactivate(false). DefaultOperator subclasses are
/// the viewport's tools: ToolClick, ToolDrag and ToolRelease handle a press on the canvas, and the
/// Gizmo methods handle a press on the selection, where GizmoStartDragging decides whether a drag
/// begins and stores the start state that GizmoDrag then reads. The translate and shear tools
/// snapshot the selection at drag start and set each frame's result absolutely from that snapshot,
/// while rotation applies only the angle swept since the previous frame. Every transform goes
/// through DeferTransformationsTo, so a selected item can pass its movement on to another item.
/// </summary>
public abstract class Operator
{
	/// <summary>
	/// By default the name of the runtime class.
	/// </summary>
	public virtual string Name => GetType().Name;
	/// <summary>While active, picking an object calls Selected instead of selecting it.</summary>
	public virtual bool OverrideSelection => false;
	/// <summary>A click on empty canvas ends the operator with no object.</summary>
	public virtual bool AcceptsEmptyClick => true;
	/// <summary>
	/// Empty by default, so HoverTest then accepts only null, the empty canvas.
	/// </summary>
	public virtual Type[] SelectableTypes => [];

	/// <summary>
	/// Set by Activate; it holds the default value until then.
	/// </summary>
	public PreUIDeterminations UIDeterminations { get; private set; }

	/// <summary>
	/// By default an operator can always start, with no reason given.
	/// </summary>
	public virtual bool CanActivate(out string? reason)
	{
		reason = null;
		return true;
	}

	/// <summary>Starts the operator on what was selected when it was started.</summary>
	public void Activate(PreUIDeterminations determinations)
	{
		// Stored before Activated runs, so overrides can read it.
		UIDeterminations = determinations;
		Activated();
	}

	protected virtual void Activated() { }
	public virtual void Deactivate(bool completed) { }

	/// <summary>
	/// Null, a click on empty canvas, always passes; any other object passes only if it is an
	/// instance of one of SelectableTypes.
	/// </summary>
	public virtual bool HoverTest(IEditorType? type) => type == null || SelectableTypes.Any(t => t.IsInstanceOfType(type));
	public virtual void Selected(ModelEditor editor, IEditorType? type) { }
	public virtual void Clicked(ModelEditor editor, Vector2F mousePos) { }
}

public abstract class DefaultOperator
{
	/// <summary>Return true to take the press; otherwise the viewport selects or drags the gizmo.</summary>
	public virtual bool ToolClick(EditorPanel editorPanel, Vector2F mouseScreen, bool ctrl) => false;
	/// <summary>
	/// Called with the press point and the current point, not with a per-frame delta.
	/// </summary>
	public virtual void ToolDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow) { }
	public virtual void ToolRelease(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenEnd, bool dragged) { }
	public virtual RectangleF? SelectionBox => null;
	public virtual void PaintOverlay(EditorPanel editorPanel, float width, float height) { }
	/// <summary>
	/// By default every type can be selected.
	/// </summary>
	public virtual bool IsSelectable(IEditorType type) => true;

	public virtual void GizmoRender(EditorPanel editorPanel, IEditorType target) { }
	/// <summary>A press on the selection; true lets a drag follow.</summary>
	public virtual bool GizmoClicked(EditorPanel editorPanel, IEditorType target, Vector2F mouseScreenStart) => true;
	/// <summary>
	/// Returns false by default, so the base tool never starts a gizmo drag.
	/// </summary>
	public virtual bool GizmoStartDragging(EditorPanel editorPanel, Vector2F mouseScreenStart, IEditorType? currentSelection, IEditorType? clicked) => false;
	/// <summary>
	/// The translate and shear tools ignore the targets passed here and move the snapshot they took
	/// at drag start.
	/// </summary>
	public virtual void GizmoDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow, IEnumerable<IEditorType> targets) { }
	public virtual void GizmoEndDragging(EditorPanel editorPanel, Vector2F mouseScreenEnd, IEditorType target) { }
}

/// <summary>Moves the selection: along an arrow of its gizmo, or freely from its centre.</summary>
public class TranslateSelectionOperator : DefaultOperator
{
	/// <summary>
	/// Both means a free move, picked at the centre ring.
	/// </summary>
	public enum GizmoAxis { None, X, Y, Both }

	/// <summary>
	/// Both sizes are in screen pixels: a point within PICK of an arrow picks that arrow, and a
	/// point within 1.5 × PICK of the origin picks Both.
	/// </summary>
	private const float ARROW = 60, PICK = 8;
	private GizmoAxis axis;
	private Vector2F grabOffset;
	/// <summary>
	/// World position of each deferred item at drag start.
	/// </summary>
	private readonly Dictionary<IEditorType, Vector2F> starts = [];

	/// <summary>The direction of an axis of the item's gizmo on the grid: the item's own X and Y
	/// in local mode, else the world's.</summary>
	public static Vector2F AxisDirection(EditorPanel editorPanel, IEditorType item, GizmoAxis axis)
	{
		// World mode always uses angle 0; local mode converts the item's world rotation from
		// degrees to radians.
		float angle = editorPanel.TransformMode == EditorTransformMode.WorldCoordinates ? 0 : item.GetWorldRotation() * MathF.PI / 180;
		// Y is X turned 90°: at a local rotation of 90° the X axis is (0,1) and the Y axis is
		// (-1,0).
		if (axis == GizmoAxis.Y) angle += MathF.PI / 2;
		return new(MathF.Cos(angle), MathF.Sin(angle));
	}

	/// <summary>Which part of the item's gizmo is under a screen point.</summary>
	public static GizmoAxis PickAxis(EditorPanel editorPanel, IEditorType item, Vector2F mouseScreen)
	{
		Vector2F origin = editorPanel.GridToScreen(item.GetWorldPosition());
		// The centre is tested first, so near the origin the ring wins over the arrows.
		if ((mouseScreen - origin).Length <= PICK * 1.5f) return GizmoAxis.Both;
		foreach (GizmoAxis a in new[] { GizmoAxis.X, GizmoAxis.Y })
		{
			Vector2F dir = AxisDirection(editorPanel, item, a);
			// Y is negated to turn the grid direction into screen space, where Y grows downward:
			// in world mode the X tip is at origin+(60,0) and the Y tip at origin+(0,-60).
			Vector2F tip = origin + new Vector2F(dir.X, -dir.Y) * ARROW;
			// X is tested before Y, so where the two arrows overlap X wins.
			if (DistanceToSegment(mouseScreen, origin, tip) <= PICK) return a;
		}
		return GizmoAxis.None;
	}

	private static float DistanceToSegment(Vector2F p, Vector2F a, Vector2F b)
	{
		Vector2F ab = b - a;
		// t is clamped to [0,1], so a point past either end measures to the nearest endpoint; the
		// 1e-6 floor keeps a zero-length segment from dividing by zero. Example: segment
		// (0,0)–(60,0) and point (70,5) give t=1.17, clamped to 1, and a distance of about 11.2,
		// more than PICK, so it misses.
		float t = Math.Clamp((float)(Vector2F.Dot(p - a, ab) / Math.Max(Vector2F.Dot(ab, ab), 1e-6)), 0, 1);
		return (p - (a + ab * t)).Length;
	}

	/// <summary>Draws the two arrows of a gizmo, the picked one highlighted.</summary>
	public static void DrawDualAxis(string kind, EditorPanel editorPanel, IEditorType item, GizmoAxis picked)
	{
		Vector2F origin = editorPanel.GridToScreen(item.GetWorldPosition());
		foreach (GizmoAxis a in new[] { GizmoAxis.X, GizmoAxis.Y })
		{
			Vector2F dir = AxisDirection(editorPanel, item, a);
			Vector2F tip = origin + new Vector2F(dir.X, -dir.Y) * ARROW;
			// Picking Both highlights both arrows.
			bool hot = picked == a || picked == GizmoAxis.Both;
			if (a == GizmoAxis.X) Graphics2D.SetDrawColor(230, 70, 70, hot ? 255 : 170);
			else Graphics2D.SetDrawColor(70, 200, 90, hot ? 255 : 170);
			Graphics2D.DrawLine(origin, tip, hot ? 3 : 2);
			// "scale" draws square tips; any other kind, such as translate or shear, draws round
			// ones.
			if (kind == "scale") Graphics2D.DrawRectangle(tip.X - 5, tip.Y - 5, 10, 10);
			else Graphics2D.DrawCircle(tip, 5);
		}
		Graphics2D.SetDrawColor(255, 255, 255, picked == GizmoAxis.Both ? 255 : 170);
		// The ring spans PICK to 1.5 × PICK, which is the same area PickAxis treats as Both.
		Graphics2D.DrawRing(origin, PICK, PICK * 1.5f);
	}

	public override void GizmoRender(EditorPanel editorPanel, IEditorType target)
		=> DrawDualAxis("translate", editorPanel, target, PickAxis(editorPanel, target, editorPanel.GetMousePos()));

	public override bool GizmoStartDragging(EditorPanel editorPanel, Vector2F mouseScreenStart, IEditorType? currentSelection, IEditorType? clicked)
	{
		// The gizmo is tested against the deferred target of the current selection, not against
		// the selection itself.
		IEditorType? focus = currentSelection?.DeferTransformationsTo();
		axis = focus == null ? GizmoAxis.None : PickAxis(editorPanel, focus, mouseScreenStart);
		// A press off the gizmo on a translatable object selects that object (unless it is already
		// the selection) and moves it freely.
		if (axis == GizmoAxis.None && clicked?.DeferTransformationsTo() is { } other && other.CanTranslate())
		{
			// Compares the clicked object with the current selection as given, not with their
			// deferred targets.
			if (!ReferenceEquals(clicked, currentSelection))
				ModelEditor.Active.SelectObject(clicked);
			focus = other;
			axis = GizmoAxis.Both;
		}
		// No target, a target that cannot translate, or no gizmo part hit: no drag starts.
		if (focus == null || !focus.CanTranslate() || axis == GizmoAxis.None)
			return false;
		grabOffset = focus.GetWorldPosition() - editorPanel.ScreenToGrid(mouseScreenStart);
		starts.Clear();
		// Every selected item's deferred target is snapshotted, each once, because several items
		// can defer to the same target.
		foreach (IEditorType item in ModelEditor.Active.SelectedObjects.Select(x => x.DeferTransformationsTo()).OfType<IEditorType>().Distinct())
			starts[item] = item.GetWorldPosition();
		return true;
	}

	public override void GizmoDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow, IEnumerable<IEditorType> targets)
	{
		// The delta is measured from the press, not from the previous frame, so each frame sets
		// start + move and errors do not build up.
		Vector2F delta = editorPanel.ScreenToGrid(mouseScreenNow) - editorPanel.ScreenToGrid(mouseScreenStart);
		foreach (var (item, start) in starts)
		{
			Vector2F move = delta;
			if (axis is GizmoAxis.X or GizmoAxis.Y)
			{
				Vector2F dir = AxisDirection(editorPanel, item, axis);
				// Axis moves keep only the delta's component along each item's own axis: in world
				// mode X, a delta of (10,4) becomes (10,0); in local mode at 90°, it becomes
				// (0,4).
				move = dir * (float)Vector2F.Dot(delta, dir);
			}
			ModelEditor.Active.File.MoveItemWorldspace(item, start + move);
		}
	}

	/// <summary>
	/// The snapshot is dropped at the end of the drag.
	/// </summary>
	public override void GizmoEndDragging(EditorPanel editorPanel, Vector2F mouseScreenEnd, IEditorType target) => starts.Clear();
}

/// <summary>Turns the selection about its origin by the angle the mouse swept around it.</summary>
public class RotateSelectionOperator : DefaultOperator
{
	/// <summary>
	/// The grid position the selection is turned about, fixed at drag start.
	/// </summary>
	private Vector2F origin;
	/// <summary>
	/// The mouse angle in the previous frame, in degrees.
	/// </summary>
	private float last;

	private float Angle(EditorPanel editorPanel, Vector2F mouseScreen)
	{
		Vector2F d = editorPanel.ScreenToGrid(mouseScreen) - origin;
		// Degrees in the range (-180,180], measured on the grid around origin.
		return MathF.Atan2(d.Y, d.X) * 180 / MathF.PI;
	}

	public override void GizmoRender(EditorPanel editorPanel, IEditorType target)
	{
		Graphics2D.SetDrawColor(90, 160, 255, 200);
		Graphics2D.DrawRing(editorPanel.GridToScreen(target.GetWorldPosition()), 58, 60);
	}

	public override bool GizmoStartDragging(EditorPanel editorPanel, Vector2F mouseScreenStart, IEditorType? currentSelection, IEditorType? clicked)
	{
		// An unselected object that is clicked replaces the selection.
		if (clicked != null && !ModelEditor.Active.IsObjectSelected(clicked))
			ModelEditor.Active.SelectObject(clicked);
		// The clicked object is preferred over the current selection; a focus that cannot rotate
		// gives no drag.
		if ((clicked ?? currentSelection)?.DeferTransformationsTo() is not { } focus || !focus.CanRotate())
			return false;
		origin = focus.GetWorldPosition();
		// Starting from the press angle makes the first drag frame measure from the press.
		last = Angle(editorPanel, mouseScreenStart);
		return true;
	}

	public override void GizmoDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow, IEnumerable<IEditorType> targets)
	{
		float now = Angle(editorPanel, mouseScreenNow);
		// Wraps the change into [-180,180) so crossing the ±180° seam turns by the short way: from
		// 170 to -170, -340 becomes -340 % 360 = -340, +540 = 200, % 360 = 200, -180 = +20.
		float delta = ((now - last) % 360 + 540) % 360 - 180;
		last = now;
		// Rotates incrementally by this frame's delta; the deferred targets are deduplicated and
		// listed before any item is turned.
		foreach (IEditorType item in targets.Select(x => x.DeferTransformationsTo()).OfType<IEditorType>().Distinct().ToList())
			ModelEditor.Active.File.RotateItem(item, delta);
	}
}

/// <summary>Shears the selection: dragging along an arrow changes the shear of that axis.</summary>
public class ShearSelectionOperator : DefaultOperator
{
	/// <summary>
	/// Which arrow the drag began on; only X or Y start a drag.
	/// </summary>
	private TranslateSelectionOperator.GizmoAxis axis;
	private Vector2F origin;
	/// <summary>
	/// Each deferred item's (ShearX, ShearY) at drag start.
	/// </summary>
	private readonly Dictionary<IEditorType, Vector2F> starts = [];

	public override void GizmoRender(EditorPanel editorPanel, IEditorType target)
		=> TranslateSelectionOperator.DrawDualAxis("shear", editorPanel, target, TranslateSelectionOperator.PickAxis(editorPanel, target, editorPanel.GetMousePos()));

	public override bool GizmoStartDragging(EditorPanel editorPanel, Vector2F mouseScreenStart, IEditorType? currentSelection, IEditorType? clicked)
	{
		IEditorType? focus = currentSelection?.DeferTransformationsTo();
		// With no focus the axis is None.
		axis = focus == null ? default : TranslateSelectionOperator.PickAxis(editorPanel, focus, mouseScreenStart);
		// Only the arrows start a shear drag; the centre ring does not.
		if (focus == null || !focus.CanShear() || axis is not (TranslateSelectionOperator.GizmoAxis.X or TranslateSelectionOperator.GizmoAxis.Y))
			return false;
		origin = focus.GetWorldPosition();
		starts.Clear();
		foreach (IEditorType item in ModelEditor.Active.SelectedObjects.Select(x => x.DeferTransformationsTo()).OfType<IEditorType>().Distinct())
			starts[item] = new(item.GetShearX(), item.GetShearY());
		return true;
	}

	public override void GizmoDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow, IEnumerable<IEditorType> targets)
	{
		Vector2F a = editorPanel.ScreenToGrid(mouseScreenStart) - origin, b = editorPanel.ScreenToGrid(mouseScreenNow) - origin;
		// The angle swept around origin from the press to now, in degrees, wrapped the same way as
		// rotation: from direction (1,0) to (0,1) it is 90, so dragging the X arrow sets the shear
		// X to its start value plus 90.
		float degrees = (MathF.Atan2(b.Y, b.X) - MathF.Atan2(a.Y, a.X)) * 180 / MathF.PI;
		degrees = (degrees % 360 + 540) % 360 - 180;
		foreach (var (item, start) in starts)
		{
			// Each item is recorded for the history before the edit; afterwards it is marked as
			// transformed and as a shear pose edit.
			ModelEditor.Active.Actions.TrackTransform(item);
			// The shear is set absolutely from the snapshot, so repeated frames do not compound.
			if (axis == TranslateSelectionOperator.GizmoAxis.X) item.EditShearX(start.X + degrees);
			else item.EditShearY(start.Y + degrees);
			ModelEditor.Active.File.NotifyTransformed(item);
			ModelEditor.Active.File.PoseEdited(item, KeyframeProperty.Bone_Shear);
		}
	}
}

/// <summary>Drags out a new bone from the selected bone (or the root): press at its origin, release at its tip.</summary>
public class CreateNewBonesOperator : DefaultOperator
{
	/// <summary>
	/// The bone being drawn between press and release; null at other times.
	/// </summary>
	private EditorBone? bone;

	public override bool ToolClick(EditorPanel editorPanel, Vector2F mouseScreen, bool ctrl)
	{
		// Works only in setup mode; returning false lets the viewport handle the press as usual.
		if (ModelEditor.Active.AnimationMode)
			return false;
		// The parent is the last selected object if it is a bone, else the root of the first
		// model; with no models the tool does nothing.
		EditorBone? parent = ModelEditor.Active.LastSelectedObject as EditorBone ?? ModelEditor.Active.File.Models.FirstOrDefault()?.Root;
		if (parent == null)
			return false;
		// ResultOrThrow raises if the bone cannot be added.
		bone = ModelEditor.Active.File.AddBone(parent.Model, parent).ResultOrThrow;
		ModelEditor.Active.File.MoveItemWorldspace(bone, editorPanel.ScreenToGrid(mouseScreen));
		ModelEditor.Active.SelectObject(bone);
		// Returning true takes the press, so the viewport neither selects nor drags a gizmo.
		return true;
	}

	public override void ToolDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow)
	{
		// A drag without a bone from ToolClick does nothing.
		if (bone is not { } b) return;
		// The vector from the bone's origin to the mouse on the grid gives both rotation and
		// length: (0,50) means 90° and a length of 50.
		Vector2F tip = editorPanel.ScreenToGrid(mouseScreenNow) - b.GetWorldPosition();
		ModelEditor.Active.Actions.TrackTransform(b);
		b.EditRotation(MathF.Atan2(tip.Y, tip.X) * 180 / MathF.PI, false);
		ModelEditor.Active.File.SetProperty(b, "length", tip.Length, () => b.Length, x => b.Length = x);
		ModelEditor.Active.File.NotifyTransformed(b);
	}

	/// <summary>
	/// Release forgets the bone, so later drags no longer reshape it.
	/// </summary>
	public override void ToolRelease(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenEnd, bool dragged) => bone = null;
}

/*
 * runs one scale drag across the gizmo callbacks: the press point saved in GizmoClicked picks the
 * axis when GizmoStartDragging runs, which also fixes the centre and both arrow directions and
 * snapshots each scalable owner's scale; GizmoDrag turns the pointer's grid offset from that
 * centre into factors applied to those snapshots, and GizmoEndDragging resets it all.
 */
using Nucleus.Types;

namespace Nucleus.ModelEditor;
using G = TranslateSelectionOperator.GizmoAxis;

// scale each selection about the shared centre over the gizmo axis dragged: an arrowhead end scales along that arrow's own direction, the centre scales both
public class ScaleSelectionOperator : DefaultOperator
{
    /// <summary>
    /// keyed by each selected item's transform owner, so items sharing an owner are stored and
    /// scaled once
    /// </summary>
    private readonly Dictionary<IEditorType, Vector2F> startScales = new();
    private Vector2F pressedAt;
    private Vector2F gridStart;
    private Vector2F origin;
    private Vector2F dirX;
    private Vector2F dirY;
    private G axis;
    private bool dragging;

    public override void GizmoRender(EditorPanel editorPanel, IEditorType target)
    {
        // mid-drag the axis fixed at the start stays highlighted rather than whatever lies under
        // the pointer
        TranslateSelectionOperator.DrawDualAxis("scale", editorPanel, target, dragging ? axis : TranslateSelectionOperator.PickAxis(editorPanel, target, editorPanel.GetMousePos()));
    }

    public override bool GizmoClicked(EditorPanel editorPanel, IEditorType target, Vector2F mouseScreenStart)
    {
        pressedAt = mouseScreenStart;
        return base.GizmoClicked(editorPanel, target, mouseScreenStart);
    }

    public override bool GizmoStartDragging(EditorPanel editorPanel, Vector2F mouseScreenStart, IEditorType? currentSelection, IEditorType? clicked)
    {
        var focus = currentSelection?.DeferTransformationsTo();
        // the axis comes from the saved press point, not the drag's own start argument
        axis = focus == null ? G.None : TranslateSelectionOperator.PickAxis(editorPanel, focus, pressedAt);
        // a press off the arrows on another scalable object moves the selection to it and scales
        // about it instead
        if (axis == G.None && clicked != null && !ReferenceEquals(clicked, currentSelection) && clicked.CanScale())
        {
            ModelEditor.Active.SelectObject(clicked, false);
            focus = clicked.DeferTransformationsTo();
        }
        if (focus == null)
        {
            return false;
        }
        gridStart = editorPanel.ScreenToGrid(pressedAt);
        origin = focus.GetWorldPosition();
        dirX = TranslateSelectionOperator.AxisDirection(editorPanel, focus, G.X);
        dirY = TranslateSelectionOperator.AxisDirection(editorPanel, focus, G.Y);
        // the snapshot is rebuilt per drag; owners that can't scale get no entry and keep their
        // current scale in GizmoDrag
        startScales.Clear();
        foreach (var item in ModelEditor.Active.SelectedObjects)
        {
            var owner = item.DeferTransformationsTo();
            if (owner != null && owner.CanScale())
            {
                startScales[owner] = new Vector2F(owner.GetScaleX(), owner.GetScaleY());
            }
        }
        dragging = true;
        return true;
    }

    public override void GizmoDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow, IEnumerable<IEditorType> targets)
    {
        // along X, a press 2 units out on the arrow dragged to 3 gives factorX 1.5, so a start
        // scale of 2 becomes 3 while Y stays; crossing the centre makes the factor negative
        var startDelta = gridStart - origin;
        var nowDelta = editorPanel.ScreenToGrid(mouseScreenNow) - origin;
        var factorX = 1f;
        var factorY = 1f;
        switch (axis)
        {
            case G.X:
                factorX = Ratio(Dot(nowDelta, dirX), Dot(startDelta, dirX));
                break;
            case G.Y:
                factorY = Ratio(Dot(nowDelta, dirY), Dot(startDelta, dirY));
                break;
            default:
                // the default branch compares distances only, so its factor never goes negative
                var uniform = Ratio(nowDelta.Length, startDelta.Length);
                factorX = uniform;
                factorY = uniform;
                break;
        }
        // start scales so the drag is relative
        ModelEditor.Active.File.SetSelectedScale(item => startScales.TryGetValue(item, out var start) ? new Vector2F(start.X * factorX, start.Y * factorY) : new Vector2F(item.GetScaleX(), item.GetScaleY()));
    }

    // a scale factor off a pointer delta that's nearly zero becomes no drag at all
    private static float Ratio(float now, float start)
    {
        return System.MathF.Abs(start) < 0.001f ? 1f : now / start;
    }

    // the pointer's offset from the shared centre projected onto a gizmo arrow's own direction
    private static float Dot(Vector2F a, Vector2F b)
    {
        return a.X * b.X + a.Y * b.Y;
    }

    public override void GizmoEndDragging(EditorPanel editorPanel, Vector2F mouseScreenEnd, IEditorType target)
    {
        // clearing dragging hands the highlight back to hover picking
        dragging = false;
        axis = G.None;
        startScales.Clear();
        base.GizmoEndDragging(editorPanel, mouseScreenEnd, target);
    }
}

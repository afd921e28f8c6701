/*
 * Lets the user edit how strongly each bone of the active weighted attachment pulls on its
 * vertices, through pointer events sent by the editor panel. A press records what was under the
 * pointer, and each later drag event either does nothing until the pointer passes a threshold or
 * runs the drag mode chosen at that moment. The release then either acts as a click (picking a
 * bone or vertex, or switching attachment) or ends the drag and resets all drag state. Weight
 * edits start with a TrackMesh call and a capture of the starting weights, then go through
 * MeshWeights for each vertex. Copy and Paste share one static clipboard and match vertices by
 * their order in the attachment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Core;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

/// <summary>
/// Edits bone weights on the vertices of a mesh. A click selects a vertex, picks one of the
/// mesh's own bones, or selects another attachment clicked outside the mesh. Dragging either
/// box-selects vertices or adjusts the weights of the selected vertices for the selected
/// bones, directly or with a feathered brush. Selected vertices' weights can be copied and
/// pasted between meshes.
/// </summary>
public class VertexWeightOperator : DefaultOperator
{
    /// <summary>
    /// Read afresh on every use, so it always follows the currently active editor.
    /// </summary>
    private static WeightsPanel panel => ModelEditor.Active.Weights;

    /// <summary>
    /// The panel's active attachment, if it has any weights.
    /// </summary>
    public static EditorVertexAttachment Target
    {
        get
        {
            var attachment = panel.ActiveAttachment;
            // Null when nothing is active or the weights list is empty, and every pointer handler
            // returns early in that case.
            return attachment?.Weights is { Count: > 0 } ? attachment : null;
        }
    }

    // Close enough to a vertex to pick it rather than box-select.
    private const float VERTEX_PICK = 10;

    // How far a drag has to go before it counts as a drag; a bit more for Direct editing
    // and ctrl-clicks.
    private const float DRAG_START = 8;
    private const float BRUSH_START = 2;

    // Weight per screen pixel dragged for the Direct handle.
    private const float DIRECT_RATE = 0.005f;

    /// <summary>
    /// Chosen once per drag, when the pointer first passes the threshold, and kept until release.
    /// </summary>
    private enum DragMode { None, Box, Direct, Brush }

    /// <summary>
    /// Static, so it is shared across meshes: one entry per copied vertex in attachment order,
    /// mapping each bone to its weight; null until the first Copy.
    /// </summary>
    private static List<Dictionary<EditorBone, float>> clipboard;

    /// <summary>
    /// Each array is indexed in parallel with attachment.Weights; AdjustDirect restores these
    /// values on every drag event.
    /// </summary>
    private readonly Dictionary<EditorVertex, float[]> startWeights = new();
    /// <summary>
    /// For Add and Subtract painting, the largest strength times falloff already applied to each
    /// vertex during this drag.
    /// </summary>
    private readonly Dictionary<EditorVertex, float> applied = new();

    /// <summary>
    /// These four are set on press and read when the pointer moves or is released.
    /// </summary>
    private EditorVertex clickedVertex;
    private EditorWeights clickedBone;
    private EditorAttachment clickedOther;
    private bool ctrlClick;

    /// <summary>
    /// False at release means the gesture was a click, not a drag.
    /// </summary>
    private bool started;
    private DragMode dragMode;
    private Vector2F boxStart;
    private Vector2F boxEnd;

    /// <summary>
    /// Meshes only when not linked, and bones only when they appear in the current target's weights
    /// list.
    /// </summary>
    public override bool IsSelectable(IEditorType target)
    {
        switch (target)
        {
            case EditorMeshAttachment mesh:
                return mesh.LinkedParent == null;
            case EditorClippingAttachment:
                return true;
            case EditorBone bone:
                var activeTarget = Target;
                return activeTarget != null && activeTarget.Weights.Any(weights => weights.Bone == bone);
            default:
                return false;
        }
    }

    /// <summary>
    /// All picking is done in screen pixels, so VERTEX_PICK and the drag thresholds stay the same
    /// at any zoom.
    /// </summary>
    private static Vector2F ScreenOf(EditorPanel editorPanel, EditorVertexAttachment attachment, EditorVertex vertex)
    {
        return editorPanel.GridToScreen(attachment.CalculateVertexWorldPosition(attachment.WorldTransform, vertex));
    }

    /// <summary>Closest vertex within <see cref="VERTEX_PICK"/> pixels of the screen position, if any.</summary>
    private static EditorVertex VertexAt(EditorPanel editorPanel, EditorVertexAttachment attachment, Vector2F screen)
    {
        EditorVertex best = null;
        // Starting at VERTEX_PICK rules out anything farther away, and because the test uses <=, a
        // tie goes to the later vertex; with vertices at 4 and 9 pixels, the one at 4 wins.
        var bestDistance = VERTEX_PICK;

        foreach (var vertex in attachment.GetVertices())
        {
            var distance = (ScreenOf(editorPanel, attachment, vertex) - screen).Length;

            if (distance <= bestDistance)
            {
                best = vertex;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>Is the screen position inside the mesh's outer edge loop?</summary>
    private static bool InsideHull(EditorPanel editorPanel, EditorVertexAttachment attachment, Vector2F screen)
    {
        var hull = new List<Vector2F>();

        foreach (var vertex in attachment.ShapeEdges)
        {
            hull.Add(ScreenOf(editorPanel, attachment, vertex));
        }

        var inside = false;

        // Even-odd ray cast across each edge (j, i). The Y test lets through only edges that
        // straddle the point's height, so the division never has a zero denominator; a point
        // inside a square crosses one edge to its right and ends up inside.
        for (int i = 0, j = hull.Count - 1; i < hull.Count; j = i++)
        {
            if (hull[i].Y > screen.Y != hull[j].Y > screen.Y &&
                screen.X < (hull[j].X - hull[i].X) * (screen.Y - hull[i].Y) / (hull[j].Y - hull[i].Y) + hull[i].X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    public override bool ToolClick(EditorPanel editorPanel, Vector2F mouseScreen, bool ctrl)
    {
        // Returning false leaves the click unclaimed when there is no target.
        var attachment = Target;

        if (attachment == null)
        {
            return false;
        }

        clickedVertex = VertexAt(editorPanel, attachment, mouseScreen);
        // A hovered bone that has no weights on this mesh gives null here.
        clickedBone = editorPanel.HoveredObject is EditorBone bone
            ? attachment.Weights.FirstOrDefault(x => x.Bone == bone)
            : null;

        // Another attachment under the mouse is only picked when clicking outside this mesh.
        clickedOther = editorPanel.HoveredObject is EditorAttachment attachment2 && attachment2 != attachment &&
            !InsideHull(editorPanel, attachment, mouseScreen)
            ? attachment2
            : null;

        ctrlClick = ctrl;
        started = false;
        dragMode = DragMode.None;
        return true;
    }

    public override void ToolDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow)
    {
        var attachment = Target;

        if (attachment == null)
        {
            return;
        }

        var direct = WeightsPanel.Mode == WeightsMode.Direct;

        if (!started)
        {
            // Example: a brush drag starts after more than 2 pixels, a Direct or ctrl drag after
            // more than 8.
            var threshold = direct || ctrlClick ? DRAG_START : BRUSH_START;

            if ((mouseScreenNow - mouseScreenStart).Length <= threshold)
            {
                return;
            }

            started = true;

            // A ctrl drag always box-selects, and so does Direct mode with nothing selected.
            // Otherwise selected bones are needed; without any, dragMode stays None and the rest
            // of the drag changes nothing.
            if (ctrlClick || (direct && attachment.SelectedVertices.Count == 0))
            {
                dragMode = DragMode.Box;
            }
            else if (panel.SelectedBones.Count > 0)
            {
                dragMode = direct ? DragMode.Direct : DragMode.Brush;

                // Runs once, before the first weight change of the drag.
                ModelEditor.Active.Actions.TrackMesh(attachment);
                MeshWeights.EnsurePositions(attachment);
                startWeights.Clear();
                applied.Clear();

                // Only selected vertices are captured; painting without a selection never reads
                // startWeights.
                foreach (var vertex in attachment.SelectedVertices)
                {
                    var weights = new float[attachment.Weights.Count];

                    for (var i = 0; i < weights.Length; i++)
                    {
                        weights[i] = attachment.Weights[i].TryGetVertexWeight(vertex);
                    }

                    startWeights[vertex] = weights;
                }
            }
        }

        switch (dragMode)
        {
            case DragMode.Box:
                boxStart = mouseScreenStart;
                boxEnd = mouseScreenNow;
                break;
            case DragMode.Direct:
                // Dragging up adds weight: 100 pixels up gives +0.5, 100 pixels down gives -0.5.
                AdjustDirect(attachment, (mouseScreenStart.Y - mouseScreenNow.Y) * DIRECT_RATE);
                break;
            case DragMode.Brush:
                Brush(editorPanel, attachment, mouseScreenNow);
                break;
        }
    }

    private void AdjustDirect(EditorVertexAttachment attachment, float delta)
    {
        // Start from the weights at the beginning of the drag, so the delta isn't applied
        // on top of itself.
        foreach (var (vertex, start) in startWeights)
        {
            // Bounded by both lengths in case the weights list and the captured array differ in
            // size.
            for (var i = 0; i < start.Length && i < attachment.Weights.Count; i++)
            {
                attachment.Weights[i].SetVertexWeight(vertex, start[i]);
            }

            var adjusted = new Dictionary<EditorWeights, float>();

            foreach (var weights in panel.SelectedBones)
            {
                adjusted[weights] = weights.TryGetVertexWeight(vertex) + delta;
            }

            // Only the selected bones' new values are passed in; the rest of the vertex's weights
            // are left to MeshWeights.Adjust.
            MeshWeights.Adjust(attachment, vertex, adjusted);
        }
    }

    /// <summary>1 from the centre down to 0 at the brush's edge, with the feather.</summary>
    private static float BrushFalloff(float distance)
    {
        // Example: size 100 gives radius 50; feather 40 gives inner 30; at distance 40 the falloff
        // is (50 - 40) / (50 - 30) = 0.5. With feather 0, inner equals radius and the earlier
        // return catches every distance up to it, so the final division never divides by zero.
        var radius = WeightsPanel.weights_size.GetFloat() / 2f;
        var inner = radius * (1 - Math.Clamp(WeightsPanel.weights_feather.GetFloat() / 100f, 0, 1));

        if (distance <= inner)
        {
            return 1;
        }

        if (distance >= radius)
        {
            return 0;
        }

        return (radius - distance) / (radius - inner);
    }

    private void Brush(EditorPanel editorPanel, EditorVertexAttachment attachment, Vector2F mouse)
    {
        // Settings are given in percent and clamped to 0..1.
        var strength = Math.Clamp(WeightsPanel.weights_strength.GetFloat() / 100f, 0, 1);
        var mode = WeightsPanel.Mode;

        // The selected vertices if there are any, otherwise every vertex the brush touches.
        foreach (var vertex in (attachment.SelectedVertices.Count > 0 ? (IEnumerable<EditorVertex>)attachment.SelectedVertices : attachment.GetVertices()).ToList())
        {
            var falloff = BrushFalloff((ScreenOf(editorPanel, attachment, vertex) - mouse).Length);

            if (falloff <= 0)
            {
                continue;
            }

            var adjusted = new Dictionary<EditorWeights, float>();

            // Replace mode keeps no record in applied, so each drag event blends again from the
            // vertex's current weight.
            if (mode == WeightsMode.Replace)
            {
                foreach (var weights in panel.SelectedBones)
                {
                    var start = weights.TryGetVertexWeight(vertex);
                    adjusted[weights] = NMath.Lerp(start, strength, falloff);
                }
            }
            else
            {
                // How far this vertex has already been moved, so passing over the same spot
                // twice doesn't add or remove much more.
                var aim = strength * falloff;
                // Example: strength 0.5 at the centre gives aim 0.5, so 0.5 is applied. A later
                // event with falloff 0.6 aims for 0.3, which is below what was applied, so it is
                // skipped.
                var further = aim - applied.GetValueOrDefault(vertex);

                if (further <= 0)
                {
                    continue;
                }

                applied[vertex] = aim;

                foreach (var weights in panel.SelectedBones)
                {
                    // Any mode other than Add and Replace takes the amount off.
                    adjusted[weights] = weights.TryGetVertexWeight(vertex) + (mode == WeightsMode.Add ? further : -further);
                }
            }

            MeshWeights.Adjust(attachment, vertex, adjusted);
        }
    }

    public override void ToolRelease(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenEnd, bool dragged)
    {
        var attachment = Target;

        if (attachment == null)
        {
            return;
        }

        if (!started)
        {
            // A click is handled in this order: a bone, then a vertex, then another attachment,
            // then clearing the selection.
            if (clickedBone != null)
            {
                panel.ClickBone(clickedBone, ctrlClick);
            }
            else if (clickedVertex != null)
            {
                if (!ctrlClick)
                {
                    attachment.SelectedVertices.Clear();
                }

                // Toggles the vertex; after a plain click has cleared the selection, this always
                // adds it.
                if (!attachment.SelectedVertices.Remove(clickedVertex))
                {
                    attachment.SelectedVertices.Add(clickedVertex);
                }
            }
            else if (!ctrlClick && attachment.SelectedVertices.Count == 0 && clickedOther != null)
            {
                // The click moves to another attachment only without ctrl and with no vertices
                // selected.
                ModelEditor.Active.SelectObject(clickedOther, false);
            }
            else if (!ctrlClick)
            {
                attachment.SelectedVertices.Clear();
            }
        }
        else if (dragMode == DragMode.Box)
        {
            // The box runs from the press point to the last drag position, and is tested in screen
            // space.
            var minX = MathF.Min(mouseScreenStart.X, boxEnd.X);
            var maxX = MathF.Max(mouseScreenStart.X, boxEnd.X);
            var minY = MathF.Min(mouseScreenStart.Y, boxEnd.Y);
            var maxY = MathF.Max(mouseScreenStart.Y, boxEnd.Y);

            if (!ctrlClick)
            {
                attachment.SelectedVertices.Clear();
            }

            foreach (var vertex in attachment.GetVertices())
            {
                var screen = ScreenOf(editorPanel, attachment, vertex);

                if (screen.X >= minX && screen.X <= maxX && screen.Y >= minY && screen.Y <= maxY)
                {
                    attachment.SelectedVertices.Add(vertex);
                }
            }
        }

        // Clears everything so the next press starts fresh, whichever path was taken.
        started = false;
        dragMode = DragMode.None;
        startWeights.Clear();
        applied.Clear();
    }

    /// <summary>
    /// The dragged box while box-selecting.
    /// </summary>
    public override RectangleF? SelectionBox => dragMode == DragMode.Box ? EditorPanel.ScreenBox(boxStart, boxEnd) : null;

    /// <summary>
    /// The brush's radius and feather rings around the mouse, drawn in screen space.
    /// </summary>
    public override void PaintOverlay(EditorPanel editorPanel, float width, float height)
    {
        // No ring in Direct mode, with no target, with the pointer off the panel, or while
        // box-selecting.
        if (WeightsPanel.Mode == WeightsMode.Direct || Target == null || !editorPanel.IsHovered() || dragMode == DragMode.Box)
        {
            return;
        }

        var mouse = editorPanel.GetMousePos();
        var radius = WeightsPanel.weights_size.GetFloat() / 2f;
        // Same formula as BrushFalloff, so the rings match where painting fades.
        var inner = radius * (1 - Math.Clamp(WeightsPanel.weights_feather.GetFloat() / 100f, 0, 1));

        Graphics2D.SetDrawColor(255, 255, 255, 170);
        Graphics2D.DrawRing(mouse, radius - 1, radius, 0, 360, 64);

        // The inner ring is drawn only when it is more than a pixel wide and clear of the outer
        // ring, which means a feather between 0 and 100.
        if (inner > 1 && inner < radius - 1)
        {
            Graphics2D.DrawRing(mouse, inner - 1, inner, 0, 360, 64);
        }
    }

    private static List<EditorVertex> SelectedInOrder(EditorVertexAttachment attachment)
    {
        // In the attachment's own order, so copied and pasted vertices line up.
        var vertices = new List<EditorVertex>();

        foreach (var vertex in attachment.GetVertices())
        {
            if (attachment.SelectedVertices.Contains(vertex))
            {
                vertices.Add(vertex);
            }
        }

        return vertices;
    }

    public static void SelectAll()
    {
        var attachment = Target;

        // Does nothing without a target.
        attachment?.SelectedVertices.UnionWith(attachment.GetVertices());
    }

    public static void Copy()
    {
        var attachment = Target;

        if (attachment == null || attachment.SelectedVertices.Count == 0)
        {
            return;
        }

        // Built in full and then put in place with a single assignment, so an empty selection
        // leaves the old clipboard as it was.
        var clipboard = new List<Dictionary<EditorBone, float>>();

        foreach (var vertex in SelectedInOrder(attachment))
        {
            var weights = new Dictionary<EditorBone, float>();

            foreach (var weight in attachment.Weights)
            {
                // Every bone on this mesh is recorded, including zero weights.
                weights.Add(weight.Bone, weight.TryGetVertexWeight(vertex));
            }

            clipboard.Add(weights);
        }

        VertexWeightOperator.clipboard = clipboard;
    }

    public static void Paste()
    {
        var attachment = Target;

        if (attachment == null || clipboard == null)
        {
            return;
        }

        var vertices = SelectedInOrder(attachment);

        // Vertices are matched by position in the list, not by identity, so the counts must be
        // equal; otherwise nothing changes.
        if (vertices.Count != clipboard.Count)
        {
            Logs.Warn($"Paste weights: copied {clipboard.Count} vertices, {vertices.Count} selected".AsSpan());
            return;
        }

        ModelEditor.Active.Actions.TrackMesh(attachment);
        MeshWeights.EnsurePositions(attachment);

        // All positions are taken before the loop sets any weight, so each one comes from the mesh
        // as it was before pasting.
        var positions = new List<Vector2F>();

        foreach (var vertex in vertices)
        {
            positions.Add(attachment.CalculateVertexWorldPosition(attachment.WorldTransform, vertex));
        }

        for (var i = 0; i < vertices.Count; i++)
        {
            var vertex = vertices[i];

            foreach (var weights in attachment.Weights)
            {
                // Bones missing from the copied entry get 0, and copied bones this mesh lacks are
                // ignored.
                weights.SetVertexWeight(vertex, clipboard[i].GetValueOrDefault(weights.Bone));
            }

            // Example: weights copied as A 0.6 and B 0.4, then pasted onto a mesh with only bone
            // A, sum to 0.6, so the vertex is normalized.
            if (MathF.Abs(attachment.Weights.Sum(w => w.TryGetVertexWeight(vertex)) - 1f) > 0.0001f)
            {
                MeshWeights.Normalize(attachment, vertex, positions[i]);
            }
        }
    }
}

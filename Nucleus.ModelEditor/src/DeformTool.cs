using System.Collections.Generic;
using Nucleus.Core;
using Nucleus.Models.Runtime;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

/// <summary>Vertex tool for the single selected vertex attachment.
/// LMB on a vertex selects it (ctrl-click toggles); empty-space or ctrl drag box-selects; drags move the
/// selection. Outside the animation mode the drag edits the mesh's setup geometry (local positions, or
/// per-bone positions for weighted meshes). In the animation mode the drag edits the deform attachment's
/// deform offsets and is recorded as a pose edit on release.</summary>
public class DeformTool : DefaultOperator
{
	/// <summary>
	/// Both constants are measured in screen pixels, so picking and the drag threshold behave the
	/// same at any zoom.
	/// </summary>
	private const float VERTEX_PICK = 10f;
	private const float DRAG_START = 4f;

	private readonly Dictionary<EditorVertex, Vector2F> startLocal = new();
	private readonly Dictionary<(EditorVertex, EditorBone), Vector2F> startBone = new();
	private readonly Dictionary<EditorVertex, Vector2F> setupLocal = new();
	private readonly Dictionary<(EditorVertex, EditorWeights), Vector2F> setupBone = new();
	private EditorVertex pressed;
	private bool ctrlClick;
	private bool started, boxing;
	private Vector2F boxStart, boxEnd;
	private EditorVertex lastClicked;
	private double lastClickTime;

	public static EditorVertexAttachment Target
	{
		get
		{
			var app = ModelEditor.Active;
			// Animation: editing is a pose edit, so it needs keyframe insertion.
			if ((app.AnimationMode && !app.CanInsertKeyframes()) || app.SelectedObjectsCount != 1)
				return null;
			EditorPanel panel = app.Editor;
			if (!panel.InTranslateMode && !panel.InRotateMode && !panel.InScaleMode && !panel.InShearMode)
				return null;

			// Editing is only offered on the attachment that is active on its slot.
			if (app.LastSelectedObject is not EditorVertexAttachment attachment
				|| attachment.Slot.GetActiveAttachment() != attachment)
				return null;
			return attachment;
		}
	}

	// Geometry edits happen outside the animation mode; in the animation mode the tool edits deform offsets.
	private static bool Setup => !ModelEditor.Active.AnimationMode;

	/// <summary>The vertex of the attachment's geometry source at the same index as the given vertex,
	/// or the vertex itself when the attachment is its own source or no such vertex exists.</summary>
	private static EditorVertex GeometryKey(EditorVertexAttachment attachment, EditorVertex vertex)
	{
		var geometry = attachment.GeometrySource;
		// Setup edits are keyed by the geometry source's vertex at the same index, so a linked
		// mesh edits the shared geometry.
		return geometry == attachment ? vertex : geometry.VertexAt(attachment.IndexOfVertex(vertex)) ?? vertex;
	}

	/// <summary>The vertex of the attachment's deform attachment at the same index as the given vertex,
	/// or the vertex itself when the attachment is its own deform attachment or no such vertex exists.</summary>
	private static EditorVertex DeformKey(EditorVertexAttachment attachment, EditorVertex vertex)
	{
		var deformAttachment = attachment.DeformAttachment;
		// Deform offsets are keyed by the deform attachment's vertex, so attachments that share it
		// share one pose.
		return deformAttachment == attachment ? vertex : deformAttachment.VertexAt(attachment.IndexOfVertex(vertex)) ?? vertex;
	}

	private static Vector2F ScreenOf(EditorPanel panel, EditorVertexAttachment attachment, EditorVertex vertex)
	{
		return panel.GridToScreen(attachment.CalculateVertexWorldPosition(attachment.WorldTransform, vertex));
	}

	private static EditorVertex VertexAt(EditorPanel panel, EditorVertexAttachment attachment, Vector2F screen)
	{
		EditorVertex nearest = null;
		float best = VERTEX_PICK;
		foreach (var vertex in attachment.GetVertices())
		{
			float distance = (ScreenOf(panel, attachment, vertex) - screen).Length;
			// The `<=` lets a later vertex at equal distance win. Because `best` shrinks as
			// matches are found, the result is the closest vertex within VERTEX_PICK pixels, or
			// null when none is in range.
			if (distance <= best) { nearest = vertex; best = distance; }
		}
		return nearest;
	}

	public override bool ToolClick(EditorPanel editorPanel, Vector2F mouseScreen, bool ctrl)
	{
		var attachment = Target;
		if (attachment == null) return false;

		pressed = VertexAt(editorPanel, attachment, mouseScreen);
		ctrlClick = ctrl;
		started = boxing = false;

		if (pressed == null && !ctrl)
			attachment.SelectedVertices.Clear();
		// The press is claimed only when it can lead to a vertex drag or a box. A plain press in
		// empty space still clears the selection.
		return pressed != null || ctrl;
	}

	public override void ToolDrag(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenNow)
	{
		var attachment = Target;
		if (attachment == null) return;

		if (!started)
		{
			// Movements under DRAG_START pixels are ignored. If the mouse never passes the
			// threshold, `started` stays false and the release is handled as a click.
			if ((mouseScreenNow - mouseScreenStart).Length < DRAG_START)
				return;
			started = true;
			// A ctrl press always box-selects, even when it lands on a vertex. Only a plain press
			// on a vertex moves the selection.
			boxing = pressed == null || ctrlClick;
			if (!boxing) BeginMove(attachment);
		}

		if (boxing)
		{
			boxStart = mouseScreenStart;
			boxEnd = mouseScreenNow;
			return;
		}
		// The delta is always measured from the drag start, and the start values are captured once
		// in BeginMove. Each drag event therefore sets start plus total delta rather than adding
		// to the previous frame, so repeated events do not accumulate error.
		Move(attachment, editorPanel.ScreenToGrid(mouseScreenNow) - editorPanel.ScreenToGrid(mouseScreenStart));
	}

	/// <summary>Captures the starting positions of the selection, promoting a pressed-but-unselected vertex to a
	/// fresh selection. In setup these are live geometry values; in animation they
	/// are the deform attachment's overrides, using zero where none exist.</summary>
	private void BeginMove(EditorVertexAttachment attachment)
	{
		// Dragging an unselected vertex replaces the selection with it, so the move never affects
		// an unrelated earlier selection.
		if (!attachment.SelectedVertices.Contains(pressed))
		{
			attachment.SelectedVertices.Clear();
			attachment.SelectedVertices.Add(pressed);
		}
		if (Setup)
		{
			// Editing always lands on the geometry source's vertices.
			EditorVertexAttachment geometrySource = attachment.GeometrySource;
			ModelEditor.Active.Actions.TrackMesh(geometrySource);
			setupLocal.Clear();
			setupBone.Clear();
			foreach (var vertex in attachment.SelectedVertices)
			{
				EditorVertex target = GeometryKey(attachment, vertex);
				if (geometrySource.Weights.Count == 0)
					setupLocal[target] = new Vector2F(target.X, target.Y);
				else
					foreach (var entry in geometrySource.Weights)
						if (entry.TryGetVertexInfo(target, out float weight, out var position) && weight > 0)
							setupBone[(target, entry)] = position;
			}
			return;
		}
		var deformAttachment = attachment.DeformAttachment;
		// The maps are created here so that Move can write into them. Move does nothing while
		// either map is still null.
		deformAttachment.CurrentDeform ??= new Dictionary<EditorVertex, Vector2F>();
		deformAttachment.CurrentBoneDeform ??= new Dictionary<(EditorVertex, EditorBone), Vector2F>();
		startLocal.Clear();
		startBone.Clear();
		foreach (var vertex in attachment.SelectedVertices)
		{
			EditorVertex target = DeformKey(attachment, vertex);
			if (attachment.Weights.Count == 0)
				startLocal[target] = deformAttachment.CurrentDeform.GetValueOrDefault(target);
			else
				foreach (var entry in attachment.Weights)
					if (entry.TryGetVertexWeight(vertex) > 0)
						startBone[(target, entry.Bone)] = deformAttachment.CurrentBoneDeform.GetValueOrDefault((target, entry.Bone));
		}
	}

	private void Move(EditorVertexAttachment attachment, Vector2F worldDelta)
	{
		if (Setup)
		{
			foreach (var entry in setupLocal)
			{
				// Subtracting the transformed origin cancels the translation, so only rotation,
				// scale and shear act on the delta. For example, if WorldToLocal only shifts by
				// (-5, 0), a world delta of (3, 0) maps to (-2, 0), minus (-5, 0), giving (3, 0).
				var local = attachment.WorldTransform.WorldToLocal(worldDelta) - attachment.WorldTransform.WorldToLocal(Vector2F.Zero);
				entry.Key.X = entry.Value.X + local.X;
				entry.Key.Y = entry.Value.Y + local.Y;
			}
			foreach (var entry in setupBone)
			{
				var weight = entry.Key.Item2;
				// Each weighted entry stores a position in its bone's local space, so the delta is
				// converted per bone. A vertex then moves by the same world amount under every
				// bone that influences it.
				var local = weight.Bone.WorldTransform.WorldToLocal(worldDelta) - weight.Bone.WorldTransform.WorldToLocal(Vector2F.Zero);
				weight.SetVertexPos(entry.Key.Item1, entry.Value + local);
			}
			return;
		}
		var deformAttachment = attachment.DeformAttachment;
		if (deformAttachment.CurrentDeform == null || deformAttachment.CurrentBoneDeform == null) return;
		foreach (var entry in startLocal)
		{
			var local = attachment.WorldTransform.WorldToLocal(worldDelta) - attachment.WorldTransform.WorldToLocal(Vector2F.Zero);
			deformAttachment.CurrentDeform[entry.Key] = entry.Value + local;
		}
		foreach (var entry in startBone)
		{
			var bone = entry.Key.Item2;
			var local = bone.WorldTransform.WorldToLocal(worldDelta) - bone.WorldTransform.WorldToLocal(Vector2F.Zero);
			deformAttachment.CurrentBoneDeform[(entry.Key.Item1, bone)] = entry.Value + local;
		}
	}

	public override void ToolRelease(EditorPanel editorPanel, Vector2F mouseScreenStart, Vector2F mouseScreenEnd, bool dragged)
	{
		var attachment = Target;
		if (attachment == null) return;

		if (!started)
		{
			if (pressed != null)
			{
				double now = EngineCore.Level.Realtime;
				// A second ctrl-click on the same vertex within 0.4 seconds counts as a double
				// click.
				if (ctrlClick && pressed == lastClicked && now - lastClickTime < 0.4)
				{
					// Double ctrl-click selects every vertex with the same deform state as the
					// clicked one — all deformed, or all undeformed.
					bool deformed = IsDeformed(attachment, pressed);
					attachment.SelectedVertices.Clear();
					foreach (var vertex in attachment.GetVertices())
						if (IsDeformed(attachment, vertex) == deformed)
							attachment.SelectedVertices.Add(vertex);
					// Resetting `lastClicked` means a third quick click starts a new sequence
					// instead of repeating the group select.
					lastClicked = null;
				}
				else
				{
					if (!ctrlClick) attachment.SelectedVertices.Clear();
					// Remove returns false when the vertex was absent, which makes a single call
					// toggle membership.
					if (!attachment.SelectedVertices.Remove(pressed))
						attachment.SelectedVertices.Add(pressed);
					lastClicked = pressed; lastClickTime = now;
				}
			}
		}
		else if (boxing)
		{
			float minX = System.MathF.Min(mouseScreenStart.X, boxEnd.X), maxX = System.MathF.Max(mouseScreenStart.X, boxEnd.X);
			float minY = System.MathF.Min(mouseScreenStart.Y, boxEnd.Y), maxY = System.MathF.Max(mouseScreenStart.Y, boxEnd.Y);
			// A ctrl box adds to the existing selection, while a plain box replaces it.
			if (!ctrlClick) attachment.SelectedVertices.Clear();
			foreach (var vertex in attachment.GetVertices())
			{
				Vector2F screen = ScreenOf(editorPanel, attachment, vertex);
				if (screen.X >= minX && screen.X <= maxX && screen.Y >= minY && screen.Y <= maxY)
					attachment.SelectedVertices.Add(vertex);
			}
		}
		else if (!Setup)
		{
			// A released animation drag is recorded as a pose edit.
			ModelEditor.Active.File.PoseEdited(attachment, KeyframeProperty.Deform);
		}
		started = boxing = false;
		pressed = null;
		// All captured starts are dropped so the next press begins from fresh values.
		startLocal.Clear(); startBone.Clear(); setupLocal.Clear(); setupBone.Clear();
	}

	public override RectangleF? SelectionBox => boxing ? EditorPanel.ScreenBox(boxStart, boxEnd) : null;

	public override void PaintOverlay(EditorPanel editorPanel, float width, float height)
	{
		var attachment = Target;
		if (attachment == null) return;
		foreach (var vertex in attachment.GetVertices())
		{
			Vector2F screen = ScreenOf(editorPanel, attachment, vertex);
			bool selected = attachment.SelectedVertices.Contains(vertex);
			bool deformed = IsDeformed(attachment, vertex);
			Graphics2D.SetDrawColor(0, 0, 0, 200);
			Graphics2D.DrawCircle(screen, selected ? 5 : 4);
			Graphics2D.SetDrawColor(selected ? new(255, 255, 255) : deformed ? new(255, 110, 200) : new(120, 200, 255));
			Graphics2D.DrawCircle(screen, selected ? 3.5f : 2.5f);
		}
	}

	private static bool IsDeformed(EditorVertexAttachment attachment, EditorVertex vertex)
	{
		var deformAttachment = attachment.DeformAttachment;
		EditorVertex key = DeformKey(attachment, vertex);
		if (attachment.Weights.Count == 0)
			return deformAttachment.CurrentDeform != null && deformAttachment.CurrentDeform.TryGetValue(key, out var delta) && delta.Length > 0.0001f;
		if (deformAttachment.CurrentBoneDeform == null) return false;
		foreach (var entry in attachment.Weights)
			if (deformAttachment.CurrentBoneDeform.TryGetValue((key, entry.Bone), out var delta) && delta.Length > 0.0001f)
				return true;
		return false;
	}
}

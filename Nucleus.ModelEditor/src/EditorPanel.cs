/*
 * The viewport: shows the models' bones on a grid with a camera (pan with the right or middle
 * button, zoom with the wheel, fit), hovers and selects them (click, ctrl-click, box), and hands
 * presses and drags to the current tool (its own tool handling first, then its gizmo on the
 * selection) or, while a modal operator runs, lets the user pick the operator's object. With the
 * Weights tool it also draws the meshes' weights: a colour overlay and a pie on each vertex.
 */
using Nucleus.Common.Input;
using Nucleus.Core;
using Nucleus.ModelEditor.UI;
using Nucleus.Types;
using Nucleus.UI;
using Raylib_cs;

namespace Nucleus.ModelEditor;

/// <summary>
/// Mouse handling keeps one press state across MouseClick, MouseDrag and MouseRelease: a click
/// fixes pressAt and chooses Pan, Tool or Pending; a drag past 3 pixels turns Pending into a gizmo
/// drag or a box; release finishes that case and sets it back to None. Grid and panel coordinates
/// are tied through CameraZoom and pan by GridToScreen and ScreenToGrid, which hover tests, box
/// selection and painting all use. OnThink refreshes attachment world transforms and the hovered
/// object, which the release reads. Paint draws the axes, then the models through Rlgl, then bones,
/// weight pies, gizmo and overlays on top.
/// </summary>
public class EditorPanel : View
{
	public override string Name { get; set; } = "Viewport";

	public float CameraZoom { get; private set; } = 1;
	/// <summary>
	/// Pixel offset of the grid origin from the panel centre; pan drags, zooming and fitting all
	/// change it.
	/// </summary>
	private Vector2F pan;
	public EditorTransformMode TransformMode { get; set; } = EditorTransformMode.LocalCoordinates;
	public IEditorType? HoveredObject { get; private set; }
	/// <summary>Per kind (bones, images, others): selectable, visible, names shown.</summary>
	public ViewportOptionsGrid ViewportOptions { get; }

	/// <summary>
	/// SetEditorOperator replaces this with a new operator each time, so no tool state survives a
	/// tool switch.
	/// </summary>
	private DefaultOperator chosenTool = new TranslateSelectionOperator();
	private readonly DeformTool deformTool = new();
	/// <summary>The chosen tool, or the vertex tool while a single vertex attachment is selected in a transform mode.</summary>
	private DefaultOperator tool => DeformTool.Target != null ? deformTool : chosenTool;
	/// <summary>
	/// The toolbar choice; it stays on the chosen tool even while the vertex tool stands in for it.
	/// </summary>
	public EditorDefaultOperator Tool { get; private set; } = EditorDefaultOperator.TranslateSelection;
	public bool InTranslateMode => Tool == EditorDefaultOperator.TranslateSelection;
	public bool InRotateMode => Tool == EditorDefaultOperator.RotateSelection;
	public bool InScaleMode => Tool == EditorDefaultOperator.ScaleSelection;
	public bool InShearMode => Tool == EditorDefaultOperator.ShearSelection;

	/// <summary>
	/// Pending is a left press that the tool did not take, not yet resolved into a click, a gizmo
	/// drag or a box.
	/// </summary>
	private enum Press { None, Tool, Pending, Gizmo, Box, Pan }
	private Press press;
	/// <summary>
	/// pressAt stays fixed for the whole press; mouseNow follows each drag and is what release and
	/// the box drawing use.
	/// </summary>
	private Vector2F pressAt, mouseNow;

	public EditorPanel(Element parent) : base(parent)
	{
		SetVisible(true);
		Clipping = true;
		BackgroundColor = new(22, 24, 28);
		var tools = new Panel(this) { Dock = Dock.Top, Size = new(0, 32) };
		foreach (var (text, op) in new[] {
			("Pose", EditorDefaultOperator.PoseBoneToTarget), ("Translate", EditorDefaultOperator.TranslateSelection),
			("Rotate", EditorDefaultOperator.RotateSelection), ("Scale", EditorDefaultOperator.ScaleSelection),
			("Shear", EditorDefaultOperator.ShearSelection), ("Create", EditorDefaultOperator.CreateNewBones),
			("Weights", EditorDefaultOperator.ChangeMeshWeights) })
		{
			var button = new Button(tools, text) { Dock = Dock.Left, Size = new(90, 0) };
			button.OnButtonClick += (_, _) => SetEditorOperator(op);
			button.Thinking += b => ((Button)b).BorderColor = Tool == op ? new(120, 160, 255) : new(70, 74, 84);
		}
		new Button(tools, "Fit") { Dock = Dock.Right, Size = new(60, 0) }.OnButtonClick += (_, _) => FitToView();
		// Not docked; OnThink places it by hand in the bottom-right corner.
		ViewportOptions = new ViewportOptionsGrid(this) { Dock = Dock.None, Size = new(256, 104) };
	}

	public void SetEditorOperator(EditorDefaultOperator op)
	{
		Tool = op;
		// The default arm covers TranslateSelection and any other value.
		chosenTool = op switch
		{
			EditorDefaultOperator.PoseBoneToTarget => new PoseBonesOperator(),
			EditorDefaultOperator.RotateSelection => new RotateSelectionOperator(),
			EditorDefaultOperator.ScaleSelection => new ScaleSelectionOperator(),
			EditorDefaultOperator.ShearSelection => new ShearSelectionOperator(),
			EditorDefaultOperator.CreateNewBones => new CreateNewBonesOperator(),
			EditorDefaultOperator.ChangeMeshWeights => new VertexWeightOperator(),
			_ => new TranslateSelectionOperator(),
		};
	}

	/// <summary>
	/// The panel point of grid (0,0): for an 800x600 panel with no pan it is (400,300), so at zoom
	/// 2 GridToScreen((10,10)) gives (420,280).
	/// </summary>
	private Vector2F Center => RenderBounds.Size / 2 + pan;
	/// <summary>Grid Y points up, screen Y down; screen points are the panel's own coordinates.</summary>
	public Vector2F GridToScreen(Vector2F grid) => Center + new Vector2F(grid.X, -grid.Y) * CameraZoom;
	public Vector2F ScreenToGrid(Vector2F screen)
	{
		// Inverse of GridToScreen: undo the offset and zoom, then flip Y back.
		Vector2F d = (screen - Center) / CameraZoom;
		return new(d.X, -d.Y);
	}

	/// <summary>
	/// Works for a drag in any direction, since the corners are sorted per axis.
	/// </summary>
	public static RectangleF ScreenBox(Vector2F a, Vector2F b)
		=> RectangleF.XYWH(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Abs(a.X - b.X), MathF.Abs(a.Y - b.Y));

	/// <summary>Zooms by a factor about the mouse, keeping the point under it in place.</summary>
	public void ZoomAt(float factor)
	{
		// Without the mouse over the panel, zooming is about its centre.
		Vector2F mouse = IsHovered() ? GetMousePos() : RenderBounds.Size / 2;
		Vector2F grid = ScreenToGrid(mouse);
		CameraZoom = Math.Clamp(CameraZoom * factor, 0.05f, 40);
		// Moves the pan so the grid point that was under the mouse maps back to it: at zoom 1 with
		// the mouse 100 px right of Center, a factor of 2 would put that point 200 px right, so
		// pan shifts 100 px left.
		pan += mouse - GridToScreen(grid);
	}

	/// <summary>
	/// An empty sequence when bones are switched off in the options (index 0), so neither drawing
	/// nor picking sees any bone.
	/// </summary>
	private IEnumerable<EditorBone> Bones => ViewportOptions.Visible[0] ? ModelEditor.Active.File.Models.SelectMany(m => m.GetAllBones()).Where(b => !b.Hidden) : [];
	/// <summary>
	/// The point Length units along the bone's own X axis, in grid space.
	/// </summary>
	private static Vector2F Tip(EditorBone bone) => bone.WorldTransform.LocalToWorld(bone.Length, 0);

	public void FitToView()
	{
		List<Vector2F> points = [.. Bones.SelectMany(b => new[] { b.GetWorldPosition(), Tip(b) })];
		// With no visible bones or a zero-width panel, the camera is left as it is.
		if (points.Count == 0 || RenderBounds.W <= 0) return;
		float minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
		// Adds a 200-unit margin to each span and takes the tighter fit: bones spanning 400 by 100
		// in an 800x600 panel give min(800/600, 600/300) = 1.33.
		CameraZoom = Math.Clamp(MathF.Min(RenderBounds.W / MathF.Max(maxX - minX + 200, 1), RenderBounds.H / MathF.Max(maxY - minY + 200, 1)), 0.05f, 40);
		// Pan is zeroed first, so the next GridToScreen measures the centre without the old pan
		// and the new pan moves that centre to the panel's middle.
		pan = Vector2F.Zero;
		pan = RenderBounds.Size / 2 - GridToScreen(new((minX + maxX) / 2, (minY + maxY) / 2));
	}

	private static float SegmentDistance(Vector2F p, Vector2F a, Vector2F b)
	{
		Vector2F ab = b - a;
		double len = Vector2F.Dot(ab, ab);
		// Projects p onto the segment and clamps to its ends; a zero-length segment uses its start
		// point.
		float t = len < 1e-6 ? 0 : Math.Clamp((float)(Vector2F.Dot(p - a, ab) / len), 0, 1);
		return (p - (a + ab * t)).Length;
	}

	/// <summary>The shown attachments in draw order, of the kinds shown (1 images, 2 others).</summary>
	private IEnumerable<EditorAttachment> Attachments => ModelEditor.Active.File.Models.SelectMany(m => m.DrawOrder)
		.Where(s => s.Bone.IsActive && !s.Hidden).Select(s => s.GetActiveAttachment()).OfType<EditorAttachment>().Where(a => !a.Hidden && ViewportOptions.Visible[Kind(a)]);
	/// <summary>
	/// Index into Visible, Selectable and ShowNames, where 0 is bones.
	/// </summary>
	private static int Kind(EditorAttachment attachment) => attachment is EditorRegionAttachment or EditorMeshAttachment ? 1 : 2;

	/// <summary>The bone or attachment under a screen point; the one drawn last wins, bones over attachments.</summary>
	private IEditorType? HoverTest(Vector2F screen)
	{
		// While an operator waits for a target, its own HoverTest decides what counts, instead of
		// the viewport options and the tool.
		Operator? op = ModelEditor.Active.File.ActiveOperator;
		IEditorType? found = null;
		// Later matches overwrite earlier ones, so the attachment drawn last wins, and bones,
		// tested after, win over every attachment.
		foreach (EditorAttachment attachment in Attachments)
			if (attachment.HoverTest(ScreenToGrid(screen)) && (op != null ? op.HoverTest(attachment) : ViewportOptions.Selectable[Kind(attachment)] && tool.IsSelectable(attachment)))
				found = attachment;
		foreach (EditorBone bone in Bones)
		{
			Vector2F origin = GridToScreen(bone.GetWorldPosition());
			// A bone is hit within 7 px of its body or 9 px of its origin.
			if (SegmentDistance(screen, origin, GridToScreen(Tip(bone))) > 7 && (screen - origin).Length > 9) continue;
			if (op != null ? op.HoverTest(bone) : ViewportOptions.Selectable[0] && tool.IsSelectable(bone))
				found = bone;
		}
		return found;
	}

	/// <summary>The bones and attachments whose origin lies in a screen box.</summary>
	public IEnumerable<IEditorType> ItemsInBox(Vector2F start, Vector2F end)
	{
		RectangleF box = ScreenBox(start, end);
		// Only each item's origin is tested, not its shape.
		return [.. Bones.Where(b => box.ContainsPoint(GridToScreen(b.GetWorldPosition())) && tool.IsSelectable(b)),
			.. Attachments.Where(a => box.ContainsPoint(GridToScreen(a.GetWorldPosition())) && ViewportOptions.Selectable[Kind(a)] && tool.IsSelectable(a))];
	}

	protected override void OnThink()
	{
		ViewportOptions.Position = new(RenderBounds.W - ViewportOptions.Size.X - 4, RenderBounds.H - ViewportOptions.Size.Y - 4);
		// Refreshed here so hover tests match the current pose.
		foreach (EditorAttachment attachment in Attachments)
			attachment.SetupWorldTransform();
		if (HoveredObject != null) HoveredObject.Hovered = false;
		// During a press the hovered object is frozen, so the release still sees what was under
		// the mouse at the press; idle and outside the panel it is cleared.
		HoveredObject = IsHovered() && press == Press.None ? HoverTest(GetMousePos()) : press == Press.None ? null : HoveredObject;
		if (HoveredObject != null) HoveredObject.Hovered = true;
	}

	protected override bool MouseClick(FrameState state, ButtonCode button)
	{
		// A click that began on a child (a toolbar button, the options grid) stays with it.
		if (!IsHovered())
			return true;
		ModelEditor editor = ModelEditor.Active;
		pressAt = mouseNow = GetMousePos();
		// Any button other than the left one pans.
		if (button != ButtonCode.MouseLeft)
		{
			press = Press.Pan;
			return true;
		}
		if (editor.File.ActiveOperator is { } op)
		{
			IEditorType? picked = HoverTest(pressAt);
			// A click near a bone that is not pickable is not empty, so it cannot be taken as an
			// empty-canvas pick.
			bool empty = picked == null && !Bones.Any(b => SegmentDistance(pressAt, GridToScreen(b.GetWorldPosition()), GridToScreen(Tip(b))) <= 9);
			// Otherwise the click is swallowed and the operator keeps waiting.
			if (picked != null || empty && op.AcceptsEmptyClick)
			{
				// Only a click on empty canvas reaches Clicked, in screen coordinates.
				if (empty) op.Clicked(editor, pressAt);
				op.Selected(editor, picked);
				op.Deactivate(true);
				editor.File.ActiveOperator = null;
			}
			press = Press.None;
			return true;
		}
		// The tool gets the press first; if it takes it, drag and release go to the tool alone.
		press = tool.ToolClick(this, pressAt, state.Keyboard.ControlDown) ? Press.Tool : Press.Pending;
		// The gizmo sees the press on the object that the last selection defers transformations
		// to.
		if (press == Press.Pending && editor.LastSelectedObject?.DeferTransformationsTo() is { } selected)
			tool.GizmoClicked(this, selected, pressAt);
		return true;
	}

	protected override bool MouseDrag(Element self, FrameState state, Vector2F delta)
	{
		Vector2F previous = mouseNow;
		mouseNow = GetMousePos();
		ModelEditor editor = ModelEditor.Active;
		switch (press)
		{
			case Press.Pan:
				// Pans by the movement since the last drag event, measured from mouseNow.
				pan += mouseNow - previous;
				break;
			case Press.Tool:
				tool.ToolDrag(this, pressAt, mouseNow);
				break;
			// Under 3 px the press stays Pending and becomes a click on release.
			case Press.Pending when (mouseNow - pressAt).Length > 3:
				// A press the gizmo refuses becomes a box selection; an accepted one gets its
				// first drag at once.
				press = tool.GizmoStartDragging(this, pressAt, editor.LastSelectedObject, HoveredObject) ? Press.Gizmo : Press.Box;
				if (press == Press.Gizmo) tool.GizmoDrag(this, pressAt, mouseNow, editor.SelectedObjects);
				break;
			case Press.Gizmo:
				tool.GizmoDrag(this, pressAt, mouseNow, editor.SelectedObjects);
				break;
		}
		return true;
	}

	protected override bool MouseRelease(Element self, FrameState state, ButtonCode button)
	{
		ModelEditor editor = ModelEditor.Active;
		// The same 3 px threshold as in MouseDrag.
		bool dragged = (mouseNow - pressAt).Length > 3;
		switch (press)
		{
			case Press.Tool:
				tool.ToolRelease(this, pressAt, mouseNow, dragged);
				break;
			case Press.Gizmo when editor.LastSelectedObject is { } target:
				tool.GizmoEndDragging(this, mouseNow, target);
				break;
			case Press.Box:
				// Ctrl adds the boxed items to the selection instead of replacing it.
				if (!state.Keyboard.ControlDown) editor.UnselectAllObjects();
				editor.SelectObjects([.. ItemsInBox(pressAt, mouseNow)]);
				break;
			// A press without a drag selects what was hovered at the press, Ctrl passed on.
			case Press.Pending when HoveredObject is { } hovered:
				editor.SelectObject(hovered, state.Keyboard.ControlDown);
				break;
			case Press.Pending:
				editor.UnselectAllObjects();
				break;
		}
		// Back to None so OnThink resumes hover tracking.
		press = Press.None;
		return true;
	}

	protected override bool MouseScroll(Element self, FrameState state, Vector2F delta)
	{
		// Each wheel step scales the zoom by 1.15; a step of -1 divides by 1.15.
		ZoomAt(MathF.Pow(1.15f, delta.Y));
		return true;
	}

	public override void Paint(float width, float height)
	{
		// The axes cross at the grid origin.
		Vector2F origin = GridToScreen(Vector2F.Zero);
		Graphics2D.SetDrawColor(60, 64, 72);
		Graphics2D.DrawLine(0, origin.Y, width, origin.Y);
		Graphics2D.DrawLine(origin.X, 0, origin.X, height);

		RenderModels();

		foreach (EditorBone bone in Bones)
		{
			Vector2F at = GridToScreen(bone.GetWorldPosition()), tip = GridToScreen(Tip(bone));
			Common.Types.Color color = bone.Selected ? new(120, 190, 255) : bone.Hovered ? new(255, 255, 255) : bone.Color;
			Graphics2D.SetDrawColor(color);
			if (bone.Length > 0)
			{
				// Perpendicular to the bone, with a half-width of min(6, length/5) px; the max(…,
				// 1) keeps very short bones from dividing by near zero.
				Vector2F along = tip - at, side = new Vector2F(-along.Y, along.X) / MathF.Max(along.Length, 1) * MathF.Min(6, along.Length / 5);
				Graphics2D.DrawTriangle(at + side, tip, at - side);
				Graphics2D.DrawTriangle(at - side, tip, at + side);
			}
			Graphics2D.DrawRing(at, 5, 8);
			if (bone.Selected || bone.Hovered || ViewportOptions.ShowNames[0])
				Graphics2D.DrawText(at.X + 10, at.Y - 10, bone.Name, Font, 16, Anchor.BottomLeft);
		}

		// Pies appear only with the Weights tool, the pie option on and a target mesh.
		if (Tool == EditorDefaultOperator.ChangeMeshWeights && WeightsPanel.weights_pies.GetBool() && VertexWeightOperator.Target is { } mesh)
			foreach (EditorVertex vertex in mesh.GetVertices())
			{
				// A pie per vertex, its slices the bones' shares; a selected vertex is marked as the vertex tool marks it.
				bool picked = mesh.SelectedVertices.Contains(vertex);
				// With that option on, only selected vertices get a pie.
				if (WeightsPanel.weights_selected.GetBool() && !picked) continue;
				Vector2F at = GridToScreen(mesh.WorldOf(vertex));
				Graphics2D.SetDrawColor(0, 0, 0, 200);
				Graphics2D.DrawCircle(at, 9);
				// Slices start at the top and run on: shares 0.25 and 0.75 give -90..0 and 0..270
				// degrees.
				float angle = -90;
				foreach (var (weights, share) in mesh.ShownWeights(vertex))
				{
					Graphics2D.SetDrawColor(mesh.WeightColor(weights));
					Graphics2D.DrawRing(at, 0, 8, angle, angle += share * 360, 24);
				}
				if (!picked) continue;
				Graphics2D.SetDrawColor(0, 0, 0, 200);
				Graphics2D.DrawCircle(at, 5);
				Graphics2D.SetDrawColor(255, 255, 255);
				Graphics2D.DrawCircle(at, 3.5f);
			}

		// No gizmo while a box is dragged or an operator waits for a target.
		if (ModelEditor.Active.LastSelectedObject?.DeferTransformationsTo() is { } selected && press != Press.Box && ModelEditor.Active.File.ActiveOperator == null)
			tool.GizmoRender(this, selected);
		tool.PaintOverlay(this, width, height);
		// Our own box drag takes precedence over a box the tool reports.
		if ((press == Press.Box ? ScreenBox(pressAt, mouseNow) : tool.SelectionBox) is { } box)
		{
			Graphics2D.SetDrawColor(120, 160, 255, 60);
			Graphics2D.DrawRectangle(box);
			Graphics2D.SetDrawColor(120, 160, 255, 200);
			Graphics2D.DrawRectangleOutline(box);
		}
		if (ModelEditor.Active.File.ActiveOperator is { } op)
		{
			Graphics2D.SetDrawColor(255, 220, 120);
			Graphics2D.DrawText(10, height - 10, $"{op.Name}: pick a target (Esc cancels)", Font, 18, Anchor.BottomLeft);
		}
	}

	/// <summary>Draws the attachments in draw order and the constraints in grid space (Y up, scaled by the zoom).</summary>
	private void RenderModels()
	{
		if (!EngineCore.WindowOpen) return;
		// Adds RenderBounds.Pos, because Rlgl draws in window coordinates while GridToScreen gives
		// panel coordinates.
		Vector2F origin = RenderBounds.Pos + GridToScreen(Vector2F.Zero);
		// Flushes what was batched so far, so earlier 2D drawing is not caught by the grid matrix.
		Rlgl.DrawRenderBatchActive();
		Rlgl.PushMatrix();
		Rlgl.Translatef(origin.X, origin.Y, 0);
		// The negative Y scale makes grid Y point up; the mirror reverses triangle winding, hence
		// culling is turned off.
		Rlgl.Scalef(CameraZoom, -CameraZoom, 1);
		Rlgl.DisableBackfaceCulling();
		foreach (EditorModel model in ModelEditor.Active.File.Models)
		{
			Ghosting.Draw(model, false, ViewportOptions.Visible[1]);
			foreach (EditorSlot slot in model.DrawOrder)
			{
				if (slot.Bone.IsActive && !slot.Hidden && slot.GetActiveAttachment() is { Hidden: false } attachment)
				{
					attachment.SetupWorldTransform();
					attachment.Render();
				}
				// Called for every slot, drawn or not, so clipping follows slot order.
				model.Clipping.NextSlot(slot);
			}
			model.Clipping.End();
			Ghosting.Draw(model, true, ViewportOptions.Visible[1]);
			if (Tool == EditorDefaultOperator.ChangeMeshWeights && WeightsPanel.weights_overlay.GetBool())
				foreach (EditorVertexAttachment attachment in Attachments.OfType<EditorVertexAttachment>().Where(a => a.GetModel() == model && WeightsPanel.CanHaveWeights(a)))
					attachment.RenderWeights();
			foreach (EditorAttachment attachment in Attachments.Where(a => a.GetModel() == model))
				attachment.RenderOverlay();
			foreach (EditorConstraint constraint in model.GetAllConstraints())
				if (!constraint.Hidden)
					constraint.RenderViewport();
		}
		// Flushes the batched model geometry before the matrix is popped, so it is drawn with the
		// grid transform.
		Rlgl.DrawRenderBatchActive();
		Rlgl.EnableBackfaceCulling();
		Rlgl.PopMatrix();
	}
}

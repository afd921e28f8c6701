/*
 * Builds the Weights tool's side panel: mode and brush settings stored in saved console variables,
 * action buttons that run MeshWeights operations on the active mesh, and a list of bone rows for
 * that mesh's weights. Each frame, OnThink takes the active attachment from the editor's last
 * selected object. It rebuilds or reorders the rows to match the mesh's Weights list, enables or
 * disables the buttons, and refreshes the Weight slider from the vertex selection. Edits made by
 * the buttons, the slider and row dragging call TrackMesh on the mesh before changing it. Prune
 * previews its result live from captured MeshState snapshots and pushes a single undo entry when
 * confirmed.
 */
using Nucleus.Common.Input;
using Nucleus.Commands;
using Nucleus.Core;
using Nucleus.ModelEditor.UI;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;
using System.Runtime.InteropServices;

namespace Nucleus.ModelEditor;

public class WeightsPanel : View
{
	/// <summary>
	/// Stored as an int; the Mode property clamps it, so an out-of-range saved value still maps to
	/// a valid mode.
	/// </summary>
	public static ConVar weights_mode = new("weights_mode", "0", FCvar.Save,
		@"Weights tool mode. 0 = direct, 1 = add, 2 = remove, 3 = replace.");
	public static ConVar weights_strength = new("weights_strength", "10", FCvar.Save,
		"Weights brush strength, in percent.");
	public static ConVar weights_size = new("weights_size", "60", FCvar.Save,
		"Weights brush size, in pixels.");
	public static ConVar weights_feather = new("weights_feather", "50", FCvar.Save,
		"How much of the weights brush fades out, in percent of its size.");
	public static ConVar weights_pies = new("weights_pies", "1", FCvar.Save,
		@"Draws weight pies on mesh vertices in the Weights tool.");
	public static ConVar weights_overlay = new("weights_overlay", "1", FCvar.Save,
		@"Fills meshes with their bone colors in the Weights tool.");
	public static ConVar weights_selected = new("weights_selected", "0", FCvar.Save,
		@"Weights display only for selected vertices and bones.");

	public static ConVar weights_prune_bones = new("weights_prune_bones", "4", FCvar.Save,
		@"Prune: most bones a vertex can keep weights for.");
	public static ConVar weights_prune_threshold = new("weights_prune_threshold", "1", FCvar.Save,
		@"Prune: weights under this percentage are removed.");

	public override string Name => "Weights";
	/// <summary>
	/// Clamps before casting, e.g. a saved 7 reads as 3 and -1 reads as 0.
	/// </summary>
	public static WeightsMode Mode => (WeightsMode) Math.Clamp(weights_mode.GetInt(), 0, 3);

	const float ROW_HEIGHT = 32;
	const float GAP = 4;

	/// <summary>
	/// Clipping attachments always qualify; mesh attachments qualify only when LinkedParent is
	/// null.
	/// </summary>
	public static bool CanHaveWeights(EditorVertexAttachment attachment) => attachment is EditorClippingAttachment ||
		(attachment is EditorMeshAttachment mesh && mesh.LinkedParent == null);

	/// <summary>
	/// Rows are kept so UpdateModeRows can show or hide them together.
	/// </summary>
	readonly FormRow weightRow, strengthRow, sizeRow, featherRow;
	readonly NumSlider weightSlider;
	readonly ListView bones;
	readonly Button updateButton, removeButton, swapButton, smoothButton, autoButton, pruneButton;
	/// <summary>
	/// Holds the same BoneRow objects as the bones list's children, in the same order; SyncRows
	/// keeps that order equal to activeAttachment.Weights.
	/// </summary>
	readonly List<BoneRow> rows = new();

	/// <summary>
	/// Changed only in OnThink, which also resets the bone selection whenever it changes.
	/// </summary>
	EditorVertexAttachment? activeAttachment;
	/// <summary>
	/// The bone whose weight the Weight slider reads. ClickBone sets it, and it is cleared when the
	/// attachment changes, when its bone leaves the Weights list, or when Remove runs.
	/// </summary>
	EditorWeights? activeWeights;

	public EditorVertexAttachment? ActiveAttachment => activeAttachment;
	public EditorWeights? ActiveWeights => activeWeights;
	public HashSet<EditorWeights> SelectedBones { get; } = [];
	/// <summary>
	/// Last weight pushed to or set from the slider, so OnThink only rewrites the slider when the
	/// selection's shared weight actually differs.
	/// </summary>
	float? shownWeight;

	public WeightsPanel(Element parent) : base(parent)
	{
		var root = new Panel(this);
		root.Dock = Dock.Fill;
		root.DockPadding = RectangleF.TLRB(4f);
		root.SetPaintBackgroundEnabled(false);
		root.SetPaintBorderEnabled(false);

		var form = new Form(root);
		form.Dock = Dock.Top;
		form.RowGap = 4f;

		var modeDropdown = form.Add("Mode", r => DropdownSelector<WeightsMode>.FromEnum(r, Mode));
		modeDropdown.Dock = Dock.Left;
		modeDropdown.Size = new Vector2F(160f, 0f);
		// The convar is written before UpdateModeRows runs, because Mode reads the convar.
		modeDropdown.OnSelectionChanged += (_, _, value) => { weights_mode.SetValue((int) value); UpdateModeRows(); };

		weightSlider = Slider(form, "Weight", 0f, 100f, "%", out weightRow);
		weightSlider.Digits = 1;
		// The slider works in percent, so 35 becomes a weight of 0.35.
		weightSlider.OnValueChanged += (_, _, value) => SetSelectedWeight((float) value / 100f);
		ConvarSlider(form, "Strength", weights_strength, 0f, 100f, "%", out strengthRow);
		ConvarSlider(form, "Size", weights_size, 1f, 400f, " px", out sizeRow);
		ConvarSlider(form, "Feather", weights_feather, 0f, 100f, "%", out featherRow);
		// Run once here so the initial row visibility matches the saved mode.
		UpdateModeRows();

		var actionsRow = ToolRows.NewFlex(form.AddRow());
		smoothButton = ToolRows.AddButton(actionsRow, "Smooth", () =>
		{
			if (activeAttachment == null) return;
			ModelEditor.Active.Actions.TrackMesh(activeAttachment);
			MeshWeights.Smooth(activeAttachment, activeAttachment.SelectedVertices);
		});
		autoButton = ToolRows.AddButton(actionsRow, "Auto", () =>
		{
			if (activeAttachment == null) return;
			ModelEditor.Active.Actions.TrackMesh(activeAttachment);
			// Passes null rather than an empty set when no vertices are selected; the selected
			// bones are passed as they are.
			MeshWeights.Auto(activeAttachment,
				activeAttachment.SelectedVertices.Count > 0 ? activeAttachment.SelectedVertices : null,
				SelectedBones);
		});
		pruneButton = ToolRows.AddButton(actionsRow, "Prune", OpenPrune);
		ToolRows.SpaceCells(actionsRow);

		var displayRow = ToolRows.NewFlex(form.AddRow());
		ToolRows.AddCheckbox(displayRow, "Pies", weights_pies);
		ToolRows.AddCheckbox(displayRow, "Overlay", weights_overlay);
		ToolRows.AddCheckbox(displayRow, "Selected", weights_selected);
		ToolRows.SpaceCells(displayRow);

		form.AddSection("Bones");

		Element bonesArea = new Panel(root);
		bonesArea.Dock = Dock.Bottom;
		bonesArea.Size = new Vector2F(0f, 72f);
		bonesArea.DockPadding = RectangleF.TLRB(4, 0, 0, 0);
		bonesArea.SetPaintBackgroundEnabled(false);
		bonesArea.SetPaintBorderEnabled(false);

		var ringRow = ToolRows.AddRow(bonesArea);
		PropertiesPanel.OperatorButton<BindOperator>(ringRow, "Bind", null);
		removeButton = ToolRows.AddButton(ringRow, "Remove", () =>
		{
			if (activeAttachment == null || SelectedBones.Count == 0) return;
			ModelEditor.Active.Actions.TrackMesh(activeAttachment);
			// ToList copies the set before it is cleared below.
			MeshWeights.Remove(activeAttachment, SelectedBones.ToList());
			SelectedBones.Clear();
			// The removed bone's weights no longer belong to the mesh, so the slider must stop
			// reading them.
			activeWeights = null;
		});
		swapButton = ToolRows.AddButton(ringRow, "Swap", () =>
		{
			// Needs exactly two selected bones. Their order in the HashSet decides which is
			// pair[0]. With no vertex selection, the swap covers every vertex.
			if (activeAttachment == null || SelectedBones.Count != 2) return;
			var pair = SelectedBones.ToArray();
			ModelEditor.Active.Actions.TrackMesh(activeAttachment);
			MeshWeights.Swap(activeAttachment, pair[0], pair[1],
				activeAttachment.SelectedVertices.Count > 0
					? activeAttachment.SelectedVertices
					: activeAttachment.GetVertices());
		});
		ToolRows.SpaceCells(ringRow);

		var updateRow = ToolRows.AddRow(bonesArea);
		updateRow.Size = new Vector2F(0f, ROW_HEIGHT);
		updateRow.DockMargin = RectangleF.TLRB(0);
		updateButton = ToolRows.AddButton(updateRow, "Update Bindings", () =>
		{
			if (activeAttachment == null) return;
			ModelEditor.Active.Actions.TrackMesh(activeAttachment);
			MeshWeights.UpdateBindings(activeAttachment);
		});

		// Docked Fill after the top form and the bottom area have been added.
		bones = new ListView(root);
		bones.Dock = Dock.Fill;
	}

	/// <summary>
	/// Adds a labelled form row holding a whole-number slider. The row is returned through out so
	/// callers can hide it.
	/// </summary>
	static NumSlider Slider(Form form, string label, double min, double max, string suffix, out FormRow row)
	{
		row = form.AddRow(label);
		return new NumSlider(row)
		{
			Dock = Dock.Fill,
			MinimumValue = min,
			MaximumValue = max,
			Digits = 0,
			Suffix = suffix
		};
	}

	/// <summary>
	/// The slider starts from the convar's value and writes every change back; the slider itself is
	/// not kept.
	/// </summary>
	static void ConvarSlider(Form form, string label, ConVar convar, double min, double max, string suffix, out FormRow row)
	{
		var slider = Slider(form, label, min, max, suffix, out row);
		slider.Value = convar.GetDouble();
		slider.OnValueChanged += (_, _, value) => convar.SetValue(value);
	}

	/// <summary>
	/// Direct mode shows only the Weight row; every other mode shows the three brush rows instead.
	/// </summary>
	void UpdateModeRows()
	{
		bool direct = Mode == WeightsMode.Direct;
		weightRow.SetVisible(direct);
		strengthRow.SetVisible(!direct);
		sizeRow.SetVisible(!direct);
		featherRow.SetVisible(!direct);
	}

	/// <summary>
	/// Same result as WeightOnSelection, with the mixed and any flags discarded.
	/// </summary>
	public float? SharedWeight(EditorWeights weights) => WeightOnSelection(weights, out _, out _);

	/// <summary>
	/// Returns the weight every selected vertex has for this bone, or null when there is no
	/// attachment, no selection, or the values differ. Values within 1e-5 count as equal. For
	/// example, 0.5 and 0.5 give 0.5, while 0.5 and 0.3 give null with mixed set. any is true if
	/// some vertex has a weight above zero, so an all-zero selection returns 0 with any false.
	/// </summary>
	public float? WeightOnSelection(EditorWeights weights, out bool mixed, out bool any)
	{
		mixed = any = false;
		if (activeAttachment == null || activeAttachment.SelectedVertices.Count == 0) return null;
		float? shared = null;
		foreach (var vertex in activeAttachment.SelectedVertices)
		{
			float weight = weights.TryGetVertexWeight(vertex);
			any |= weight > 0f;
			if (shared == null) shared = weight;
			else if (MathF.Abs(shared.Value - weight) > 1e-5f) mixed = true;
		}
		return mixed ? null : shared;
	}

	/// <summary>
	/// Gives every selected bone the same value at each selected vertex through MeshWeights.Adjust.
	/// It does nothing unless both bones and vertices are selected. EnsurePositions runs once
	/// before the loop.
	/// </summary>
	void SetSelectedWeight(float value)
	{
		var mesh = activeAttachment;
		if (mesh == null || SelectedBones.Count == 0 || mesh.SelectedVertices.Count == 0) return;
		ModelEditor.Active.Actions.TrackMesh(mesh);
		MeshWeights.EnsurePositions(mesh);
		var weights = SelectedBones.ToDictionary(x => x, _ => value);
		foreach (var vertex in mesh.SelectedVertices) MeshWeights.Adjust(mesh, vertex, weights);
		// Recorded so the next OnThink does not write this same value back into the slider.
		shownWeight = value;
	}

	protected override void OnThink()
	{
		base.OnThink();
		var selected = ModelEditor.Active.LastSelectedObject;
		// Selecting a bone keeps the current attachment, so bones can be picked in the viewport
		// without losing the mesh. Any other selection clears it.
		EditorVertexAttachment? attachment = selected is EditorVertexAttachment a && CanHaveWeights(a) ? a :
			selected is EditorBone ? activeAttachment : null;
		// A new attachment resets the bone selection and rebuilds the rows. Otherwise SyncRows
		// catches later changes to the same mesh's Weights list.
		if (attachment != activeAttachment)
		{
			activeAttachment = attachment;
			SelectedBones.Clear();
			activeWeights = null;
			RebuildRows();
		}
		else if (attachment != null)
		{
			SyncRows(attachment);
		}
		bool any = attachment != null && attachment.Weights.Count > 0;
		updateButton.SetMouseInputEnabled(any);
		smoothButton.SetMouseInputEnabled(any);
		autoButton.SetMouseInputEnabled(any);
		// Also disabled while a prune window is open, because only one can exist at a time.
		pruneButton.SetMouseInputEnabled(PruneTargets().Count > 0 && pruneWindow == null);
		removeButton.SetMouseInputEnabled(SelectedBones.Count > 0);
		swapButton.SetMouseInputEnabled(SelectedBones.Count == 2);
		bool mixed = false;
		float? shared = activeWeights == null ? null : WeightOnSelection(activeWeights, out mixed, out _);
		// The slider is left alone when the selection is mixed, when nothing changed, or while the
		// user is holding it, so a drag is not overwritten. A null shared weight shows as 0.
		if (!mixed && shared != shownWeight && !weightSlider.IsDepressed())
		{
			shownWeight = shared;
			weightSlider.SetValueNoUpdate((double)((shared ?? 0f) * 100f));
		}
	}

	// in priority order: all selected meshes, then the active mesh
	List<EditorVertexAttachment> PruneTargets()
	{
		var meshes = new List<EditorVertexAttachment>();
		foreach (var selected in ModelEditor.Active.SelectedObjects)
		{
			if (selected is EditorVertexAttachment mesh && CanHaveWeights(mesh) && mesh.Weights.Count > 0)
				meshes.Add(mesh);
		}
		// The property pattern also checks activeAttachment for null.
		if (meshes.Count == 0 && activeAttachment is { Weights.Count: > 0 }) meshes.Add(activeAttachment);
		return meshes;
	}

	Window? pruneWindow;

	public Window? PruneWindow => pruneWindow;

	/// <summary>
	/// Snapshots every target before previewing. The window's Removed handler restores those
	/// snapshots unless Prune was pressed, so Cancel or closing leaves the meshes untouched.
	/// </summary>
	void OpenPrune()
	{
		var targets = PruneTargets();
		if (targets.Count == 0 || pruneWindow != null) return;
		var before = new List<MeshState>();
		foreach (var mesh in targets) before.Add(MeshState.Capture(mesh));
		bool applied = false;
		// The window is stored in the field at once, which disables the Prune button and blocks a
		// second window.
		var window = pruneWindow = new Window(EngineCore.Level.RootPanel)
		{
			Title = targets.Count == 1 ? "Prune" : $"Prune {targets.Count} meshes"
		};
		window.HideNonCloseButtons();
		window.Resizable = false;
		// Height is the titlebar plus 8 px above and below plus 144 px for the form.
		window.Size = new Vector2F(400, window.Titlebar.Size.H + 8f + 8f + 144f);
		window.Center();
		window.Removed += _ =>
		{
			if (!applied) before.ForEach(x => x.Restore());
			pruneWindow = null;
		};

		var form = new Form(window);
		form.Dock = Dock.Top;
		form.DockPadding = RectangleF.TLRB(4f);
		form.RowGap = 4f;
		var bonesSlider = Slider(form, "Bones", 1, 8, "", out _);
		bonesSlider.Value = weights_prune_bones.GetDouble();
		var thresholdSlider = Slider(form, "Threshold", 0, 50, "%", out _);
		thresholdSlider.Digits = 1;
		thresholdSlider.Value = weights_prune_threshold.GetDouble();
		var count = form.Add<Label>(null, r => new Label(r));
		count.SetTextAlignment(Anchor.Left);
		count.SetTextPadding(new Vector2F(form.LabelPadding, 0));
		bonesSlider.OnValueChanged += (_, _, value) =>
		{
			// The bones count is rounded to a whole number because the convar is read back with
			// GetInt.
			weights_prune_bones.SetValue((int)Math.Round(value));
			Preview(targets, before, count);
		};
		thresholdSlider.OnValueChanged += (_, _, value) =>
		{
			weights_prune_threshold.SetValue(value);
			Preview(targets, before, count);
		};

		var buttons = ToolRows.NewFlex(form.AddRow());
		// Preview is run again so the meshes reflect the final slider values. The result is then
		// compared with the snapshots, and an undo entry is pushed only if some mesh changed.
		// applied is set either way, so closing the window keeps the pruned state.
		ToolRows.AddButton(buttons, "Prune", () =>
		{
			Preview(targets, before, count);
			var after = new List<MeshState>();
			foreach (var mesh in targets) after.Add(MeshState.Capture(mesh));
			bool changed = false;
			for (int i = 0; i < after.Count; i++) if (!before[i].Matches(targets[i])) changed = true;
			if (changed)
				ModelEditor.Active.Actions.Push(
					targets.Count == 1 ? "Prune " + targets[0].GetName() : $"Prune {targets.Count} meshes",
					() => after.ForEach(x => x.Restore()),
					() => before.ForEach(x => x.Restore()));
			applied = true;
			window.Remove();
		});
		ToolRows.AddButton(buttons, "Cancel", window.Remove);
		ToolRows.SpaceCells(buttons);

		Preview(targets, before, count);
	}

	/// <summary>
	/// Restores each mesh to its pre-prune snapshot before pruning, so repeated previews never
	/// stack. The threshold convar is a percentage, e.g. 1 becomes 0.01. The label shows the sum of
	/// removed weights across all targets.
	/// </summary>
	static void Preview(List<EditorVertexAttachment> targets, List<MeshState> before, Label count)
	{
		int removed = 0;
		for (int i = 0; i < targets.Count; i++)
		{
			before[i].Restore();
			removed += MeshWeights.Prune(targets[i], weights_prune_bones.GetInt(), weights_prune_threshold.GetFloat() / 100f);
		}
		count.Text = removed == 1 ? "1 weight will be removed." : $"{removed} weights will be removed.";
	}

	/// <summary>
	/// Row objects are recreated from scratch, one per entry in the Weights list, in list order.
	/// </summary>
	void RebuildRows()
	{
		bones.ClearChildren();
		rows.Clear();
		if (activeAttachment == null) return;
		foreach (var weights in activeAttachment.Weights) rows.Add(new(bones, this, weights));
	}

	/// <summary>
	/// Drops selected or active bones that left the list. It rebuilds when the count or the
	/// membership differs, and otherwise only re-sorts the existing rows and their list children to
	/// match the list order.
	/// </summary>
	void SyncRows(EditorVertexAttachment mesh)
	{
		var list = mesh.Weights;
		SelectedBones.RemoveWhere(x => !list.Contains(x));
		if (activeWeights != null && !list.Contains(activeWeights)) activeWeights = null;
		if (rows.Count != list.Count || rows.Any(x => !list.Contains(x.Weights)))
		{
			RebuildRows();
			return;
		}
		bool ordered = true;
		for (int i = 0; i < rows.Count; i++) if (rows[i].Weights != list[i]) ordered = false;
		if (ordered) return;
		rows.Sort((a, b) => list.IndexOf(a.Weights).CompareTo(list.IndexOf(b.Weights)));
		bones.SortChildren((a, b) =>
			list.IndexOf(((BoneRow) a).Weights).CompareTo(list.IndexOf(((BoneRow) b).Weights)));
		bones.InvalidateChildren(true, true);
	}

	/// <summary>
	/// Ctrl toggles one bone, making it active when it is added. Removing the active bone makes the
	/// set's last enumerated remaining bone active, or null when none remain. A plain click selects
	/// only this bone.
	/// </summary>
	public void ClickBone(EditorWeights weights, bool ctrl)
	{
		if (ctrl)
		{
			if (!SelectedBones.Remove(weights))
			{
				SelectedBones.Add(weights);
				activeWeights = weights;
			}
			else if (activeWeights == weights)
			{
				activeWeights = SelectedBones.LastOrDefault();
			}
		}
		else
		{
			SelectedBones.Clear();
			SelectedBones.Add(weights);
			activeWeights = weights;
		}
	}

	/// <summary>
	/// Finds the row whose screen bounds contain mouseY and moves the dragged entry to that row's
	/// index. For example, dragging entry 0 over the third row removes it at 0 and inserts it at 2.
	/// If the mouse is over no row, to stays at from and nothing changes.
	/// </summary>
	void DragRow(BoneRow row, float mouseY)
	{
		var mesh = activeAttachment;
		if (mesh == null) return;
		int from = mesh.Weights.IndexOf(row.Weights), to = from;
		for (int i = 0; i < rows.Count; i++)
		{
			float top = rows[i].GetGlobalPosition().Y;
			if (mouseY >= top && mouseY < top + rows[i].GetRenderBounds().H) to = i;
		}
		if (from < 0 || to == from) return;
		ModelEditor.Active.Actions.TrackMesh(mesh);
		mesh.Weights.RemoveAt(from);
		mesh.Weights.Insert(to, row.Weights);
		SyncRows(mesh);
	}

	/// <summary>
	/// One list entry per EditorWeights. It handles painting, lock toggling, selection clicks and
	/// drag reordering.
	/// </summary>
	class BoneRow : ListViewItem
	{
		public readonly EditorWeights Weights;
		readonly WeightsPanel panel;
		Vector2F? dragFrom;
		bool dragging;

		public BoneRow(ListView list, WeightsPanel panel, EditorWeights weights) : base(list)
		{
			this.panel = panel;
			Weights = weights;
			Size = new Vector2F(0f, ROW_HEIGHT);
			DockMargin = RectangleF.TLRB(0, 0, 0, 2);
		}

		/// <summary>
		/// A square inset 6 px from the row's top-left corner; a 32 px row gives a 20 by 20 swatch
		/// at (6, 6).
		/// </summary>
		RectangleF Swatch(float height) => RectangleF.XYWH(6f, 6f, height - 12f, height - 12f);

		bool OverSwatch() => IsHovered() && Swatch(GetRenderBounds().H).ContainsPoint(GetMousePos());

		public override void PaintBackground(float width, float height)
		{
			// Selection takes precedence over hover when choosing the background colour.
			if (panel.SelectedBones.Contains(Weights)) Graphics2D.SetDrawColor(110, 160, 255, 70);
			else if (IsHovered()) Graphics2D.SetDrawColor(255, 255, 255, 22);
			else Graphics2D.SetDrawColor(255, 255, 255, 8);
			Graphics2D.DrawRectangle(0, 0, width, height);
		}

		public override void Paint(float width, float height)
		{
			var mesh = panel.activeAttachment;
			if (mesh == null) return;
			var swatch = Swatch(height);
			var color = mesh.WeightColor(Weights);
			Graphics2D.SetDrawColor(ref color);
			Graphics2D.DrawRectangle(swatch);
			// The lock icon is drawn solid when the bone is locked, and faint while hovering the
			// swatch of an unlocked bone to show that clicking there toggles the lock.
			if (Weights.Locked || OverSwatch()) DrawLock(swatch, Weights.Locked ? 230 : 110);
			float? shown = panel.WeightOnSelection(Weights, out bool mixed, out _);
			// The name is dimmed when vertices are selected but have differing weights for this
			// bone.
			bool dim = mesh.SelectedVertices.Count > 0 && shown == null;
			Graphics2D.SetDrawColor(255, 255, 255, dim ? 110 : 255);
			Graphics2D.DrawText(swatch.X + swatch.W + 10f, height / 2f, Weights.Bone.Name, "Noto Sans", 20f, Anchor.Left);
			// Shows "*" for mixed values and a percent rounded to one decimal for a shared weight
			// above zero, e.g. 0.12345 shows as 12.3%. Nothing is shown otherwise.
			string? label = mixed ? "*" :
				shown is float weight && weight > 0f ? $"{MathF.Round(weight * 100f, 1)}%" : null;
			if (label != null)
			{
				Graphics2D.SetDrawColor(255, 255, 255, 255);
				Graphics2D.DrawText(width - 8f, height / 2f, label, "Noto Sans", 20f, Anchor.Right);
			}
		}

		/// <summary>
		/// Draws a padlock inside the box: a body rectangle in the lower part, a half ring for the
		/// shackle centred on the body's top edge, and two small squares where the ring meets the
		/// body.
		/// </summary>
		static void DrawLock(RectangleF box, int alpha)
		{
			Graphics2D.SetDrawColor(0, 0, 0, alpha);
			float w = box.W * 0.56f, h = box.H * 0.40f;
			float x = box.X + (box.W - w) / 2f, y = box.Y + box.H * 0.48f;
			Graphics2D.DrawRectangle(x, y, w, h);
			float radius = w * 0.32f;
			Graphics2D.DrawRing(new Vector2F(box.X + box.W / 2f, y), radius - 1.5f, radius + 0.5f, 180f, 360f, 32);
			Graphics2D.DrawRectangle(box.X + box.W / 2f - radius - 0.5f, y - 1f, 2f, 2f);
			Graphics2D.DrawRectangle(box.X + box.W / 2f + radius - 1.5f, y - 1f, 2f, 2f);
		}

		/// <summary>
		/// Remembers where the drag started and only begins reordering after the mouse moves more
		/// than 4 px, so an ordinary click never moves a row.
		/// </summary>
		protected override bool MouseDrag(Element self, FrameState state, Vector2F delta)
		{
			dragFrom ??= state.Mouse.MousePos;
			if (!dragging && (state.Mouse.MousePos - dragFrom.Value).Length > 4f) dragging = true;
			if (dragging) panel.DragRow(this, state.Mouse.MousePos.Y);
			return base.MouseDrag(self, state, delta);
		}

		/// <summary>
		/// Drag state is reset first. A release that ended a drag, or that happened away from the
		/// row, does nothing else. The middle button selects the bone in the editor, a click on the
		/// swatch toggles the lock, and any other click goes to ClickBone.
		/// </summary>
		protected override bool MouseRelease(Element self, FrameState state, ButtonCode button)
		{
			bool wasDragging = dragging;
			dragFrom = null;
			dragging = false;
			if (wasDragging || !IsHovered()) return true;
			if (button == ButtonCode.MouseMiddle)
			{
				ModelEditor.Active.SelectObject(Weights.Bone);
				return true;
			}
			if (OverSwatch()) Weights.Locked = !Weights.Locked;
			else panel.ClickBone(Weights, state.Keyboard.ControlDown);
			return base.MouseRelease(self, state, button);
		}
	}
}

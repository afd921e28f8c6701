/*
 * The editor's level: the one level the editor runs, holding the open file, its history and
 * autosave, the selection, and its views (the viewport, the outliner with the properties, and in
 * animate mode the dope sheet and the graph editor) in a layout per mode (setup, animate). Its top
 * bar holds the file operations and the mode switch; the key shortcuts go to the file, and in
 * animate mode to the last clicked animation view.
 */
using Nucleus.Common.Input;
using Nucleus.Engine;
using Nucleus.Models;
using Nucleus.ModelEditor.UI;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor;

/// <summary>
/// Runs as the level that owns the open EditorFile, its undo history, the autosave and the object
/// and keyframe selections, and publishes itself through the static Active so views and operators
/// can reach it. Initialize builds the top bar and the view host. Each Think then routes the key
/// shortcuts, advances the timeline in animate mode, lets the history and the autosave tick, and
/// finally re-poses the models if an update was queued. Changes to the history, the file, the mode
/// or the chosen animation only raise a flag, so the pose is rebuilt once per frame however many
/// changes arrive. Unsaved state comes from comparing the history version with the one recorded at
/// the last save or load.
/// </summary>
public class ModelEditor : Level
{
	/// <summary>
	/// Assigned in Initialize, so it holds null until the level has initialized, despite its
	/// annotation.
	/// </summary>
	public static ModelEditor Active { get; private set; } = null!;

	public EditorFile File { get; private set; } = new();
	public ActionStack Actions { get; } = new();
	public Autosave Autosave { get; private set; } = null!;
	public bool AnimationMode { get; private set; }
	public EditorPanel Editor { get; private set; } = null!;
	public ViewHost Host { get; private set; } = null!;
	public OutlinerAndProperties Outliner { get; private set; } = null!;
	public DopesheetView Dopesheet { get; private set; } = null!;
	public GraphView Graph { get; private set; } = null!;
	public WeightsPanel Weights { get; private set; } = null!;

	/// <summary>
	/// The history version at the last save or load; Recover sets it to -1 so that a recovered file
	/// counts as unsaved.
	/// </summary>
	private int savedVersion;
	private bool animationUpdateQueued;
	/// <summary>
	/// Pending actions that have not been flushed also count as unsaved, which is why SaveTo
	/// flushes before it records the version.
	/// </summary>
	public bool HasUnsavedChanges => Actions.Version != savedVersion || Actions.HasPending;

	/// <summary>
	/// Kept in selection order: the last entry is LastSelectedObject, and reselecting an item moves
	/// it to the end.
	/// </summary>
	private readonly List<IEditorType> selected = [];
	private readonly HashSet<IKeyframe> selectedKeyframes = [];

	public override void Initialize(params object?[] args)
	{
		Active = this;
		// Every applied action, undo and redo included, re-poses the models on the next Think.
		Actions.Applied += QueueAnimationUpdate;
		NewFile();
		Autosave = new Autosave(this);

		var top = new Panel(RootPanel) { Dock = Dock.Top, Size = new(0, 34) };
		// Each helper button docks left in call order, so the bar reads left to right in the order
		// of these calls.
		void Add(string text, Action action) => new Button(top, text) { Dock = Dock.Left, Size = new(110, 0) }.OnButtonClick += (_, _) => action();
		// New and Open go through Confirm, so unsaved changes are asked about first; Save, Export,
		// Undo and Redo do not need that.
		Add("New", () => Confirm(NewFile));
		Add("Open...", () => Confirm(OpenDialog));
		// Built by hand rather than through Add because its handler needs the button itself to
		// place the menu under it.
		Button recent = new(top, "Open Recent") { Dock = Dock.Left, Size = new(130, 0) };
		recent.OnButtonClick += (_, _) => RecentMenu(recent);
		Add("Save", Save);
		Add("Save As...", SaveAs);
		Add("Export...", () => ExportDialog.Show(this));
		Add("Undo", Actions.Undo);
		Add("Redo", Actions.Redo);
		Button mode = new(top, "Setup") { Dock = Dock.Right, Size = new(110, 0) };
		// The label is refreshed every frame, so it also follows mode changes made through the
		// public SetAnimationMode.
		mode.Thinking += _ => mode.Text = AnimationMode ? "Animate" : "Setup";
		mode.OnButtonClick += (_, _) => SetAnimationMode(!AnimationMode);

		// Added after the top bar, so the fill takes the space the bar leaves.
		Host = new ViewHost(RootPanel) { Dock = Dock.Fill };
		// Created after the host because the views bar needs it; it docks left after the buttons
		// already in the bar.
		new ViewsBar(top, Host) { Dock = Dock.Left, Size = new(180, 0) };
		Editor = new EditorPanel(Host);
		Host.SetViewport(Editor);
		// The ButtonCode is the key that, held with Alt, toggles the view in Think; ghosting
		// passes null and has no such key.
		Outliner = Host.Register("outliner", new OutlinerAndProperties(Host), "models/outliner.png", ButtonCode.O, true, true);
		Dopesheet = Host.Register("dopesheet", new DopesheetView(Host), "models/dopesheet.png", ButtonCode.D, false, true, Dock.Bottom);
		Graph = Host.Register("graph", new GraphView(Host), "models/graph.png", ButtonCode.G, false, true, Dock.Bottom);
		Weights = Host.Register("weights", new WeightsPanel(Host), "models/weights.png", ButtonCode.W, true, true);
		Host.Register("ghosting", new GhostingView(Host), "models/ghosting.png", null, false, true);
		// Both layouts share the viewport and the outliner; only animate adds the dope sheet and
		// the graph, which are the two registered with Dock.Bottom.
		Host.AddMode("setup", "h0.7([viewport],[outliner*])");
		Host.AddMode("animate", "v0.65(h0.7([viewport],[outliner*]),[dopesheet*,graph])");
		// Loaded only after every view and mode is registered.
		Host.Load();
		// Runs last, once the UI exists; a recovery goes through Recover and replaces the blank
		// file NewFile made.
		Autosave.OfferRecovery(RootPanel);
	}

	public void SetAnimationMode(bool animate)
	{
		AnimationMode = animate;
		// Leaving animate mode stops playback by zeroing the play direction; Think advances the
		// timeline only in animate mode anyway.
		if (!animate) File.Timeline.PlayDirection = 0;
		Host.SetMode(animate ? "animate" : "setup");
		// Queued so that UpdateAnimation puts the models back to setup pose, since it applies the
		// animation only in animate mode.
		QueueAnimationUpdate();
	}

	// ------------------------------------------------------------------ files

	private void SetFile(EditorFile file)
	{
		// Ends the old file's operator as not completed before the file is swapped.
		File.ActiveOperator?.Deactivate(false);
		// Both selections hold objects of the old file, so they are emptied before the switch.
		UnselectAllObjects();
		UnselectAllKeyframes();
		// Must run while File still points at the old file, so that its listeners pass to the new
		// one.
		File.HandListenersTo(file);
		File = file;
		// The history refers to the old file, so it is cleared; the version recorded right after
		// makes the new file count as saved.
		Actions.Clear();
		savedVersion = Actions.Version;
		QueueAnimationUpdate();
	}

	public void NewFile()
	{
		EditorFile file = new();
		SetFile(file);
		// The blank file starts with one model, named "model".
		file.AddModel("model");
		// Cleared again after AddModel, so the default model cannot be undone.
		Actions.Clear();
	}

	/// <summary>Asks before dropping unsaved changes.</summary>
	private void Confirm(Action then)
	{
		// With no unsaved changes, the action runs at once without a dialog.
		if (HasUnsavedChanges)
			EditorDialogs.ConfirmAction("Unsaved changes", "The file has unsaved changes. Discard them?", true, () =>
			{
				// The autosave of the discarded file is deleted before the action runs, so the
				// dropped work is not offered for recovery later.
				Autosave.Delete(File.DiskPath);
				then();
			});
		else
			then();
	}

	public bool OpenFile(string path)
	{
		// Only the listed exception types are shown in a dialog; any other exception propagates.
		try
		{
			// SetFile runs only if Load returned, so a failed open leaves the current file in
			// place.
			SetFile(EditorFile.Load(path));
			// The recent list stores the full path, so a relative path typed in the dialog opens
			// the same file later.
			ModelEditor_RecentFiles.PushRecentFile(Path.GetFullPath(path));
			return true;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or Newtonsoft.Json.JsonException or ArgumentException)
		{
			EditorDialogs.ConfirmAction("Open failed", e.Message, false);
			return false;
		}
	}

	/// <summary>
	/// The dialog starts with the current file's path, or empty for a file never saved; the result
	/// of OpenFile is ignored.
	/// </summary>
	private void OpenDialog() => EditorDialogs.TextInput("Open", "Path of the .nm4src file to open.", File.DiskPath ?? "", true, path => OpenFile(path));

	private void RecentMenu(Button under)
	{
		var menu = new Menu(RootPanel);
		// The fourth argument is true for entries whose file no longer exists on disk; every row
		// opens through Confirm.
		var rows = ModelEditor_RecentFiles.GetRecentFiles().Select(f => new ViewMenuRow(f.Path, null, null, !System.IO.File.Exists(f.Path), () => Confirm(() => OpenFile(f.Path)))).ToList();
		foreach (ViewMenuRow row in rows)
			menu.AddItem(row);
		// Placed just under the button: its global position moved down by its rendered height.
		ViewMenuRow.Open(menu, under.GetGlobalPosition() + new Vector2F(0, under.GetRenderBounds().H), false, rows);
	}

	public void SaveTo(string path)
	{
		// The extension check ignores case: "a.NM4SRC" is kept as it is, while "a" becomes
		// "a.nm4src".
		if (!path.EndsWith(".nm4src", StringComparison.OrdinalIgnoreCase))
			path += ".nm4src";
		// Captured before saving, so the autosave that belongs to the file's former path (null if
		// it was never saved) is the one deleted.
		string? old = File.DiskPath;
		try
		{
			File.Save(path);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			EditorDialogs.ConfirmAction("Save failed", e.Message, false);
			// A failed save returns before the version is recorded, so the file still counts as
			// unsaved.
			return;
		}
		// Flushing first folds pending edits into the history, so the recorded version covers
		// them.
		Actions.Flush();
		savedVersion = Actions.Version;
		Autosave.Delete(old);
		ModelEditor_RecentFiles.PushRecentFile(Path.GetFullPath(path));
	}

	public void Save()
	{
		// A file never saved has no DiskPath, so Save falls back to the Save As dialog.
		if (File.DiskPath == null) SaveAs();
		else SaveTo(File.DiskPath);
	}

	public void SaveAs() => EditorDialogs.TextInput("Save As", "Path to save the .nm4src file to.", File.DiskPath ?? "", true, SaveTo);

	/// <summary>Opens an autosave left by a run that ended with unsaved changes; it stays unsaved.</summary>
	public void Recover(Autosave.Leftover leftover)
	{
		EditorFile file = EditorFile.Load(leftover.AutosavePath);
		// The original path replaces the autosave's path, so a later Save writes to the source
		// file and not to the autosave.
		file.DiskPath = leftover.SourcePath;
		SetFile(file);
		// Set after SetFile, which had marked the file as saved; -1 keeps it unsaved.
		savedVersion = -1;
	}

	// ------------------------------------------------------------------ selection

	public IEnumerable<IEditorType> SelectedObjects => selected;
	public int SelectedObjectsCount => selected.Count;
	/// <summary>Pose edits key only in animate mode with an animation open.</summary>
	public bool CanInsertKeyframes() => AnimationMode && File.ActiveAnimation != null;
	/// <summary>
	/// The most recent selection, or null when nothing is selected.
	/// </summary>
	public IEditorType? LastSelectedObject => selected.Count > 0 ? selected[^1] : null;
	public bool IsObjectSelected(IEditorType item) => selected.Contains(item);

	public void SelectObject(IEditorType item, bool additive = false, bool cameraGoto = false, bool focusOutliner = true)
	{
		if (!additive) UnselectAllObjects();
		// Removing first keeps the item in the list once and moves it to the end when it is
		// selected again.
		selected.Remove(item);
		selected.Add(item);
		item.Selected = true;
		// Selecting an animation makes it its model's active one and queues a re-pose, so the pose
		// follows it.
		if (item is EditorAnimation animation)
		{
			animation.Model.ActiveAnimation = animation;
			QueueAnimationUpdate();
		}
	}

	public void SelectObjects(params IEditorType[] items)
	{
		// Each item is added to the existing selection, so the last of the items becomes
		// LastSelectedObject.
		foreach (IEditorType item in items)
			SelectObject(item, true);
	}

	public void UnselectObject(IEditorType item)
	{
		item.Selected = false;
		selected.Remove(item);
	}

	public void UnselectAllObjects()
	{
		// The Selected flags are cleared before the list, since the list is the only record of
		// which items carry them.
		foreach (IEditorType item in selected) item.Selected = false;
		selected.Clear();
	}

	public bool KeyframesSelected => selectedKeyframes.Count > 0;
	public bool IsKeyframeSelected(IKeyframe key) => selectedKeyframes.Contains(key);
	/// <summary>
	/// Without additive the old set is replaced; a key that is already selected is not added a
	/// second time.
	/// </summary>
	public void SelectKeyframes(IEnumerable<IKeyframe> keys, bool additive = false)
	{
		if (!additive) selectedKeyframes.Clear();
		selectedKeyframes.UnionWith(keys);
	}
	public void UnselectKeyframes(IEnumerable<IKeyframe> keys) => selectedKeyframes.ExceptWith(keys);
	public void UnselectKeyframe(IKeyframe key) => selectedKeyframes.Remove(key);
	public void UnselectAllKeyframes() => selectedKeyframes.Clear();

	// ------------------------------------------------------------------ frame

	public void QueueAnimationUpdate() => animationUpdateQueued = true;

	/// <summary>Puts the models in their setup pose, in animate mode applies the active animation at the
	/// playhead, and solves the constraints.</summary>
	private void UpdateAnimation()
	{
		// The flag is cleared before the update runs.
		animationUpdateQueued = false;
		foreach (EditorModel model in File.Models)
		{
			// Every model is reset to its setup pose first, so values from another time or another
			// animation do not linger.
			model.ResetToSetupPose();
			if (AnimationMode && model.ActiveAnimation is { } animation)
				animation.Apply(File.Timeline.GetPlayhead());
			// Constraints are solved last, on the bones that are already posed.
			model.UpdateConstraints();
		}
	}

	public override void Think(FrameState frameState)
	{
		var keys = frameState.Keyboard;
		// Ctrl shortcuts are skipped while a Textbox or NumSlider has keyboard focus, so typing in
		// them is unaffected; only the first match in the chain acts in a frame.
		if (RootPanel.GetKeyboardFocusedElement() is not Textbox and not NumSlider && keys.ControlDown)
		{
			// Ctrl+Shift+Z and Ctrl+Y both redo.
			if (keys.WasKeyPressed(ButtonCode.Z)) { if (keys.ShiftDown) Actions.Redo(); else Actions.Undo(); }
			else if (keys.WasKeyPressed(ButtonCode.Y)) Actions.Redo();
			else if (keys.WasKeyPressed(ButtonCode.S)) { if (keys.ShiftDown) SaveAs(); else Save(); }
			else if (keys.WasKeyPressed(ButtonCode.O)) Confirm(OpenDialog);
			else if (keys.WasKeyPressed(ButtonCode.N)) Confirm(NewFile);
		}
		// The dope sheet or the graph editor, whichever was clicked last, takes the key shortcuts.
		if (AnimationMode && RootPanel.GetKeyboardFocusedElement() is not Textbox and not NumSlider && (Dopesheet.Focused || Graph.Focused))
		{
			// If both views report focus, the dope sheet takes the keys.
			AnimationRows rows = Dopesheet.Focused ? Dopesheet.Rows : Graph.Rows;
			if (keys.WasKeyPressed(ButtonCode.Delete)) rows.DeleteSelected();
			else if (keys.ControlDown && keys.WasKeyPressed(ButtonCode.C)) rows.CopySelected();
			else if (keys.ControlDown && keys.WasKeyPressed(ButtonCode.X)) rows.CutSelected();
			else if (keys.ControlDown && keys.WasKeyPressed(ButtonCode.V)) rows.Paste();
			else if (keys.ControlDown && keys.WasKeyPressed(ButtonCode.A)) { if (Dopesheet.Focused) Dopesheet.SelectAllKeys(); else Graph.SelectAllKeys(); }
		}
		// Alt and a view's key open the view, or close it when it is shown.
		if (keys.AltDown && RootPanel.GetKeyboardFocusedElement() is not Textbox and not NumSlider)
			foreach (ViewHost.ViewInfo info in Host.Infos.ToList())
				if (info.Key is { } viewKey && keys.WasKeyPressed(viewKey))
				{
					// A view that sits in a group and is not minimized is closed; any other view
					// is opened. Infos is copied first, so the loop walks a fixed list while views
					// open and close.
					if (Host.GroupOf(info.View) is { } group && !group.Minimized.Contains(info.View)) Host.Close(info.View);
					else Host.Open(info.Id);
				}
		// Escape cancels the running operator as not completed and clears it.
		if (keys.WasKeyPressed(ButtonCode.Escape) && File.ActiveOperator is { } op)
		{
			op.Deactivate(false);
			File.ActiveOperator = null;
		}

		// Either mouse button held is passed to the history and the autosave as a sign that a drag
		// is under way.
		bool mouseHeld = frameState.Mouse.Held(ButtonCode.MouseLeft) || frameState.Mouse.Held(ButtonCode.MouseRight);
		if (AnimationMode)
			File.Timeline.Advance(RealtimeDelta, File.ActiveAnimation?.CalculateMaxTime() ?? 0);
		Actions.Think(mouseHeld);
		Autosave.Think(Realtime, mouseHeld);
		// Runs after the history has ticked, so the pose drawn this frame reflects the actions
		// applied in it.
		if (animationUpdateQueued)
			UpdateAnimation();
	}
}

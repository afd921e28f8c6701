/*
 * The model editor, headless: the real level joins EditorFile, the action stack and the tools'
 * edits; saving, loading, autosave, recent files and the layout store go through the editor's own
 * code. One class, so the tests share the single active editor in turn.
 */
using Newtonsoft.Json;
using Nucleus;
using Nucleus.Core;
using Nucleus.Common.Input;
using Nucleus.ModelEditor;
using Nucleus.ModelEditor.UI;
using Nucleus.Models;
using Nucleus.Types;

namespace Tests.Editor;

public class EditorTests
{
	/// <summary>
	/// xUnit builds a new instance of this class for each test, so every test gets its own
	/// ModelEditor. File and Model are read through it on each access, so they follow the file the
	/// editor holds after OpenFile, NewFile or Recover.
	/// </summary>
	private readonly ModelEditor editor = new();
	private EditorFile File => editor.File;
	private EditorModel Model => File.Models[0];

	/// <summary>
	/// The order matters: the stored layouts are cleared before LoadLevel, so the new editor builds
	/// its panels from the defaults and not from a layout saved by a test that ran before.
	/// </summary>
	public EditorTests()
	{
		EngineCore.RunStaticConstructors();
		DefaultLayouts();
		EngineCore.LoadLevel(editor);
	}

	/// <summary>Each test's editor starts from the default layouts, not from one that another test stored.</summary>
	internal static void DefaultLayouts()
	{
		// Both mode keys are cleared. A test that writes only the setup key would otherwise change
		// the panels of the next test's editor.
		foreach (string mode in new[] { "setup", "animate" })
			Nucleus.Core.Host.SetDataStore<string?>("modeleditor_layout_" + mode, null);
	}

	private EditorBone NewBone(EditorBone parent)
	{
		// ResultOrThrow makes the test fail if the editor refuses the bone. The Flush closes the
		// creation as its own history step, so a later Undo can remove the bone on its own without
		// also undoing the edits that follow it.
		EditorBone bone = File.AddBone(Model, parent).ResultOrThrow;
		editor.Actions.Flush();
		return bone;
	}

	/// <summary>
	/// Positions that pass through rotation math are not exact floats, so both axes are compared to
	/// three decimal places.
	/// </summary>
	private static void Near(Vector2F expected, Vector2F actual)
	{
		Assert.Equal(expected.X, actual.X, 3);
		Assert.Equal(expected.Y, actual.Y, 3);
	}

	[Fact]
	public void BoneIsCreatedMovedRotatedScaledAndEachStepUndoes()
	{
		EditorBone bone = NewBone(Model.Root);
		// A Flush after each edit makes four separate history steps: creation, move, rotation and
		// scale. The four Undo calls below peel them off in reverse order. The root sits at the
		// origin, so the world target (10, 5) becomes the setup position unchanged.
		File.MoveItemWorldspace(bone, new(10, 5));
		editor.Actions.Flush();
		File.RotateItem(bone, 30);
		editor.Actions.Flush();
		// SetSelectedScale acts on the current selection, so the bone has to be selected first.
		editor.SelectObject(bone);
		File.SetSelectedScale(_ => new(2, 3));
		editor.Actions.Flush();
		Assert.Equal((10f, 5f, 30f, 2f, 3f), (bone.SetupPositionX, bone.SetupPositionY, bone.SetupRotation, bone.SetupScaleX, bone.SetupScaleY));

		editor.Actions.Undo();
		Assert.Equal((1f, 1f), (bone.ScaleX, bone.ScaleY));
		editor.Actions.Undo();
		Assert.Equal(0f, bone.Rotation);
		editor.Actions.Undo();
		Near(Vector2F.Zero, bone.GetWorldPosition());
		editor.Actions.Undo();
		Assert.DoesNotContain(bone, Model.GetAllBones());

		// The four redos replay creation, move, rotation and scale in that order. Because the
		// editor is not in animate mode, the pose values end up equal to the setup values checked
		// before.
		for (int i = 0; i < 4; i++) editor.Actions.Redo();
		Assert.Contains(bone, Model.GetAllBones());
		Assert.Equal((10f, 5f, 30f, 2f, 3f), (bone.PositionX, bone.PositionY, bone.Rotation, bone.ScaleX, bone.ScaleY));
	}

	[Fact]
	public void SetParentKeepsTheWorldPlace()
	{
		EditorBone arm = NewBone(Model.Root), hand = NewBone(Model.Root);
		File.MoveItemWorldspace(arm, new(10, 0));
		File.RotateItem(arm, 90);
		File.MoveItemWorldspace(hand, new(10, 10));
		// One Flush closes the three setup edits together, so the single Undo below takes back
		// only the reparent.
		editor.Actions.Flush();

		editor.SelectObject(hand);
		// The operator is started with the properties built from the current selection, which is
		// the hand. HoverTest accepts the arm as a parent but refuses the hand itself.
		var op = new Nucleus.ModelEditor.UI.Operators.SetParentOperator();
		op.Activate(PropertiesPanel.Determine(editor.SelectedObjects));
		Assert.True(op.HoverTest(arm));
		Assert.False(op.HoverTest(hand));
		op.Selected(editor, arm);

		// Worked example: the hand's world offset from the arm is (0, 10). Turned by the arm's -90
		// degrees, that offset becomes the local (10, 0), and the local rotation becomes 0 - 90 =
		// -90. The world place stays (10, 10).
		Assert.Equal(arm, hand.Parent);
		Near(new(10, 10), hand.GetWorldPosition());
		Near(new(10, 0), hand.SetupPosition);
		Assert.Equal(-90f, hand.SetupRotation, 3);
		editor.Actions.Flush();
		editor.Actions.Undo();
		Assert.Equal(Model.Root, hand.Parent);
		Near(new(10, 10), hand.GetWorldPosition());
	}

	[Fact]
	public void SaveAndLoadRoundTripBonesSlotsSkinsAndKeys()
	{
		EditorBone bone = NewBone(Model.Root);
		File.MoveItemWorldspace(bone, new(4, 2));
		EditorSlot slot = File.AddSlot(Model, bone).ResultOrThrow;
		File.AddSkin(Model, "red");
		var timeline = new TranslateTimeline { Bone = bone };
		timeline.InsertKeyframe(0.5, new(7, 8));
		Model.Animations.Add(new EditorAnimation { Name = "walk", Model = Model, Timelines = [timeline] });

		// A fresh GUID in the name keeps runs from overwriting each other's temp files. The file
		// is deleted as soon as it has been reopened.
		string path = Path.Combine(Path.GetTempPath(), $"editor-{Guid.NewGuid():N}.nm4src");
		editor.SaveTo(path);
		// SaveTo clears the unsaved flag. OpenFile then replaces editor.File, so the checks below
		// compare by name and value. The Assert.Same calls show that the slot and the timeline
		// point at the loaded bone, not at the bone that was saved.
		Assert.False(editor.HasUnsavedChanges);
		Assert.True(editor.OpenFile(path));
		System.IO.File.Delete(path);

		EditorModel model = editor.File.Models.Single();
		EditorBone loaded = model.Root.Children.Single();
		Assert.Equal((bone.Name, loaded.Model, 4f, 2f), (loaded.Name, model, loaded.PositionX, loaded.PositionY));
		Assert.Same(loaded, model.Slots.Single().Bone);
		Assert.Equal(slot.Name, loaded.Slots.Single().Name);
		Assert.Equal("red", model.Skins.Single().Name);
		var keys = (TranslateTimeline)model.Animations.Single().Timelines.Single();
		Assert.Same(loaded, keys.Bone);
		Assert.Equal(8f, keys.CurveY.DetermineValueAtTime(0.5));
		// Saving or opening a file puts its path at the front of the recent list.
		Assert.Equal(path, ModelEditor_RecentFiles.GetRecentFiles()[0].Path);
	}

	[Fact]
	public void TheBinderRefusesTypesOutsideItsWhitelist()
	{
		// A $type that is not on the binder's whitelist is spliced into the serialized text in
		// place of the empty Animations array. The Contains check proves the splice found its
		// text, so the throw comes from the binder and not from unchanged JSON.
		string json = File.Serialize().Replace("\"Animations\": []",
			"\"Animations\": [{ \"Name\": \"a\", \"Timelines\": [{ \"$type\": \"System.IO.FileInfo, System.Private.CoreLib\" }] }]");
		Assert.Contains("FileInfo", json);
		Assert.Throws<JsonSerializationException>(() => EditorFile.Deserialize(json));
	}

	[Fact]
	public void AutosaveWritesAfterIdleAndRecoveryRestoresIt()
	{
		// Leftovers from earlier runs are deleted first, so the Single below can only match this
		// test's autosave. The first Think at time 100 writes nothing; the second, three seconds
		// later with the mouse up, writes a file. That write can land after Think returns, so the
		// loop polls up to 100 times at 20 ms each, about two seconds.
		foreach (var old in Autosave.FindLeftovers()) System.IO.File.Delete(old.AutosavePath);
		EditorBone bone = NewBone(Model.Root);
		editor.Autosave.Think(100, mouseHeld: false);
		Assert.Empty(Autosave.FindLeftovers());
		editor.Autosave.Think(103, mouseHeld: false);
		for (int i = 0; i < 100 && Autosave.FindLeftovers().Count == 0; i++) Thread.Sleep(20);
		Autosave.Leftover leftover = Assert.Single(Autosave.FindLeftovers());

		// The recovered file is marked unsaved because it was not loaded from a saved path.
		// Delete(null) removes the autosave so that no leftover reaches other tests.
		editor.NewFile();
		editor.Recover(leftover);
		Assert.Equal(bone.Name, editor.File.Models[0].Root.Children.Single().Name);
		Assert.True(editor.HasUnsavedChanges);
		editor.Autosave.Delete(null);
		Assert.Empty(Autosave.FindLeftovers());
	}

	[Fact]
	public void RecentFilesAreCappedByTheConVar()
	{
		// Worked example with a cap of 3: pushing a, b, c and d gives d, c, b, and a is dropped.
		// Pushing b again moves it to the front without a duplicate, giving b, d, c. The finally
		// block sets the cap back to 24 even when an assertion fails.
		ModelEditor_RecentFiles.modeleditor_maxrecentfiles.SetValue(3);
		try
		{
			foreach (string name in new[] { "a", "b", "c", "d", "b" })
				ModelEditor_RecentFiles.PushRecentFile(name);
			Assert.Equal(["b", "d", "c"], ModelEditor_RecentFiles.GetRecentFiles().Select(x => x.Path));
		}
		finally
		{
			ModelEditor_RecentFiles.modeleditor_maxrecentfiles.SetValue(24);
		}
	}

	[Fact]
	public void TheLayoutIsKeptForTheNextStart()
	{
		// The layout showing the weights view is serialized here. A second editor loaded
		// afterwards must rebuild the same text, which proves the layout was stored. ResetLayout
		// in the finally block keeps it from reaching later tests.
		editor.Host.Open("weights");
		string layout = editor.Host.Serialize(editor.Host.ActiveRoot);
		Assert.Contains("weights", layout);
		var next = new ModelEditor();
		EngineCore.LoadLevel(next);
		try { Assert.Equal(layout, next.Host.Serialize(next.Host.ActiveRoot)); }
		finally { next.Host.ResetLayout(); }
	}

	[Fact]
	public void AStoredLayoutThatBreaksMidwayLeavesNoPanelBehind()
	{
		// The current editor's panel count is the baseline that a broken stored layout must leave
		// unchanged.
		int children = editor.Host.GetChildren().Length;
		// The outliner's group is built before the second viewport breaks the text.
		Nucleus.Core.Host.SetDataStore("modeleditor_layout_setup", "h0.5([outliner],h0.5([viewport],[viewport]))");
		var next = new ModelEditor();
		EngineCore.LoadLevel(next);
		try { Assert.Equal(children, next.Host.GetChildren().Length); }
		finally { next.Host.ResetLayout(); }
	}

	[Fact]
	public void RenamingAnAnimationFolderMovesItsAnimations()
	{
		// The second AddAnimation with the same name fails. The folder is built on the spot from
		// its Model and Path, so Rename finds its animations by that path prefix.
		Assert.True(File.AddAnimationFolder(Model, "walks").Succeeded);
		EditorAnimation run = File.AddAnimation(Model, "walks/run").ResultOrThrow;
		Assert.True(File.AddAnimation(Model, "walks/run").Failed);
		Assert.True(new AnimationFolder { Model = Model, Path = "walks" }.Rename("moves").Succeeded);
		Assert.Equal("moves/run", run.Name);
		Assert.Equal(["moves"], File.AnimationFolderPaths(Model));
		editor.Actions.Flush();
		editor.Actions.Undo();
		Assert.Equal("walks/run", run.Name);
	}

	[Fact]
	public void AnIkConstraintTurnsItsBoneToTheTargetEachFrame()
	{
		EditorBone arm = NewBone(Model.Root), target = NewBone(Model.Root);
		// Worked example: the target is at (0, 10) from the root, so the arm must point at
		// atan2(10, 0) = 90 degrees. Think solves the IK into the pose Rotation and leaves
		// SetupRotation at 0.
		File.SetProperty(arm, "length", 10f, () => arm.Length, x => arm.Length = x);
		File.MoveItemWorldspace(target, new(0, 10));
		File.AddConstraint(new EditorIkConstraint { Model = Model, Name = "ik", Bones = [arm], Target = target });
		editor.Think(default);
		Assert.Equal(90f, arm.Rotation, 2);
		Assert.Equal(0f, arm.SetupRotation);
	}

	[Fact]
	public void RemovingABoneTakesItsChildrenAndSlotsAndUndoBringsThemBack()
	{
		EditorBone arm = NewBone(Model.Root), hand = NewBone(arm);
		EditorSlot slot = File.AddSlot(Model, hand).ResultOrThrow;
		editor.Actions.Flush();
		// The root bone cannot be removed. Removing the arm also removes its child hand and the
		// hand's slot, and Undo restores all of them in their original order.
		Assert.False(Model.Root.Remove().Succeeded);
		Assert.True(arm.Remove().Succeeded);
		Assert.Equal([Model.Root], Model.GetAllBones());
		Assert.Empty(Model.Slots);
		editor.Actions.Flush();
		editor.Actions.Undo();
		Assert.Equal([Model.Root, arm, hand], Model.GetAllBones());
		Assert.Equal([slot], Model.Slots);
	}

	[Fact]
	public void ARenameToATakenNameIsRefused()
	{
		EditorBone a = NewBone(Model.Root), b = NewBone(Model.Root);
		EditorResult result = b.Rename(a.Name);
		Assert.False(result.Succeeded);
		Assert.NotNull(result.Reason);
		Assert.NotEqual(a.Name, b.Name);
	}

	/// <summary>
	/// Each frame uses a 1600×900 window and 0.05 s. When ctrlKey is given, LeftControl and the key
	/// are both held, and only the key is pressed in that frame.
	/// </summary>
	private void Frame(Vector2F mouse = default, bool down = false, bool pressed = false, Vector2F delta = default, ButtonCode? ctrlKey = null) =>
		editor.Frame(new FrameState { WindowWidth = 1600, WindowHeight = 900, Mouse = new MouseState { MousePos = mouse, MouseDelta = delta, Down = down ? [ButtonCode.MouseLeft] : [], Pressed = pressed ? [ButtonCode.MouseLeft] : [] },
			Keyboard = new KeyboardState { Down = ctrlKey is { } k ? [ButtonCode.LeftControl, k] : [], Pressed = ctrlKey is { } p ? [p] : [] } }, 0.05);

	/// <summary>Presses at from, drags to to in two moves, releases, and lets the history flush.</summary>
	private void Drag(Vector2F from, Vector2F to)
	{
		Frame(from, true, true);
		// The two moves each carry half of the delta, so together they sum to to - from.
		Frame((from + to) / 2, true, false, (to - from) / 2);
		Frame(to, true, false, (to - from) / 2);
		Frame(to);
		Frame(to);
	}

	/// <summary>A bone with rotation keys 0 at 0 s and 90 at 1 s in a new animation, shown in a view of animate mode.</summary>
	private RotationTimeline KeyedRotation(string view)
	{
		EditorBone bone = NewBone(Model.Root);
		editor.SelectObject(File.AddAnimation(Model, "walk").ResultOrThrow);
		editor.SetAnimationMode(true);
		editor.Host.Open(view);
		// The first PoseEdited keys rotation 0 at frame 0. Frame 30 then keys 90, which the
		// summary places at 1 s, so these views count 30 frames per second. The final Frame lays
		// out the view before the tests read screen positions.
		File.PoseEdited(bone, KeyframeProperty.Bone_Rotation);
		File.Timeline.SetFrame(30);
		bone.Rotation = 90;
		File.PoseEdited(bone, KeyframeProperty.Bone_Rotation);
		editor.Actions.Flush();
		Frame();
		return File.ActiveAnimation!.Timelines.OfType<RotationTimeline>().Single();
	}

	[Fact]
	public void AKeyDraggedInTheDopeSheetMovesAndUndoPutsItBack()
	{
		RotationTimeline timeline = KeyedRotation("dopesheet");
		TimelineRow row = editor.Dopesheet.ShownRows.First(r => r.Timeline == timeline);
		Vector2F key = editor.Dopesheet.KeyScreenPosition(row, 1);
		// Zoom is pixels per frame, so the drag moves the key 10 frames to the left: from 30/30 s
		// to 20/30 s.
		Drag(key, key - new Vector2F((float)(10 * editor.Dopesheet.Zoom), 0));
		Assert.Equal(20 / 30.0, timeline.Curve.Keyframes[1].Time, 4);
		editor.Actions.Undo();
		Assert.Equal(1, timeline.Curve.Keyframes[1].Time, 4);
	}

	[Fact]
	public void DraggingAHandleInTheGraphEditorReshapesTheCurve()
	{
		RotationTimeline timeline = KeyedRotation("graph");
		GraphView graph = editor.Graph;
		KeyframeRef<float> first = timeline.Curve.RefAt(0);
		Vector2F key = graph.KeyScreenPosition(first);
		// The press and release select the first key, so the Flat preset below applies to it.
		Frame(key, true, true);
		Frame(key);
		graph.Rows.ApplyPreset(AnimationRows.HandlePreset.Flat);
		float before = timeline.Curve.DetermineValueAtTime(0.5);
		KeyframeHandle<float> handle = first.RightHandle!.Value;
		// The handle's screen x is its time offset in seconds × 30 frames × Zoom pixels. Dragging
		// it 80 px upward raises the curve, which lifts the value at 0.5 s by more than 1.
		Vector2F at = key + new Vector2F((float)((handle.Time - first.Time) * 30 * graph.Zoom), 0);
		Drag(at, at - new Vector2F(0, 80));
		Assert.True(timeline.Curve.DetermineValueAtTime(0.5) > before + 1);
	}

	[Fact]
	public void CtrlCAndCtrlVInTheDopeSheetCopyAKeyToThePlayhead()
	{
		RotationTimeline timeline = KeyedRotation("dopesheet");
		Vector2F key = editor.Dopesheet.KeyScreenPosition(editor.Dopesheet.ShownRows.First(r => r.Timeline == timeline), 1);
		// The key at 1 s is selected and copied. The playhead then moves to frame 60, which is 2
		// s, so the paste adds a third key with the same value of 90.
		Frame(key, true, true);
		Frame(key);
		Frame(ctrlKey: ButtonCode.C);
		File.Timeline.SetFrame(60);
		Frame(ctrlKey: ButtonCode.V);
		Assert.Equal([0.0, 1, 2], timeline.Curve.Keyframes.Select(k => Math.Round(k.Time, 4)));
		Assert.Equal(90f, timeline.Curve.Keyframes[2].Value);
	}
}

/*
 * The model editor, headless, through the real level, EditorFile and operators: toolbar clicks,
 * constraints picked in the viewport or the outliner, shear, slot and event keys, removed keys,
 * playback, the bone transform fields, a failed Save As and the view hotkeys.
 */
using Nucleus;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.ModelEditor;
using Nucleus.ModelEditor.UI.Operators;
using Nucleus.Models;
using Nucleus.Types;
using Nucleus.UI;

namespace Tests.Editor;

/// <summary>
/// Each test drives a fresh editor level through the real EditorFile, operators and UI tree, using
/// simulated frames of mouse and keyboard input, and then checks the model, the timeline or the
/// open windows. Frame builds one 1600x900 input frame; Click spreads a hover, a press and a
/// release over several frames; Screen and Center turn grid points and UI elements into window
/// points; and Tree walks the UI to find controls by type and text. NewBone and Animate set up
/// bones and an active animation in animate mode, which the keying tests need before they call
/// PoseEdited. The constructor has to load the editor as the level before any of this runs.
/// </summary>
public class EditorClicksKeysAndPlaybackTests
{
	private readonly ModelEditor editor = new();
	private EditorFile File => editor.File;
	private EditorModel Model => File.Models[0];

	public EditorClicksKeysAndPlaybackTests()
	{
		EngineCore.RunStaticConstructors();
		EditorTests.DefaultLayouts();
		EngineCore.LoadLevel(editor);
	}

	/// <summary>
	/// Keys given here are both held and newly pressed in the same frame, and the frame length
	/// defaults to 0.05 s unless a test passes its own.
	/// </summary>
	private void Frame(Vector2F mouse = default, bool down = false, bool pressed = false, Vector2F delta = default, ButtonCode[]? keys = null, double seconds = 0.05) =>
		editor.Frame(new FrameState { WindowWidth = 1600, WindowHeight = 900, Mouse = new MouseState { MousePos = mouse, MouseDelta = delta, Down = down ? [ButtonCode.MouseLeft] : [], Pressed = pressed ? [ButtonCode.MouseLeft] : [] },
			Keyboard = new KeyboardState { Down = [.. keys ?? []], Pressed = [.. keys ?? []] } }, seconds);

	/// <summary>
	/// The hover frame lets the element under the mouse register before the press, and two frames
	/// with the button up complete the release.
	/// </summary>
	private void Click(Vector2F at)
	{
		Frame(at);
		Frame(at, true, true);
		Frame(at);
		Frame(at);
	}

	/// <summary>A grid point as a window point of the viewport.</summary>
	private Vector2F Screen(Vector2F grid) => editor.Editor.GetRenderBounds().Pos + editor.Editor.GridToScreen(grid);

	private static Vector2F Center(Element element) => element.GetRenderBounds().Pos + element.GetRenderBounds().Size / 2;

	/// <summary>
	/// Walks depth first, yielding each element before its children.
	/// </summary>
	private static IEnumerable<Element> Tree(Element element)
	{
		yield return element;
		foreach (Element child in element.GetChildren())
			foreach (Element below in Tree(child))
				yield return below;
	}

	/// <summary>
	/// The move happens first and the length is set afterwards, and then a flush commits it all, so
	/// each bone is its own history step.
	/// </summary>
	private EditorBone NewBone(Vector2F at, float length = 0)
	{
		EditorBone bone = File.AddBone(Model, Model.Root).ResultOrThrow;
		File.MoveItemWorldspace(bone, at);
		bone.Length = length;
		editor.Actions.Flush();
		return bone;
	}

	/// <summary>
	/// The animation is selected before animate mode is switched on, so keys made afterwards go
	/// into it.
	/// </summary>
	private EditorAnimation Animate()
	{
		EditorAnimation animation = File.AddAnimation(Model, "walk").ResultOrThrow;
		editor.SelectObject(animation);
		editor.SetAnimationMode(true);
		return animation;
	}

	[Fact]
	public void AToolbarClickMakesNoBoneAndTheNextDragSelects()
	{
		Frame();
		EditorBone bone = NewBone(new(100, 100));
		RectangleF bar = editor.Editor.GetRenderBounds();
		// Toolbar buttons are taken to be 90 pixels wide, so 5 * 90 + 45 is the centre of the
		// sixth button and 90 + 45 the centre of the second, both 16 pixels down.
		Click(bar.Pos + new Vector2F(5 * 90 + 45, 16));
		Assert.Equal(EditorDefaultOperator.CreateNewBones, editor.Editor.Tool);
		Click(bar.Pos + new Vector2F(90 + 45, 16));
		Assert.Equal([Model.Root, bone], Model.GetAllBones());

		// A box from grid (60,140) to (140,60) encloses the bone at (100,100) but not the root at
		// the origin.
		Vector2F from = Screen(new(60, 140)), to = Screen(new(140, 60));
		Frame(from, true, true);
		Frame(to, true, false, to - from);
		Frame(to);
		Assert.Equal([bone], editor.SelectedObjects);
	}

	[Fact]
	public void PickingATargetBoneInTheViewportMakesOneIkConstraintThatActsAtOnce()
	{
		Frame();
		EditorBone arm = NewBone(Vector2F.Zero, 50), target = NewBone(new(0, 100));
		Frame();
		editor.SelectObject(arm);
		PropertiesPanel.StartOperator(new NewConstraintOperator { Kind = NewConstraintKind.IK });
		Click(Screen(new(0, 100)));
		Assert.Single(Model.IkConstraints);
		Assert.Same(target, Model.IkConstraints[0].Target);
		// Root, arm and target make three, so picking the target created no extra bone.
		Assert.Equal(3, Model.GetAllBones().Count());
		// The target lies straight up from the arm's origin at (0,100), so the IK turns the arm to
		// 90° at once.
		Assert.Equal(90f, arm.Rotation, 2);
	}

	[Fact]
	public void APathConstraintIsMadeByPickingASlotInTheOutliner()
	{
		EditorBone bone = NewBone(Vector2F.Zero);
		EditorSlot slot = File.AddSlot(Model, Model.Root).ResultOrThrow;
		editor.Actions.Flush();
		editor.SelectObject(bone);
		Frame();
		Frame();
		Click(Center(Tree(editor.Outliner.Properties).OfType<Button>().Single(b => b.Text.ToString() == "New...")));
		// The fifth child of the open menu is the entry that makes the path constraint this test
		// checks for.
		Click(Center(Tree(editor.RootPanel).OfType<Menu>().Single(m => m.Visible).GetChildren()[4]));
		OutlinerNode node = Tree(editor.Outliner).OfType<OutlinerNode>().Single(n => n.Item == slot);
		Click(Center(node));
		Assert.Same(slot, Assert.Single(Model.PathConstraints).Target);
		Assert.Equal([bone], Model.PathConstraints[0].Bones);
	}

	[Fact]
	public void AShearInAnimateModeIsKeyedAndKept()
	{
		Frame();
		EditorBone bone = NewBone(Vector2F.Zero);
		Animate();
		editor.SelectObject(bone);
		editor.Editor.SetEditorOperator(EditorDefaultOperator.ShearSelection);
		Frame();
		Vector2F origin = editor.Editor.GridToScreen(Vector2F.Zero);
		var shear = new ShearSelectionOperator();
		// The gizmo is driven directly from (40,0) to (40,-40) relative to the origin, which is
		// the drag expected to give a 45° shear.
		Assert.True(shear.GizmoStartDragging(editor.Editor, origin + new Vector2F(40, 0), bone, null));
		shear.GizmoDrag(editor.Editor, origin + new Vector2F(40, 0), origin + new Vector2F(40, -40), [bone]);
		Frame();
		Assert.Single(File.ActiveAnimation!.Timelines.OfType<ShearTimeline>());
		Assert.Equal(45f, bone.ShearX, 2);
		// The shear is keyed into the animation, and the setup value stays at zero.
		Assert.Equal(0f, bone.SetupShearX);
	}

	[Fact]
	public void PlaybackMovesThePlayheadRoundTheLoopAndStopsAtTheEnd()
	{
		EditorBone a = NewBone(Vector2F.Zero), b = NewBone(Vector2F.Zero);
		Animate();
		File.PoseEdited(a, KeyframeProperty.Bone_Rotation);
		File.PoseEdited(b, KeyframeProperty.Bone_Rotation);
		File.Timeline.SetFrame(30);
		(a.Rotation, b.Rotation) = (90, -90);
		File.PoseEdited(a, KeyframeProperty.Bone_Rotation);
		File.PoseEdited(b, KeyframeProperty.Bone_Rotation);
		File.Timeline.SetFrame(0);
		int elapsed = 0;
		File.Timeline.FrameElapsed += (_, _) => elapsed++;

		(File.Timeline.LoopStart, File.Timeline.LoopEnd) = (6, 12);
		File.Timeline.PlayDirection = 1;
		Frame(seconds: 0.1);
		Frame(seconds: 0.1);
		Assert.Equal(0.3, File.Timeline.GetPlayhead(), 4);
		Assert.InRange(a.Rotation, 1f, 89f);
		// Keys of 0 and 90 against 0 and -90 mean the two bones stay mirror images at every point
		// between the keys.
		Assert.Equal(-a.Rotation, b.Rotation);
		Frame(seconds: 0.15);
		Assert.Equal(0.2, File.Timeline.GetPlayhead(), 4);

		(File.Timeline.LoopStart, File.Timeline.LoopEnd) = (null, null);
		for (int i = 0; i < 10; i++) Frame(seconds: 0.1);
		Assert.Equal((1.0, 0), (File.Timeline.GetPlayhead(), File.Timeline.PlayDirection));
		Assert.Equal(90f, a.Rotation, 2);
		Assert.True(elapsed >= 3);
	}

	[Fact]
	public void DeletingKeysInTheDopeSheetUpdatesTheGraphRows()
	{
		EditorBone bone = NewBone(Vector2F.Zero);
		Animate();
		editor.Host.Open("dopesheet");
		File.PoseEdited(bone, KeyframeProperty.Bone_Rotation);
		Frame();
		Assert.Contains(editor.Graph.Rows.Shown, r => r.Timeline != null);
		editor.Dopesheet.SelectAllKeys();
		editor.Dopesheet.Rows.DeleteSelected();
		Assert.DoesNotContain(editor.Graph.Rows.Shown, r => r.Timeline != null);
	}

	[Fact]
	public void ASlotColourAndAttachmentKeyAtThePlayheadAndPlay()
	{
		EditorSlot slot = File.AddSlot(Model, Model.Root).ResultOrThrow;
		// The region is added straight to the slot's list, with no history step, only so that
		// there is something to key as the active attachment.
		var region = new EditorRegionAttachment { Name = "image", Slot = slot };
		slot.Attachments.Add(region);
		Animate();
		slot.Color = new(0, 0, 0, 255);
		File.PoseEdited(slot, KeyframeProperty.Slot_Color);
		File.Timeline.SetFrame(30);
		(slot.Color, slot.ActiveAttachment) = (new(255, 255, 255, 255), region);
		File.PoseEdited(slot, KeyframeProperty.Slot_Color);
		File.PoseEdited(slot, KeyframeProperty.Slot_Attachment);
		File.Timeline.SetFrame(15);
		Frame();
		// Black is keyed at frame 0 and white at frame 30, so frame 15 lies halfway and red comes
		// out at 127; keying leaves the setup colour white.
		Assert.Equal(127, (int)slot.Color.R);
		Assert.Equal(Color.White, slot.SetupColor);
		File.Timeline.SetFrame(30);
		Frame();
		Assert.Same(region, slot.ActiveAttachment);
	}

	[Fact]
	public void AnEventIsMadeKeyedSavedAndReopened()
	{
		EditorEvent made = File.AddEvent(Model).ResultOrThrow;
		Animate();
		File.Timeline.SetFrame(15);
		made.CurrentInt = 7;
		File.PoseEdited(made, KeyframeProperty.Event);
		string path = Path.Combine(Path.GetTempPath(), $"events_{Guid.NewGuid():N}.nm4src");
		editor.SaveTo(path);
		// File reads editor.File each time it is used, so after the file opens it refers to the
		// reopened file.
		Assert.True(editor.OpenFile(path));
		EditorModel model = File.Models[0];
		EditorEventKey key = Assert.Single(model.Animations[0].Timelines.OfType<EventTimeline>().Single().Keys.Keyframes[0].Value);
		// The reopened key must point at the reopened model's event object itself, not at a
		// separate copy.
		Assert.Same(model.Events.Single(), key.Event);
		Assert.Equal(7, key.Int);
		System.IO.File.Delete(path);
	}

	[Fact]
	public void TheRotateFieldTurnsTheBoneAndUndoes()
	{
		EditorBone bone = NewBone(new(10, 0));
		editor.SelectObject(bone);
		Frame();
		NumSlider rotate = Tree(editor.Outliner.Properties).OfType<NumSlider>().Single(s => s.Suffix == "°");
		rotate.Value = 30;
		// Outside animate mode the field changes both the current and the setup rotation, and one
		// Undo takes the setup back to 0.
		Assert.Equal((30f, 30f), (bone.Rotation, bone.SetupRotation));
		editor.Actions.Flush();
		editor.Actions.Undo();
		Assert.Equal(0f, bone.SetupRotation);
	}

	[Fact]
	public void SaveAsIntoAMissingFolderFailsAndTheFileStaysUnsaved()
	{
		// The temporary subfolder is never created, so the save has nowhere to write.
		editor.SaveTo(Path.Combine(Path.GetTempPath(), $"missing_{Guid.NewGuid():N}", "model"));
		Assert.Null(File.DiskPath);
		Assert.Contains(Tree(editor.RootPanel).OfType<Window>(), w => w.Title.ToString() == "Save failed");
	}

	[Fact]
	public void AltOTogglesTheOutliner()
	{
		// The outliner starts open, so the first Alt+O closes it and the second opens it again.
		Frame(keys: [ButtonCode.LeftAlt, ButtonCode.O]);
		Assert.False(editor.Host.IsOpen(editor.Outliner));
		Frame(keys: [ButtonCode.LeftAlt, ButtonCode.O]);
		Assert.True(editor.Host.IsOpen(editor.Outliner));
	}
}

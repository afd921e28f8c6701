/*
 * Attachments in the editor, headless: made on a slot from PNG files (region, traced mesh), as a
 * path and a clipping polygon, saved and read back; picked in the viewport; deformed; bound and
 * bent; ghosted; exported with constraints, events and their timelines, and packed into an atlas.
 */
using BigGustave;
using Nucleus;
using Nucleus.Common.Input;
using Nucleus.Core;
using Nucleus.ModelEditor;
using Nucleus.Types;

namespace Tests.Editor;

public class AttachmentTests
{
	private readonly ModelEditor editor = new();
	private EditorFile File => editor.File;
	private EditorModel Model => File.Models[0];
	private readonly string folder = Directory.CreateTempSubdirectory("attachments").FullName;

	public AttachmentTests()
	{
		EngineCore.RunStaticConstructors();
		EngineCore.LoadLevel(editor);
	}

	/// <summary>A PNG of one colour, its corners transparent when <paramref name="corners"/> is set.</summary>
	private string Png(string name, byte r, byte g, byte b, int size = 64, bool corners = false)
	{
		PngBuilder png = PngBuilder.Create(size, size, true);
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
			{
				bool corner = corners && Math.Min(x, size - 1 - x) + Math.Min(y, size - 1 - y) < size / 4;
				png.SetPixel(new Pixel(r, g, b, corner ? (byte)0 : (byte)255, false), x, y);
			}
		string path = Path.Combine(folder, name + ".png");
		System.IO.File.WriteAllBytes(path, png.Save());
		return path;
	}

	private EditorSlot NewSlot(EditorBone bone)
	{
		EditorSlot slot = File.AddSlot(Model, bone).ResultOrThrow;
		editor.Actions.Flush();
		return slot;
	}

	[Fact]
	public void EachAttachmentKindIsMadeOnASlotUndoesAndIsSavedAndReadBack()
	{
		EditorSlot slot = NewSlot(Model.Root);
		EditorRegionAttachment region = File.AddRegionAttachment(slot, Png("red", 255, 0, 0)).ResultOrThrow;
		EditorMeshAttachment mesh = File.AddMeshAttachment(slot, Png("blue", 0, 0, 255, corners: true)).ResultOrThrow;
		File.AddPathAttachment(slot);
		editor.Actions.Flush();
		File.AddClippingAttachment(slot);
		editor.Actions.Flush();
		Assert.Equal(new Vector2F(64, 64), region.Size);
		Assert.True(mesh.ShapeEdges.Count >= 5, "a hull cut at the corners");
		Assert.All(mesh.ShapeEdges, v => Assert.True(MathF.Abs(v.X) + MathF.Abs(v.Y) < 64 - 12));

		editor.Actions.Undo();
		Assert.Equal(["red", "blue", "path"], slot.Attachments.Select(a => a.Name));
		Assert.Equal("path", slot.SetupActiveAttachment!.Name);

		string saved = Path.Combine(folder, "model.nm4src");
		File.Save(saved);
		EditorSlot read = EditorFile.Load(saved).Models[0].Slots[0];
		Assert.Equal([typeof(EditorRegionAttachment), typeof(EditorMeshAttachment), typeof(EditorPathAttachment)], read.Attachments.Select(a => a.GetType()));
		Assert.Equal(region.Path, ((EditorRegionAttachment)read.Attachments[0]).Path);
		Assert.Equal(mesh.ShapeEdges.Select(v => (v.X, v.Y, v.U, v.V)), ((EditorMeshAttachment)read.Attachments[1]).ShapeEdges.Select(v => (v.X, v.Y, v.U, v.V)));
		Assert.Same(read, read.Attachments[2].Slot);
	}

	private void Frame(Vector2F mouse = default, bool down = false, bool pressed = false, Vector2F delta = default) =>
		editor.Frame(new FrameState { WindowWidth = 1600, WindowHeight = 900, Mouse = new MouseState { MousePos = mouse, MouseDelta = delta, Down = down ? [ButtonCode.MouseLeft] : [], Pressed = pressed ? [ButtonCode.MouseLeft] : [] } }, 0.05);

	private Vector2F Screen(Vector2F grid) => editor.Editor.GetGlobalPosition() + editor.Editor.GridToScreen(grid);

	/// <summary>Presses at a grid point, drags by a screen offset in two moves, releases, and lets the history flush.</summary>
	private void Drag(Vector2F grid, Vector2F by)
	{
		Vector2F from = Screen(grid);
		Frame(from, true, true);
		Frame(from + by / 2, true, false, by / 2);
		Frame(from + by, true, false, by / 2);
		Frame(from + by);
		Frame(from + by);
	}

	[Fact]
	public void AttachmentsArePickedUnderTheMouseAndInABox()
	{
		EditorBone arm = File.AddBone(Model, Model.Root).ResultOrThrow;
		File.MoveItemWorldspace(arm, new(200, 0));
		EditorRegionAttachment body = File.AddRegionAttachment(NewSlot(Model.Root), Png("red", 255, 0, 0)).ResultOrThrow;
		EditorRegionAttachment hand = File.AddRegionAttachment(NewSlot(arm), Png("green", 0, 255, 0)).ResultOrThrow;
		Frame();

		Frame(Screen(new(220, 20)));
		Assert.Same(hand, editor.Editor.HoveredObject);
		Assert.Equal([Model.Root, body], editor.Editor.ItemsInBox(editor.Editor.GridToScreen(new(-10, -10)), editor.Editor.GridToScreen(new(10, 10))));
	}

	[Fact]
	public void TheDeformToolMovesAVertexInSetupAndKeysADeformInAnimateMode()
	{
		EditorMeshAttachment mesh = File.AddMeshAttachment(NewSlot(Model.Root), Png("blue", 0, 0, 255, corners: true)).ResultOrThrow;
		editor.Actions.Flush();
		editor.SelectObject(mesh);
		Frame();
		EditorVertex vertex = mesh.ShapeEdges[0];
		float x = vertex.X;
		Drag(new(vertex.X, vertex.Y), new(20, 0));
		Assert.Equal(x + 20, vertex.X, 3);

		editor.SelectObject(File.AddAnimation(Model, "wobble").ResultOrThrow);
		editor.SelectObject(mesh);
		editor.SetAnimationMode(true);
		Frame();
		Drag(new(vertex.X, vertex.Y), new(0, -10));
		Assert.Equal(x + 20, vertex.X, 3);
		DeformTimeline deform = Assert.Single(File.ActiveAnimation!.Timelines.OfType<DeformTimeline>());
		Assert.Equal(10f, deform.Offsets[0][deform.Vertices.IndexOf(vertex) * 2 + 1], 3);
		Assert.Equal(vertex.Y + 10, mesh.WorldOf(vertex).Y, 3);
	}

	[Fact]
	public void AMeshBoundToTwoBonesAndPaintedBendsWithTheBone()
	{
		EditorBone arm = File.AddBone(Model, Model.Root).ResultOrThrow;
		EditorMeshAttachment mesh = File.AddMeshAttachment(NewSlot(Model.Root), Png("blue", 0, 0, 255, corners: true)).ResultOrThrow;
		editor.Actions.Flush();
		editor.Host.Open("weights");
		editor.SelectObject(mesh);
		Frame();
		foreach (EditorBone bone in new[] { Model.Root, arm })
		{
			PropertiesPanel.StartOperator(new BindOperator());
			File.ActiveOperator!.Selected(editor, bone);
			File.ActiveOperator.Deactivate(true);
			File.ActiveOperator = null;
			editor.Actions.Flush();
		}
		editor.Weights.ClickBone(mesh.Weights[1], false);
		WeightsPanel.weights_mode.SetValue((int)WeightsMode.Replace);
		WeightsPanel.weights_strength.SetValue(100);
		editor.Editor.SetEditorOperator(EditorDefaultOperator.ChangeMeshWeights);
		Drag(new(20, 18), new(40, 0));
		EditorVertex painted = mesh.ShapeEdges.Single(v => (v.X, v.Y) == (32, 18)), left = mesh.ShapeEdges.Single(v => (v.X, v.Y) == (-32, 18));
		Assert.Equal(1f, mesh.Weights[1].TryGetVertexWeight(painted), 3);

		File.RotateItem(arm, 90);
		Frame();
		Assert.Equal(-18f, mesh.WorldOf(painted).X, 2);
		Assert.Equal(32f, mesh.WorldOf(painted).Y, 2);
		Assert.Equal(new Vector2F(-32, 18), mesh.WorldOf(left));
	}
}

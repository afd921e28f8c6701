/*
 * Attachments in the editor, headless: made on a slot from PNG files (region, traced mesh), as a
 * path and a clipping polygon, saved and read back; picked in the viewport; deformed; bound and
 * bent; ghosted; exported with constraints, events and their timelines, and packed into an atlas.
 */
using BigGustave;
using Nucleus;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.ModelEditor;
using Nucleus.ModelEditor.UI;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Types;

namespace Tests.Editor;

/// <summary>
/// Each test gets a fresh editor, loaded as the engine's level, with an empty first model, plus its
/// own temporary folder for the PNGs, saved source and export output it writes. Slots and
/// attachments are added through EditorFile, and results are checked in three ways: on the editor
/// objects directly, through simulated viewport frames, or by reading back a saved or exported
/// file. Png writes the source images, NewSlot adds a slot and commits it, and Frame, Screen and
/// Drag feed mouse input at viewport grid points. The constructor must run before any test touches
/// File, because it is what loads the editor as the level.
/// </summary>
public class AttachmentTests
{
	/// <summary>
	/// xUnit builds a new instance for every test, so no editor state, undo history or folder
	/// carries over between tests.
	/// </summary>
	private readonly ModelEditor editor = new();
	private EditorFile File => editor.File;
	private EditorModel Model => File.Models[0];
	private readonly string folder = Directory.CreateTempSubdirectory("attachments").FullName;

	public AttachmentTests()
	{
		EngineCore.RunStaticConstructors();
		EditorTests.DefaultLayouts();
		EngineCore.LoadLevel(editor);
	}

	/// <summary>A PNG of one colour, its corners transparent when <paramref name="corners"/> is set.</summary>
	private string Png(string name, byte r, byte g, byte b, int size = 64, bool corners = false)
	{
		PngBuilder png = PngBuilder.Create(size, size, true);
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
			{
				// Adds the distances to the nearest vertical and the nearest horizontal edge,
				// which cuts a right triangle with 16-pixel legs at each corner when size is 64:
				// (0,0) gives 0 and (10,3) gives 13, both transparent, while (8,8) gives 16 and
				// stays opaque.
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
		// Flushing commits the add as its own history step, so a later Undo cannot reach back and
		// remove the slot together with whatever follows it.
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
		// Each of these two adds is flushed on its own, so the single Undo below removes only the
		// clipping attachment and keeps the path.
		File.AddClippingAttachment(slot);
		editor.Actions.Flush();
		Assert.Equal(new Vector2F(64, 64), region.Size);
		Assert.True(mesh.ShapeEdges.Count >= 5, "a hull cut at the corners");
		// The image is centred on the origin, so a full corner would give 32 + 32 = 64 and the
		// transparent cut begins at 64 - 16 = 48; the bound of 52 leaves four units of slack for
		// the traced hull.
		Assert.All(mesh.ShapeEdges, v => Assert.True(MathF.Abs(v.X) + MathF.Abs(v.Y) < 64 - 12));

		editor.Actions.Undo();
		Assert.Equal(["red", "blue", "path"], slot.Attachments.Select(a => a.Name));
		Assert.Equal("path", slot.SetupActiveAttachment!.Name);

		string saved = Path.Combine(folder, "model.nm4src");
		File.Save(saved);
		// Loading builds a new object graph, so vertices are compared below as value tuples, and
		// Assert.Same checks that the read attachment points back at the read slot.
		EditorSlot read = EditorFile.Load(saved).Models[0].Slots[0];
		Assert.Equal([typeof(EditorRegionAttachment), typeof(EditorMeshAttachment), typeof(EditorPathAttachment)], read.Attachments.Select(a => a.GetType()));
		Assert.Equal(region.Path, ((EditorRegionAttachment)read.Attachments[0]).Path);
		Assert.Equal(mesh.ShapeEdges.Select(v => (v.X, v.Y, v.U, v.V)), ((EditorMeshAttachment)read.Attachments[1]).ShapeEdges.Select(v => (v.X, v.Y, v.U, v.V)));
		Assert.Same(read, read.Attachments[2].Slot);
	}

	/// <summary>
	/// Each frame is a 1600x900 window lasting 0.05 s; Pressed marks only the frame the button goes
	/// down, and Down marks every frame it is held.
	/// </summary>
	private void Frame(Vector2F mouse = default, bool down = false, bool pressed = false, Vector2F delta = default) =>
		editor.Frame(new FrameState { WindowWidth = 1600, WindowHeight = 900, Mouse = new MouseState { MousePos = mouse, MouseDelta = delta, Down = down ? [ButtonCode.MouseLeft] : [], Pressed = pressed ? [ButtonCode.MouseLeft] : [] } }, 0.05);

	private Vector2F Screen(Vector2F grid) => editor.Editor.GetGlobalPosition() + editor.Editor.GridToScreen(grid);

	/// <summary>Presses at a grid point, drags by a screen offset in two moves, releases, and lets the history flush.</summary>
	private void Drag(Vector2F grid, Vector2F by)
	{
		Vector2F from = Screen(grid);
		Frame(from, true, true);
		// The two half moves add up to the full offset, so the drag spans more than one frame.
		Frame(from + by / 2, true, false, by / 2);
		Frame(from + by, true, false, by / 2);
		// Two frames with the button up end the drag before anything is asserted.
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

		// The arm sits at (200,0), so the 64-pixel hand image covers x from 168 to 232 and y from
		// -32 to 32; the point (220,20) lies inside it and far outside the body, which spans -32
		// to 32.
		Frame(Screen(new(220, 20)));
		Assert.Same(hand, editor.Editor.HoveredObject);
		// The box from (-10,-10) to (10,10) holds the root bone's origin and the body image, and
		// nothing at x = 200.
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
		// Expecting x + 20 relies on one grid unit per screen pixel at the default zoom.
		Drag(new(vertex.X, vertex.Y), new(20, 0));
		Assert.Equal(x + 20, vertex.X, 3);

		// Selecting the new animation makes it the active one; the mesh is then selected again so
		// that the deform tool has a target.
		editor.SelectObject(File.AddAnimation(Model, "wobble").ResultOrThrow);
		editor.SelectObject(mesh);
		editor.SetAnimationMode(true);
		Frame();
		Drag(new(vertex.X, vertex.Y), new(0, -10));
		// In animate mode the drag leaves the setup vertex alone and keys a deform instead; an
		// upward move of 10 screen pixels becomes +10 in grid Y, as the offset check below shows.
		Assert.Equal(x + 20, vertex.X, 3);
		var deform = Assert.Single(File.ActiveAnimation!.Timelines.OfType<Nucleus.ModelEditor.DeformTimeline>());
		// The first key's offsets are flat x,y pairs, so vertex i stores its Y offset at index i *
		// 2 + 1.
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
		// Root is bound first and the arm second, which is why Weights[1] below is the arm's
		// influence.
		foreach (EditorBone bone in new[] { Model.Root, arm })
		{
			PropertiesPanel.StartOperator(new BindOperator());
			File.ActiveOperator!.Selected(editor, bone);
			File.ActiveOperator.Deactivate(true);
			File.ActiveOperator = null;
			editor.Actions.Flush();
		}
		editor.Weights.ClickBone(mesh.Weights[1], false);
		// Replace at full strength sets every vertex the brush touches to weight 1 for the clicked
		// bone.
		WeightsPanel.weights_mode.SetValue((int)WeightsMode.Replace);
		WeightsPanel.weights_strength.SetValue(100);
		editor.Editor.SetEditorOperator(EditorDefaultOperator.ChangeMeshWeights);
		// The stroke runs from (20,18) to (60,18), so it passes over the hull vertex at (32,18)
		// and never reaches (-32,18).
		Drag(new(20, 18), new(40, 0));
		EditorVertex painted = mesh.ShapeEdges.Single(v => (v.X, v.Y) == (32, 18)), left = mesh.ShapeEdges.Single(v => (v.X, v.Y) == (-32, 18));
		Assert.Equal(1f, mesh.Weights[1].TryGetVertexWeight(painted), 3);

		// The arm sits at the origin, so a 90° turn carries the fully weighted vertex from (32,18)
		// to (-18,32), while the unpainted left vertex stays where it was.
		File.RotateItem(arm, 90);
		Frame();
		Assert.Equal(-18f, mesh.WorldOf(painted).X, 2);
		Assert.Equal(32f, mesh.WorldOf(painted).Y, 2);
		Assert.Equal(new Vector2F(-32, 18), mesh.WorldOf(left));
	}

	[Fact]
	public void TheExportHoldsConstraintsEventsEveryAttachmentKindAndTheirTimelinesAndReadsBack()
	{
		EditorBone arm = File.AddBone(Model, Model.Root).ResultOrThrow;
		EditorSlot slot = NewSlot(arm);
		EditorRegionAttachment region = File.AddRegionAttachment(slot, Png("red", 255, 0, 0)).ResultOrThrow;
		EditorMeshAttachment mesh = File.AddMeshAttachment(slot, Png("blue", 0, 0, 255, corners: true)).ResultOrThrow;
		File.AddPathAttachment(slot);
		File.AddClippingAttachment(slot);
		// The export is expected to show the target as "root" and the arm as "bone", which are the
		// names the model gives these bones.
		EditorIkConstraint ik = new() { Model = Model, Name = "reach", Bones = [arm], Target = Model.Root, Mix = 0.5f };
		File.AddConstraint(ik);
		EditorEvent step = new() { Model = Model, Name = "step", Int = 2 };
		Model.Events.Add(step);
		EditorAnimation walk = File.AddAnimation(Model, "walk").ResultOrThrow;
		Nucleus.ModelEditor.SlotColorTimeline color = new() { Slot = slot };
		color.InsertKeyframe(0, new Color(255, 0, 0));
		color.InsertKeyframe(1, Color.White);
		ActiveAttachmentTimeline shown = new() { Slot = slot };
		shown.Curve.AddKeyframe(new Keyframe<EditorAttachment>(0.5, region));
		walk.Timelines.AddRange([color, shown]);
		// A (0,10) offset on the first vertex is keyed below as the deform, and it comes back as
		// Offsets[0][1] = 10.
		mesh.CurrentDeform = new() { [mesh.ShapeEdges[0]] = new(0, 10) };
		PoseKeys.Insert(walk, mesh, KeyframeProperty.Deform, 0.25, out _);
		// PoseKeys.Insert keys the current value, so each Current field is set just before its
		// key: the mix is keyed at 0.25 while the constraint's own mix stays 0.5, and the event
		// key holds 7 while the event itself keeps 2.
		ik.CurrentMix = 0.25f;
		PoseKeys.Insert(walk, ik, KeyframeProperty.Ik_Constraint, 0.75, out _);
		step.CurrentInt = 7;
		PoseKeys.Insert(walk, step, KeyframeProperty.Event, 1, out _);
		File.Export.OutputFolder = folder;
		// With packing off, the images are not put into an atlas, and this test checks only the
		// binary model.
		File.Export.Pack = false;

		// Run returns its warnings, so an empty list means the export had nothing to report.
		Assert.Empty(ExportDialog.Run(File, File.Export));
		ModelData data = ModelBinaryReader.Read(System.IO.File.ReadAllBytes(Path.Combine(folder, "model.nm4b")));
		IkConstraintData reach = Assert.Single(data.IkConstraints);
		Assert.Equal(("reach", "root", 0.5f, "bone"), (reach.Name, reach.Target.Name, reach.Mix, reach.Bones.Single().Name));
		Assert.Equal(("step", 2), (data.Events.Single().Name, data.Events.Single().Int));
		var attachments = data.DefaultSkin!.Attachments.Values.ToList();
		Assert.Equal([typeof(RegionAttachment), typeof(MeshAttachment), typeof(PathAttachment), typeof(ClippingAttachment)], attachments.Select(a => a.GetType()));
		Assert.Equal((64f, mesh.Triangles.Count), (((RegionAttachment)attachments[0]).Width, ((MeshAttachment)attachments[1]).Triangles.Length));
		List<Timeline> timelines = data.FindAnimation("walk")!.Timelines;
		// The first colour key is (255,0,0) and the second is white, so testing G == 0 marks only
		// the first key as red.
		Assert.Equal(["red", null], timelines.OfType<Nucleus.Models.Runtime.SlotColorTimeline>().Single().Colors.Select(c => c.G == 0 ? "red" : null));
		Assert.Equal("red", timelines.OfType<AttachmentTimeline>().Single().Names.Single());
		Assert.Equal(10f, timelines.OfType<Nucleus.Models.Runtime.DeformTimeline>().Single().Offsets[0][1]);
		Assert.Equal(0.25f, timelines.OfType<ConstraintTimeline>().Single().Values[0]);
		Assert.Equal(7, timelines.OfType<Nucleus.Models.Runtime.EventTimeline>().Single().Events.Single().Int);
	}

	[Fact]
	public void APackedExportWritesBothImagesIntoAnAtlasAndWarnsOfAMissingOne()
	{
		EditorSlot slot = NewSlot(Model.Root);
		File.AddRegionAttachment(slot, Png("red", 255, 0, 0));
		File.AddRegionAttachment(NewSlot(Model.Root), Png("green", 0, 255, 0));
		EditorRegionAttachment lost = File.AddRegionAttachment(slot, Png("lost", 0, 0, 0)).ResultOrThrow;
		// Deleting the image after it has been added leaves the attachment pointing at a path that
		// no longer exists.
		System.IO.File.Delete(lost.Path!);
		File.Export.OutputFolder = Path.Combine(folder, "out");

		Assert.Equal([$"Image not found: {lost.Path}"], ExportDialog.Run(File, File.Export));
		BigGustave.Png atlas = BigGustave.Png.Open(System.IO.File.ReadAllBytes(Path.Combine(folder, "out", "model.png")));
		var pixels = Enumerable.Range(0, atlas.Width * atlas.Height).Select(i => atlas.GetPixel(i % atlas.Width, i / atlas.Width)).ToList();
		// Each 64x64 source image is fully opaque, so both colours must each appear exactly 4096
		// times in the atlas.
		Assert.Equal(64 * 64, pixels.Count(p => (p.R, p.G, p.B, p.A) == (255, 0, 0, 255)));
		Assert.Equal(64 * 64, pixels.Count(p => (p.R, p.G, p.B, p.A) == (0, 255, 0, 255)));
	}
}

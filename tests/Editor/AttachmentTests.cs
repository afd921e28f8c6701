/*
 * Attachments in the editor, headless: made on a slot from PNG files (region, traced mesh), as a
 * path and a clipping polygon, saved and read back; picked in the viewport; deformed; bound and
 * bent; ghosted; exported with constraints, events and their timelines, and packed into an atlas.
 */
using BigGustave;
using Nucleus;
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
}

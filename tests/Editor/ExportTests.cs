/*
 * The editor's export: an editor file's model written by the export run as a binary model and
 * read back by the engine's runtime.
 */
using Nucleus.ModelEditor;
using Nucleus.ModelEditor.UI;
using Nucleus.Models.Runtime;

namespace Tests.Editor;

public class ExportTests
{
	[Fact]
	public void ExportedBinaryReadsBackWithBonesSlotsAndSkins()
	{
		EditorFile file = new();
		EditorModel model = file.AddModel("hero");
		EditorBone arm = file.AddBone(model, model.Root).ResultOrThrow;
		arm.SetupPositionX = 12;
		arm.SetupRotation = 45;
		EditorSlot slot = file.AddSlot(model, arm).ResultOrThrow;
		EditorSkin red = file.AddSkin(model, "red").ResultOrThrow;
		file.AddSkin(model, "blue");
		EditorRegionAttachment region = new() { Name = "hand", Slot = slot, Path = "images/hand", Position = new(3, 4) };
		slot.Attachments.AddRange([region, new EditorRegionAttachment { Name = "glove", Slot = slot, Skin = red }]);
		slot.SetupActiveAttachment = region;
		file.Export.OutputFolder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid());
		file.Export.ExcludedSkins.Add("hero/blue");

		Assert.Empty(ExportDialog.Run(file, file.Export));
		ModelData data = ModelBinaryReader.Read(File.ReadAllBytes(Path.Combine(file.Export.OutputFolder, "hero.nm4b")));

		Assert.Equal(["root", "bone"], data.BoneDatas.Select(x => x.Name));
		Assert.Equal((data.BoneDatas[0], 12f, 45f), (data.BoneDatas[1].Parent, data.BoneDatas[1].X, data.BoneDatas[1].Rotation));
		Assert.Equal(("slot", "bone", "hand"), (data.SlotDatas[0].Name, data.SlotDatas[0].Bone.Name, data.SlotDatas[0].AttachmentName));
		Assert.Equal(["default", "red"], data.Skins.Select(x => x.Name));
		var hand = Assert.IsType<RegionAttachment>(data.DefaultSkin!.GetAttachment(0, "hand"));
		Assert.Equal(("images/hand", 3f, 4f), (hand.Path, hand.X, hand.Y));
		Assert.NotNull(data.Skins[1].GetAttachment(0, "glove"));
	}

	[Fact]
	public void RunWithoutFolderWarnsAndWritesNothing()
	{
		EditorFile file = new();
		file.AddModel("hero");
		Assert.Equal(["No output folder."], ExportDialog.Run(file, new ExportSettings()));
	}
}

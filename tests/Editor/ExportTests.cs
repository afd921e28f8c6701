/*
 * The editor's export: an editor file's model written by the export run as a binary model and
 * read back by the engine's runtime with its animations.
 */
using Nucleus.ModelEditor;
using Nucleus.ModelEditor.UI;
using Nucleus.Models;
using Nucleus.Models.Runtime;

namespace Tests.Editor;

public class ExportTests
{
	[Fact]
	public void ExportedBinaryReadsBackWithBonesSlotsAndSkins()
	{
		// The model is built on a bare EditorFile with no editor or level. The added bone is named
		// "bone" by default.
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
		RotationTimeline turn = new() { Bone = arm };
		turn.Curve.AddKeyframe(new Keyframe<float>(0, 55));
		turn.Curve.AddKeyframe(new Keyframe<float>(1, 85) { Interpolation = KeyframeInterpolation.Constant });
		file.AddAnimation(model, "wave").ResultOrThrow.Timelines.Add(turn);
		file.Export.OutputFolder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid());
		// Skins are excluded by "model/skin" keys, so "blue" is left out. The check below then
		// expects only the default and red skins.
		file.Export.ExcludedSkins.Add("hero/blue");
		file.Export.Pack = false;

		// Run returns its warnings. An empty list means it wrote hero.nm4b into the new folder.
		Assert.Empty(ExportDialog.Run(file, file.Export));
		ModelData data = ModelBinaryReader.Read(File.ReadAllBytes(Path.Combine(file.Export.OutputFolder, "hero.nm4b")));

		Assert.Equal(["root", "bone"], data.BoneDatas.Select(x => x.Name));
		Assert.Equal((data.BoneDatas[0], 12f, 45f), (data.BoneDatas[1].Parent, data.BoneDatas[1].X, data.BoneDatas[1].Rotation));
		Assert.Equal(("slot", "bone", "hand"), (data.SlotDatas[0].Name, data.SlotDatas[0].Bone.Name, data.SlotDatas[0].AttachmentName));
		Assert.Equal(["default", "red"], data.Skins.Select(x => x.Name));
		var hand = Assert.IsType<RegionAttachment>(data.DefaultSkin!.GetAttachment(0, "hand"));
		Assert.Equal(("images/hand", 3f, 4f), (hand.Path, hand.X, hand.Y));
		Assert.NotNull(data.Skins[1].GetAttachment(0, "glove"));
		var wave = Assert.IsType<BoneTimeline>(Assert.Single(data.FindAnimation("wave")!.Timelines));
		// Worked example: the arm's setup rotation is 45, and the keys 55 and 85 come out as 10
		// and 40, so the exported values are offsets from the setup. The animation's Duration of 1
		// matches the last key's time.
		Assert.Equal((1, 10f, 40f, 1f), (wave.BoneIndex, wave.X[0], wave.X[1], data.Animations[0].Duration));
	}

	[Fact]
	public void BezierSpanIsWrittenAsLinearSamples()
	{
		EditorFile file = new();
		EditorModel model = file.AddModel("hero");
		TranslateXTimeline slide = new() { Bone = model.Root };
		slide.Curve.AddKeyframe(new Keyframe<float>(0, 0) { Interpolation = KeyframeInterpolation.Bezier });
		slide.Curve.AddKeyframe(new Keyframe<float>(1, 30));
		file.AddAnimation(model, "slide").ResultOrThrow.Timelines.Add(slide);

		var timeline = (BoneTimeline)new RuntimeConverter().LoadModelFromEditor(model).Animations[0].Timelines[0];
		// The Bezier span from 0 to 1 s becomes 31 sample times, and every curve entry is 0. A
		// sample taken inside the span matches the editor curve at the same time.
		Assert.Equal(31, timeline.Times.Length);
		Assert.All(timeline.Curves, c => Assert.Equal(0, c));
		Assert.Equal(slide.Curve.DetermineValueAtTime(timeline.Times[5]), timeline.X[5], 3);
	}

	[Fact]
	public void RunWithoutFolderWarnsAndWritesNothing()
	{
		EditorFile file = new();
		file.AddModel("hero");
		// Default ExportSettings has no output folder, so Run returns this single warning.
		Assert.Equal(["No output folder."], ExportDialog.Run(file, new ExportSettings()));
	}
}

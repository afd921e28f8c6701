/*
 * Builds the runtime data of an editor model for export: its bones parents first, its slots in
 * setup draw order with their setup attachment, and the region attachments of the default skin
 * and of each skin not excluded.
 */
using Nucleus.Models.Runtime;

namespace Nucleus.ModelEditor;

public class RuntimeConverter
{
	public HashSet<EditorSkin> ExcludedSkins { get; } = [];

	public ModelData LoadModelFromEditor(EditorModel model)
	{
		ModelData data = new() { Name = model.Name };
		var bones = new Dictionary<EditorBone, BoneData>();
		foreach (EditorBone bone in model.GetAllBones())
		{
			BoneData boneData = new(data.BoneDatas.Count, bone.Name, bone.Parent == null ? null : bones[bone.Parent])
			{
				X = bone.SetupPositionX, Y = bone.SetupPositionY, Rotation = bone.SetupRotation,
				ScaleX = bone.SetupScaleX, ScaleY = bone.SetupScaleY, ShearX = bone.SetupShearX, ShearY = bone.SetupShearY,
				Length = bone.Length,
			};
			bones[bone] = boneData;
			data.BoneDatas.Add(boneData);
		}

		data.DefaultSkin = new Skin("default");
		data.Skins.Add(data.DefaultSkin);
		var skins = model.Skins.Where(x => !ExcludedSkins.Contains(x)).ToDictionary(x => x, x => new Skin(x.Name));
		data.Skins.AddRange(skins.Values);
		foreach (EditorSlot slot in model.Slots)
		{
			SlotData slotData = new(data.SlotDatas.Count, slot.Name, bones[slot.Bone])
			{
				Color = slot.SetupColor,
				AttachmentName = slot.SetupActiveAttachment?.Name,
			};
			foreach (EditorRegionAttachment region in slot.Attachments.OfType<EditorRegionAttachment>())
			{
				Skin? skin = region.Skin == null ? data.DefaultSkin : skins.GetValueOrDefault(region.Skin);
				skin?.Attachments[(slotData.Index, region.Name)] = new RegionAttachment(region.Name)
				{
					Path = region.Path ?? region.Name, X = region.Position.X, Y = region.Position.Y, Rotation = region.Rotation,
					ScaleX = region.Scale.X, ScaleY = region.Scale.Y, Color = region.Color,
				};
			}
			data.SlotDatas.Add(slotData);
		}
		return data;
	}
}

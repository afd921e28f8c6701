/*
 * Stand-in for the engine's model runtime: the shared, read-only data of a skeletal model (bones,
 * slots, skins with region attachments, animations), and the skeleton binary reader that builds it.
 */
using Nucleus.Common.Graphics;
using Nucleus.Common.Types;

namespace Nucleus.Models.Runtime;

public class BoneData(int index, string name, BoneData? parent)
{
	public readonly int Index = index;
	public readonly string Name = name;
	public readonly BoneData? Parent = parent;
	public float X, Y, Rotation, ScaleX = 1, ScaleY = 1, ShearX, ShearY, Length;
}

public class SlotData(int index, string name, BoneData bone)
{
	public readonly int Index = index;
	public readonly string Name = name;
	public readonly BoneData Bone = bone;
	public Color Color = Color.White;
	public string? AttachmentName;
}

public abstract class Attachment(string name)
{
	public readonly string Name = name;
}

/// <summary>A textured rectangle placed in its bone's space.</summary>
public class RegionAttachment(string name) : Attachment(name)
{
	public string Path = name;
	public float X, Y, Rotation, ScaleX = 1, ScaleY = 1, Width = 32, Height = 32;
	public Color Color = Color.White;
	/// <summary>Set when the model's textures are uploaded; drawn untextured until then.</summary>
	public ITexture? Texture;
}

public class Skin(string name)
{
	public readonly string Name = name;
	public readonly Dictionary<(int Slot, string Name), Attachment> Attachments = [];

	public Attachment? GetAttachment(int slot, string? name)
		=> name != null && Attachments.TryGetValue((slot, name), out Attachment? found) ? found : null;
}

public class ModelData
{
	public string? Name;
	public readonly List<BoneData> BoneDatas = [];
	public readonly List<SlotData> SlotDatas = [];
	public readonly List<Skin> Skins = [];
	public Skin? DefaultSkin;
	public readonly List<Animation> Animations = [];

	public Animation? FindAnimation(ReadOnlySpan<char> name)
	{
		foreach (Animation animation in Animations)
			if (name.SequenceEqual(animation.Name))
				return animation;
		return null;
	}

	public Animation? FindAnimation(string name) => FindAnimation(name.AsSpan());

	public ModelInstance Instantiate() => new(this);

	/// <summary>Every region attachment of every skin, for uploading their textures.</summary>
	public IEnumerable<RegionAttachment> GetRegionAttachments()
		=> Skins.SelectMany(skin => skin.Attachments.Values).OfType<RegionAttachment>();
}

/*
 * Stand-in for the engine's model runtime: the shared, read-only data of a skeletal model (bones,
 * slots, skins with region, mesh, path and clipping attachments, constraints, events, animations),
 * and the skeleton binary reader that builds it.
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

/// <summary>
/// Vertices placed on bones: unweighted, Vertices holds an x, y pair per vertex in the slot's bone
/// space; weighted, Bones holds per vertex its bone count then the bone indices, and Vertices an
/// x, y (in that bone's space) and weight per bone.
/// </summary>
public abstract class VertexAttachment(string name) : Attachment(name)
{
	public int[]? Bones;
	public float[] Vertices = [];
	public int VertexCount;
	public Color Color = Color.White;
}

/// <summary>A textured polygon: UVs per vertex (0..1, top left origin), triangles as vertex index triples; the first HullLength vertices are its outline.</summary>
public class MeshAttachment(string name) : VertexAttachment(name)
{
	public string Path = name;
	public float[] UVs = [];
	public int[] Triangles = [];
	public int HullLength;
	public float Width, Height;
}

/// <summary>A cubic Bezier path through its vertices (handle, point, handle per knot) and the cumulative length of each curve.</summary>
public class PathAttachment(string name) : VertexAttachment(name)
{
	public bool Closed, ConstantSpeed = true;
	public float[] Lengths = [];
}

/// <summary>A polygon that clips the slots after its own, up to and including EndSlot (or to the last).</summary>
public class ClippingAttachment(string name) : VertexAttachment(name)
{
	public SlotData? EndSlot;
}

public abstract class ConstraintData(string name)
{
	public readonly string Name = name;
	public int Order;
	public bool SkinRequired;
	public readonly List<BoneData> Bones = [];
}

public class IkConstraintData(string name) : ConstraintData(name)
{
	public BoneData Target = null!;
	public float Mix = 1, Softness;
	public int BendDirection = 1;
	public bool Compress, Stretch, Uniform;
}

public class EventData(string name)
{
	public readonly string Name = name;
	public int Int;
	public float Float;
	public string? String, AudioPath;
	public float Volume = 1, Balance;
}

public class Skin(string name)
{
	public readonly string Name = name;
	public readonly Dictionary<(int Slot, string Name), Attachment> Attachments = [];
	/// <summary>The bones and constraints active only while this skin is.</summary>
	public readonly List<BoneData> Bones = [];
	public readonly List<ConstraintData> Constraints = [];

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
	public readonly List<IkConstraintData> IkConstraints = [];
	public readonly List<TransformConstraintData> TransformConstraints = [];
	public readonly List<PathConstraintData> PathConstraints = [];
	public readonly List<EventData> Events = [];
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

/*
 * Stand-in for the Unity asset reader's scene classes: game objects, their components and the
 * assets those point at, as plain classes whose public fields are filled from an asset entry's
 * "data" object (see README.md). Pointers between assets are PPtr values ({m_FileID, m_PathID}):
 * file 0 is the asset's own bundle, file n the n-th name in its bundle's "externals".
 */
using System.Collections.Specialized;
using Vector2 = System.Numerics.Vector2;
using Vector4 = System.Numerics.Vector4;
using Newtonsoft.Json.Linq;

namespace AssetStudio;

public enum ClassIDType
{
	GameObject,
	Transform,
	Texture2D,
	Mesh,
	Shader,
	TextAsset,
	Material,
	MeshRenderer,
	MeshFilter,
	AnimationClip,
	AudioClip,
	AudioSource,
	Animator,
	AnimatorController,
	MonoBehaviour,
	MonoScript,
	Font,
	ParticleSystem,
	ParticleSystemRenderer,
	SpriteRenderer,
	Sprite,
	RectTransform,
}

public sealed class SerializedType
{
	public string? m_Type;
}

public sealed class FileIdentifier
{
	public string fileName = "";
}

public struct Vector3 { public float X, Y, Z; }
public struct Quaternion { public float X, Y, Z, W; public Quaternion() => W = 1; }
public struct Color { public float R, G, B, A; public Color() => R = G = B = A = 1; }
public struct Rectf { public float x, y, width, height; }

public sealed class PPtr<T> where T : Object
{
	public int m_FileID;
	public long m_PathID;
	private readonly SerializedFile? assetsFile;

	public PPtr() => assetsFile = SerializedFile.reading;

	public PPtr(int fileID, long pathID, SerializedFile file)
	{
		m_FileID = fileID;
		m_PathID = pathID;
		assetsFile = file;
	}

	public bool TryGet(out T result) => TryGet<T>(out result);

	/// <summary>As TryGet(out T), with file IDs counted from the given file, or the pointer's own when null.</summary>
	public bool TryGet(out T result, SerializedFile? file)
		=> file is null ? TryGet(out result) : new PPtr<T>(m_FileID, m_PathID, file).TryGet(out result);

	/// <summary>The asset pointed at, if it is loaded and of that type.</summary>
	public bool TryGet<T2>(out T2 result) where T2 : Object
	{
		result = null!;
		SerializedFile? file = m_FileID == 0 ? assetsFile
			: m_FileID <= assetsFile?.m_Externals.Count
				? assetsFile.assetsManager?.assetsFileList.Find(f => f.fileName == Path.GetFileName(assetsFile.m_Externals[m_FileID - 1].fileName))
				: null;
		if (m_PathID == 0 || file == null)
			return false;
		foreach (Object asset in file.Objects)
			if (asset.m_PathID == m_PathID && asset is T2 typed)
			{
				result = typed;
				return true;
			}
		return false;
	}
}

public abstract partial class Object
{
	/// <summary>The asset's fields as the type tree gives them: objects as OrderedDictionary, lists as List of object.</summary>
	public OrderedDictionary ToType(HashSet<string>? only = null)
	{
		// Here the dictionary is built from the entry's JSON properties, filtered to the names in
		// only when given, and an object with no source yields an empty dictionary; AssetStudio's
		// ToType instead reads the object through its serialized type tree and returns null when
		// there is none.
		OrderedDictionary result = [];
		// Without fields in the bundle, a game object's data file holds them.
		JObject? source = fields ?? (this is GameObject && dataPath != "" ? JObject.Parse(System.Text.Encoding.UTF8.GetString(ReadData())) : null);
		foreach (JProperty property in source?.Properties() ?? [])
			if (only == null || only.Contains(property.Name))
				result[property.Name] = Convert(property.Value);
		return result;
	}

	private static object? Convert(JToken token) => token switch
	{
		JObject o => o.Properties().Aggregate(new OrderedDictionary(), (d, p) => { d[p.Name] = Convert(p.Value); return d; }),
		JArray a => a.Select(Convert).ToList(),
		JValue v => v.Value,
		_ => null,
	};
}

public class EditorExtension : Object;

public class GameObject : EditorExtension
{
	public bool m_IsActive = true;
	public List<PPtr<Component>> m_Components = [];

	public IEnumerable<Component> Components
	{
		get
		{
			foreach (PPtr<Component> pointer in m_Components)
				if (pointer.TryGet(out Component component))
					yield return component;
		}
	}

	public T? GetFirstComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
}

public class Component : EditorExtension
{
	public PPtr<GameObject> m_GameObject = new();
}

public class Behaviour : Component
{
	public bool m_Enabled = true;
}

public class Transform : Component
{
	public Vector3 m_LocalPosition;
	public Quaternion m_LocalRotation = new();
	public Vector3 m_LocalScale = new() { X = 1, Y = 1, Z = 1 };
	public List<PPtr<Transform>> m_Children = [];
	public PPtr<Transform> m_Father = new();

	public IEnumerable<Transform> GetChildren()
	{
		foreach (PPtr<Transform> pointer in m_Children)
			if (pointer.TryGet(out Transform child))
				yield return child;
	}

	public GameObject? GetGameObject() => m_GameObject.TryGet(out GameObject gameObject) ? gameObject : null;
}

public class RectTransform : Transform
{
	public Vector2 m_AnchorMin, m_AnchorMax, m_AnchoredPosition, m_SizeDelta, m_Pivot;
}

public class MonoScript : Object
{
	public string m_ClassName = "";
}

public class MonoBehaviour : Behaviour
{
	public PPtr<MonoScript> m_Script = new();
}

public class Renderer : Component
{
	public bool m_Enabled = true;
	public List<PPtr<Material>> m_Materials = [];
	public int m_SortingOrder;
	public uint m_SortingLayerID;
	public StaticBatchInfo? m_StaticBatchInfo;
}

public class StaticBatchInfo
{
	public ushort firstSubMesh, subMeshCount;
}

public enum SpriteMaskInteraction
{
	None,
	VisibleInsideMask,
	VisibleOutsideMask,
}

public class SpriteRenderer : Renderer
{
	public PPtr<Sprite> m_Sprite = new();
	public Color m_Color = new();
	public bool m_FlipX, m_FlipY;
	public Vector2 m_Size;
	public int m_DrawMode;
	public SpriteMaskInteraction m_MaskInteraction;

	public Sprite? GetSprite() => m_Sprite.TryGet(out Sprite sprite) ? sprite : null;
}

public class MeshRenderer : Renderer;

public class MeshFilter : Component
{
	public PPtr<Mesh> m_Mesh = new();
}

public class ParticleSystem : Component;

public class ParticleSystemRenderer : Renderer
{
	public int m_RenderMode;
	public float m_LengthScale = 2, m_VelocityScale;
}

public class Texture : Object;

public sealed class ResourceReader(Func<byte[]> read)
{
	public byte[] GetData() => read();
}

public class Shader : Object
{
	public SerializedShader? m_ParsedForm;
}

public class SerializedShader
{
	public string m_Name = "";
}

public class UnityTexEnv
{
	public PPtr<Texture> m_Texture = new();
	public Vector2 m_Scale = Vector2.One;
	public Vector2 m_Offset;
}

public class UnityPropertySheet
{
	public Dictionary<string, UnityTexEnv> m_TexEnvs = [];
	public Dictionary<string, float> m_Floats = [];
	public Dictionary<string, Color> m_Colors = [];
}

public class Material : Object
{
	public PPtr<Shader> m_Shader = new();
	public UnityPropertySheet m_SavedProperties = new();
}

public class SubMesh
{
	public uint firstByte, indexCount, baseVertex;
}

public class ChannelInfo
{
	public byte stream, offset, format, dimension;
}

public class StreamInfo
{
	public uint stride, offset;
}

public class VertexData
{
	public uint m_VertexCount;
	public byte[] m_DataSize = [];
	public List<ChannelInfo> m_Channels = [];
	public List<StreamInfo> m_Streams = [];
}

public class SpriteRenderData
{
	public PPtr<Texture2D> texture = new();
	public Rectf textureRect;
	public Vector2 textureRectOffset;
	public Vector4 uvTransform;
	public VertexData? m_VertexData;
	public byte[]? m_IndexBuffer;
	public List<SubMesh>? m_SubMeshes;

	public Texture2D? GetTexture() => texture.TryGet(out Texture2D t) ? t : null;
}

public class Sprite : Object
{
	public SpriteRenderData m_RD = new();
	public Rectf m_Rect;
	public Vector2 m_Pivot = new(0.5f);
	public float m_PixelsToUnits = 100;
	public Vector4 m_Border;
}

/// <summary>A mesh with plain vertex arrays: 3 floats a position, 2 a UV, 4 a colour.</summary>
public class Mesh : Object
{
	public float[] m_Vertices = [];
	public float[]? m_UV0, m_Colors;
	public List<uint> m_Indices = [];
	public List<SubMesh> m_SubMeshes = [];
	public int m_VertexCount;

	/// <summary>Fills the vertex count from the positions (the arrays are read as given).</summary>
	public void ProcessData()
	{
		// In this stub, ProcessData only sets the vertex count, to a third of the position floats
		// and only when it is 0 (12 floats give 4 vertices); AssetStudio's Mesh.ProcessData
		// instead decodes the vertex data, index buffer and any compressed mesh into these arrays.
		if (m_VertexCount == 0)
			m_VertexCount = m_Vertices.Length / 3;
	}
}

public class Font : Object
{
	public byte[]? m_FontData;
}

public class Animator : Behaviour
{
	public PPtr<Object> m_Controller = new();
}

public class AnimatorController : Object
{
	/// <summary>Names of the controller's states by their name IDs.</summary>
	public Dictionary<uint, string> m_TOS = [];
	public ControllerConstant m_ControllerConstant = new();
	public List<PPtr<AnimationClip>> m_AnimationClips = [];
}

public class ControllerConstant
{
	public StateMachineConstant[] m_StateMachineArray = [];
}

public class StateMachineConstant
{
	public StateConstant[] m_StateConstantArray = [];
	public uint m_DefaultState;
}

public class StateConstant
{
	public uint m_NameID;
	public BlendTreeConstant[] m_BlendTreeConstantArray = [];
	public float m_Speed = 1;
	public bool m_Loop;
}

public class BlendTreeConstant
{
	public BlendTreeNodeConstant[] m_NodeArray = [];
}

public class BlendTreeNodeConstant
{
	public uint m_ClipID;
}

public class Keyframe
{
	public float time, value, inSlope, outSlope;
}

public class AnimationCurve
{
	public List<Keyframe> m_Curve = [];
}

/// <summary>A float curve of a clip: the object path under the animated root, the property, and the class animated.</summary>
public class FloatCurve
{
	public AnimationCurve curve = new();
	public string attribute = "", path = "";
	public ClassIDType classID;
}

public class AnimationClip : Object
{
	public float m_SampleRate = 60;
	public bool m_Loop;
	public List<FloatCurve> m_FloatCurves = [];
}

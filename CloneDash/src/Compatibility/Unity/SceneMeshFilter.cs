using AssetStudio;

namespace CloneDash.Compatibility.Unity;

public class SceneMeshMaterial
{
	public bool Hidden;

	// Texture from the material's _MainTex property; may be null.
	public Nucleus.Common.Graphics.ITexture? Texture;

	// _MainTex tiling/offset per the _ST convention (x,y = scale; z,w = offset in UV space).
	public System.Numerics.Vector2 TextureScale = new(1, 1);
	public System.Numerics.Vector2 TextureOffset;

	public bool Transparent;

	public System.Numerics.Vector4 Color = new(1, 1, 1, 1);
}

/// <summary>
/// Pairs a Unity MeshRenderer with its MeshFilter.
/// </summary>
public class SceneMeshRenderer : SceneComponent
{
	public AssetStudio.MeshFilter UnityMeshFilter { get; }
	public AssetStudio.MeshRenderer UnityMeshRenderer { get; }

	public SceneMeshRenderer(MeshRenderer renderer, MeshFilter filter)
	{
		UnityMeshFilter = filter;
		UnityMeshRenderer = renderer;
	}

	// A static-batched MeshRenderer shares its m_Mesh with the batch (all batched
	// objects point at the same Mesh); the object's part is given by its
	// m_StaticBatchInfo submesh range.
	public bool StaticBatched => UnityMeshRenderer.m_StaticBatchInfo?.subMeshCount > 0;
}

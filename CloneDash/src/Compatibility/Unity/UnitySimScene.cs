/*
 * Converts imported Unity objects into a playable scene. ImportGameObject walks a GameObject tree,
 * wraps its components and records each object by path ID. BuildMeshes then walks the active mesh
 * renderers and groups their triangles by material into SceneMeshBatchBuilder instances, which
 * upload them as Raylib meshes. RenderMeshes draws those batches through a perspective camera,
 * opaque first and then transparent back to front, and restores the rlgl matrices afterwards.
 * BuildRenderOrder sorts the 2D renderers, and RunThinkFuncs advances animators and particle
 * systems each frame. UnloadMeshes releases the GPU meshes and the shared draw material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using AssetStudio;
using Nucleus;
using Nucleus.Common.Graphics;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using Quaternion = System.Numerics.Quaternion;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace CloneDash.Compatibility.Unity;

/// <summary>
/// Gathers the triangles of every submesh that shares one material into flat vertex arrays, and
/// starts a new GPU mesh whenever the 16-bit index range would overflow.
/// </summary>
internal sealed class SceneMeshBatchBuilder
{
    private SceneMeshMaterial material;

    private readonly List<ushort> indices = new();
    /// <summary>
    /// Three floats per vertex in positions, two in uvs and four RGBA bytes in colors, all in step,
    /// so a vertex index is its position count divided by three.
    /// </summary>
    private readonly List<float> positions = new();
    private readonly List<float> uvs = new();
    private readonly List<byte> colors = new();

    /// <summary>
    /// Sum of every stored position in the current batch; Flush divides it by the vertex count to
    /// get the center used to sort transparent batches.
    /// </summary>
    private Vector3 total;

    public SceneMeshBatchBuilder(SceneMeshMaterial material)
    {
        this.material = material;
    }

    /// <summary>
    /// Copies one submesh triangle by triangle, and uses indexMap so a source vertex shared by
    /// several triangles is stored once per batch; firstIndex is the submesh's offset into
    /// m_Indices.
    /// </summary>
    public void Add(Mesh mesh, int firstIndex, SubMesh subMesh, Matrix4x4 matrix, List<SceneMeshBatch> batches)
    {
        var indexMap = new Dictionary<uint, ushort>();
        // Textures that carry the loader flag keep V as stored, while all others get 1 - v below.
        var flipV = material.Texture?.HasPublicFlags(Nucleus.Common.Graphics.PublicTextureFlags.TextureFromLoader) ?? false;

        for (var i = 0; i + 2 < subMesh.indexCount; i += 3)
        {
            // Before each triangle, checks whether three new vertices could exceed
            // ushort.MaxValue; with 65533 vertices stored, 65533 + 3 = 65536 > 65535, so the batch
            // is flushed first. indexMap must be cleared afterwards, because its cached indices
            // point into the flushed arrays.
            if (positions.Count / 3 + 3 > ushort.MaxValue)
            {
                Flush(batches);
                indexMap.Clear();
            }

            for (var vertexOffset = 0; vertexOffset < 3; vertexOffset++)
            {
                // Submesh indices are relative to baseVertex, so it is added to reach the vertex
                // in the shared arrays.
                var source = mesh.m_Indices[firstIndex + i + vertexOffset] + subMesh.baseVertex;
                if (!indexMap.TryGetValue(source, out var index))
                {
                    index = AddVertex(mesh, (int)source, matrix, flipV);
                    indexMap[source] = index;
                }

                indices.Add(index);
            }
        }
    }

    /// <summary>
    /// Uploads the gathered arrays as one Raylib mesh, appends it as a batch and resets. An empty
    /// builder only resets, so extra calls add nothing.
    /// </summary>
    public void Flush(List<SceneMeshBatch> batches)
    {
        var vertexCount = positions.Count / 3;
        if (vertexCount == 0 || indices.Count == 0)
        {
            Clear();
            return;
        }

        var mesh = new Raylib_cs.Mesh((int)vertexCount, indices.Count / 3);
        mesh.AllocVertices();
        mesh.AllocTexCoords();
        mesh.AllocColors();
        mesh.AllocIndices();

        CollectionsMarshal.AsSpan(positions).CopyTo(mesh.VerticesAs<float>());
        CollectionsMarshal.AsSpan(uvs).CopyTo(mesh.TexCoordsAs<float>());
        CollectionsMarshal.AsSpan(colors).CopyTo(mesh.ColorsAs<byte>());
        CollectionsMarshal.AsSpan(indices).CopyTo(mesh.IndicesAs<ushort>());
        // The false argument uploads static rather than dynamic buffers, since batches are never
        // rewritten after this.
        Raylib_cs.Raylib.UploadMesh(ref mesh, false);

        batches.Add(new SceneMeshBatch
        {
            Center = total / vertexCount,
            Material = material,
            Mesh = mesh,
        });
        Clear();
    }

    private ushort AddVertex(Mesh mesh, int source, Matrix4x4 matrix, bool flipV)
    {
        // Stride comes from the array length; for example, 12 floats for 3 vertices gives a stride
        // of 4, and only the first three components are read as the position.
        var vertexStride = mesh.m_Vertices.Length / mesh.m_VertexCount;
        var position = Vector3.Transform(new Vector3(
            mesh.m_Vertices[source * vertexStride],
            mesh.m_Vertices[source * vertexStride + 1],
            mesh.m_Vertices[source * vertexStride + 2]), matrix);
        // Negating Z turns Unity's left-handed space into the right-handed space the camera in
        // RenderMeshes uses, which flips its eye and vectors the same way.
        position.Z = -position.Z;
        positions.Add(position.X);
        positions.Add(position.Y);
        positions.Add(position.Z);
        total += position;

        var u = 0f;
        var v = 0f;
        // Vertices without UV data get (0, 0) with no scale or offset, which the flip below turns
        // into (0, 1).
        if (mesh.m_UV0 != null && mesh.m_UV0.Length >= (source + 1) * 2)
        {
            u = mesh.m_UV0[source * 2] * material.TextureScale.X + material.TextureOffset.X;
            v = mesh.m_UV0[source * 2 + 1] * material.TextureScale.Y + material.TextureOffset.Y;
        }
        uvs.Add(u);
        uvs.Add(flipV ? v : 1f - v);

        // A vertex with no color data is white. Vertex alpha is always dropped, so only the
        // material color sets alpha.
        var color = new Vector4(1, 1, 1, 1);
        if (mesh.m_Colors != null && mesh.m_Colors.Length >= (source + 1) * 4)
        {
            color = new Vector4(
                mesh.m_Colors[source * 4],
                mesh.m_Colors[source * 4 + 1],
                mesh.m_Colors[source * 4 + 2],
                1);
        }
        // Multiplies by the material tint one component at a time, then clamps each to 0..1 and
        // scales to a byte; 0.5 becomes 127 because the cast truncates 127.5.
        color *= material.Color;
        colors.Add((byte)(Math.Clamp(color.X, 0, 1) * 255));
        colors.Add((byte)(Math.Clamp(color.Y, 0, 1) * 255));
        colors.Add((byte)(Math.Clamp(color.Z, 0, 1) * 255));
        colors.Add((byte)(Math.Clamp(color.W, 0, 1) * 255));

        // Index of the vertex just added; the check in Add keeps it within ushort range.
        return (ushort)(positions.Count / 3 - 1);
    }

    private void Clear()
    {
        colors.Clear();
        indices.Clear();
        positions.Clear();
        uvs.Clear();
        total = default;
    }
}

/// <summary>
/// One uploaded GPU mesh and its material. Center is the vertex average in flipped-Z space, so it
/// compares directly with the flipped eye in RenderMeshes.
/// </summary>
internal sealed class SceneMeshBatch
{
    public Vector3 Center;
    public SceneMeshMaterial Material;
    public Raylib_cs.Mesh Mesh;
}

public abstract class UnitySimScene
{
    private readonly List<SceneMeshBatch> meshBatches = [];
    /// <summary>
    /// Default material created on first draw and shared by every batch. DrawMeshBatch overwrites
    /// its texture slot, so meshWhiteTexture keeps the original for restoring before unload.
    /// </summary>
    private Raylib_cs.Material? meshDrawMaterial;
    private Raylib_cs.Texture2D meshWhiteTexture;
    /// <summary>
    /// Keyed by material path ID so each Unity material converts once. That same instance then keys
    /// the builders, so renderers sharing a material merge into one batch.
    /// </summary>
    private readonly Dictionary<long, SceneMeshMaterial> meshMaterials = [];
    /// <summary>
    /// For each mesh path ID, the offset of each submesh's first index in m_Indices.
    /// </summary>
    private readonly Dictionary<long, int[]> subMeshStarts = [];
    protected SceneObject? root;
    protected readonly List<SceneObject> allObjects = [];
    protected readonly List<SceneRenderer> sortedRenderers = [];
    protected readonly List<SceneAnimator> animators = [];
    protected readonly List<SceneParticleSystem> particleSystems = [];
    protected readonly Dictionary<(string, long), ITexture> textureCache = [];
    /// <summary>
    /// Lets ImportGameObject return an object already imported instead of creating a duplicate.
    /// </summary>
    protected readonly Dictionary<long, SceneObject> pathIdToObject = [];
    public bool RenderSpriteMeshes { get; protected set; }

    /// <summary>
    /// One builder per material is shared across all roots, so meshes from different roots with the
    /// same material merge. The final Flush emits each builder's remainder.
    /// </summary>
    protected void BuildMeshes(params SceneObject?[] roots)
    {
        var builders = new Dictionary<SceneMeshMaterial, SceneMeshBatchBuilder>();
        foreach (var root in roots)
            if (root != null)
                AddMeshes(root, builders);
        foreach (var builder in builders.Values)
            builder.Flush(this.meshBatches);
    }

    /// <summary>
    /// Reads only _Color, _Mode and _MainTex. A _Mode of 2 or more marks the material transparent,
    /// and a main texture is clamped and carries its offset and scale into the UVs.
    /// </summary>
    protected virtual SceneMeshMaterial CreateMeshMaterial(Material material)
    {
        var result = new SceneMeshMaterial();
        var unityProperties = material.m_SavedProperties;

        foreach (var (name, color) in unityProperties.m_Colors)
        {
            if (name == "_Color")
                result.Color = new Vector4(color.R, color.G, color.B, color.A);
        }
        foreach (var (name, value) in unityProperties.m_Floats)
        {
            if (name == "_Mode" && value >= 2)
                result.Transparent = true;
        }
        foreach (var (name, texEnv) in unityProperties.m_TexEnvs)
        {
            if (name != "_MainTex" || !texEnv.m_Texture.TryGet(out var unityTexture))
                continue;
            if (unityTexture is not Texture2D unityTexture2D)
                continue;
            result.Texture = LoadTexture(unityTexture2D);
            result.Texture.SetWrap(Nucleus.Common.Graphics.TextureWrap.Clamp);
            result.TextureOffset = new Vector2(texEnv.m_Offset.X, texEnv.m_Offset.Y);
            result.TextureScale = new Vector2(texEnv.m_Scale.X, texEnv.m_Scale.Y);
        }

        return result;
    }

    /// <summary>
    /// fieldOfView is the vertical angle in degrees, and aspect is width over height.
    /// </summary>
    protected unsafe void RenderMeshes(Vector3 cameraPosition, Quaternion cameraRotation, float fieldOfView, float aspect, float near, float far)
    {
        if (meshBatches.Count == 0)
            return;

        if (meshDrawMaterial == null)
        {
            var material = Raylib_cs.Raylib.LoadMaterialDefault();
            meshWhiteTexture = (*material.Maps).Texture;
            meshDrawMaterial = material;
        }
        var drawMaterial = meshDrawMaterial.Value;

        // Camera basis comes from rotating unit Z (forward) and unit Y (up). Each is then
        // Z-negated to match the flipped vertices.
        var forward = Vector3.Transform(Vector3.UnitZ, cameraRotation);
        var upVector = Vector3.Transform(Vector3.UnitY, cameraRotation);
        var eye = cameraPosition with { Z = -cameraPosition.Z };
        var center = eye + (forward with { Z = -forward.Z });
        upVector.Z = -upVector.Z;
        // Flushes pending draws first so they render with the matrices that were active before
        // this method changed them.
        Raylib_cs.Rlgl.DrawRenderBatchActive();
        var previousModelview = Raylib_cs.Rlgl.GetMatrixModelview();

        Raylib_cs.Rlgl.MatrixMode(Raylib_cs.MatrixMode.Projection);
        Raylib_cs.Rlgl.PushMatrix();
        Raylib_cs.Rlgl.LoadIdentity();
        // Half-height of the near plane; with near 0.3 and fov 60, top = 0.3 * tan(30°) ≈ 0.173,
        // and an aspect of 16/9 gives a half-width of ≈ 0.308.
        var top = near * Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
        Raylib_cs.Rlgl.Frustum(-top * aspect, top * aspect, -top, top, near, far);
        Raylib_cs.Rlgl.MatrixMode(Raylib_cs.MatrixMode.ModelView);
        Raylib_cs.Rlgl.LoadIdentity();
        Raylib_cs.Rlgl.MultMatrixf(Raylib_cs.Raymath.MatrixLookAt(eye, center, upVector));
        Raylib_cs.Rlgl.EnableDepthTest();
        Raylib_cs.Rlgl.EnableDepthMask();
        Raylib_cs.Rlgl.DisableBackfaceCulling();

        // Opaque batches draw first with depth writes on, so later transparent batches are hidden
        // behind them.
        foreach (var batch in meshBatches)
        {
            if (!batch.Material.Transparent)
                DrawMeshBatch(batch, drawMaterial);
        }

        // Transparent batches keep depth testing but stop writing depth, and draw far to near by
        // squared distance from center to eye so blending stacks correctly.
        Raylib_cs.Rlgl.DisableDepthMask();
        foreach (var batch in meshBatches.Where(batch => batch.Material.Transparent).OrderByDescending(batch => Vector3.DistanceSquared(batch.Center, eye)))
            DrawMeshBatch(batch, drawMaterial);

        // Flushes again so the queued mesh draws use this camera before the projection and
        // modelview matrices are restored.
        Raylib_cs.Rlgl.DrawRenderBatchActive();
        Raylib_cs.Rlgl.EnableDepthMask();
        Raylib_cs.Rlgl.DisableDepthTest();
        Raylib_cs.Rlgl.MatrixMode(Raylib_cs.MatrixMode.Projection);
        Raylib_cs.Rlgl.PopMatrix();
        Raylib_cs.Rlgl.MatrixMode(Raylib_cs.MatrixMode.ModelView);
        Raylib_cs.Rlgl.SetMatrixModelView(previousModelview);
    }

    /// <summary>
    /// Puts the original default texture back into the material slot before unloading it, so the
    /// material no longer refers to a scene texture that DrawMeshBatch placed there.
    /// </summary>
    protected unsafe void UnloadMeshes()
    {
        foreach (var batch in meshBatches)
        {
            var mesh = batch.Mesh;
            Raylib_cs.Raylib.UnloadMesh(mesh);
        }
        meshBatches.Clear();

        if (meshDrawMaterial is { } material)
        {
            (*material.Maps).Texture = meshWhiteTexture;
            Raylib_cs.Raylib.UnloadMaterial(material);
            meshDrawMaterial = null;
        }
    }
    private void AddMeshes(SceneObject obj, Dictionary<SceneMeshMaterial, SceneMeshBatchBuilder> builders)
    {
        // An inactive object skips its whole subtree, since children are only reached through this
        // recursion.
        if (!obj.Active)
            return;
        foreach (var renderer in obj.GetComponents<SceneMeshRenderer>())
            AddMesh(renderer, builders);
        foreach (var child in obj.Transform.Children)
            AddMeshes(child.Object, builders);
    }

    private void AddMesh(SceneMeshRenderer renderer, Dictionary<SceneMeshMaterial, SceneMeshBatchBuilder> builders)
    {
        var unityRenderer = renderer.UnityMeshRenderer;
        if (!unityRenderer.m_Enabled || renderer.UnityMeshFilter == null ||
            !renderer.UnityMeshFilter.m_Mesh.TryGet(out var mesh))
            return;
        // ProcessData runs once per mesh path ID, when its offsets are first computed; index
        // counts 6, 12 and 3 give starts 0, 6 and 18.
        if (!subMeshStarts.TryGetValue(mesh.m_PathID, out var starts))
        {
            mesh.ProcessData();
            starts = new int[mesh.m_SubMeshes.Count];
            for (var i = 1; i < starts.Length; i++)
                starts[i] = starts[i - 1] + (int)mesh.m_SubMeshes[i - 1].indexCount;
            subMeshStarts[mesh.m_PathID] = starts;
        }
        if (mesh.m_VertexCount == 0)
            return;
        // Static-batched renderers use the identity matrix, taking vertices as stored, and their
        // submeshes begin at m_StaticBatchInfo.firstSubMesh.
        var batched = renderer.StaticBatched;
        var matrix = batched ? Matrix4x4.Identity : renderer.Transform.GetWorldMatrix();
        var firstSubMesh = batched ? unityRenderer.m_StaticBatchInfo.firstSubMesh : 0;
        // Material i pairs with submesh firstSubMesh + i. Materials beyond the last submesh end
        // the loop, and materials that fail to resolve are skipped.
        for (var materialIndex = 0; materialIndex < unityRenderer.m_Materials.Count; materialIndex++)
        {
            var subMeshIndex = firstSubMesh + materialIndex;
            if (subMeshIndex >= mesh.m_SubMeshes.Count)
                break;
            if (!unityRenderer.m_Materials[materialIndex].TryGet(out var material))
                continue;
            if (!meshMaterials.TryGetValue(material.m_PathID, out var meshMaterial))
                meshMaterials[material.m_PathID] = meshMaterial = CreateMeshMaterial(material);
            if (meshMaterial.Hidden)
                continue;
            if (!builders.TryGetValue(meshMaterial, out var builder))
                builders[meshMaterial] = builder = new SceneMeshBatchBuilder(meshMaterial);
            builder.Add(mesh, starts[subMeshIndex], mesh.m_SubMeshes[subMeshIndex], matrix, meshBatches);
        }
    }

    /// <summary>
    /// Wraps the ITexture handle in a Raylib Texture2D borrowing the default texture's format. It
    /// sets the map color to white so only vertex colors, already tinted by the material, color the
    /// mesh.
    /// </summary>
    private unsafe void DrawMeshBatch(SceneMeshBatch batch, Raylib_cs.Material drawMaterial)
    {
        var texture = batch.Material.Texture;
        (*drawMaterial.Maps).Texture = texture == null
            ? meshWhiteTexture
            : new Raylib_cs.Texture2D
            {
                Id = texture.GetTextureHandle(),
                Width = texture.GetWidth(),
                Height = texture.GetHeight(),
                Mipmaps = 1,
                Format = meshWhiteTexture.Format,
            };
        (*drawMaterial.Maps).Color = new Nucleus.Common.Types.Color(255, 255, 255, 255);
        Raylib_cs.Raylib.DrawMesh(batch.Mesh, drawMaterial, Matrix4x4.Identity);
    }

    /// <summary>
    /// Animators are evaluated before particle systems on every call.
    /// </summary>
    protected void RunThinkFuncs(double dt)
    {
        foreach (var animator in animators)
            animator.Evaluate((float)dt);
        foreach (var particleSystem in particleSystems)
            particleSystem.Simulate((float)dt);
    }

    /// <summary>
    /// Adds an object's animators and particle systems to the per-frame lists; it does not touch
    /// pathIdToObject.
    /// </summary>
    internal void RegisterObject(SceneObject obj)
    {
        allObjects.Add(obj);
        foreach (var animator in obj.GetComponents<SceneAnimator>())
            animators.Add(animator);
        foreach (var particleSystem in obj.GetComponents<SceneParticleSystem>())
            particleSystems.Add(particleSystem);
    }
    
    internal void DestroyObject(SceneObject obj)
    {
        // Children are destroyed first, iterating backwards so the loop stays valid if detaching a
        // child removes it from this list.
        for (var i = obj.Transform.Children.Count - 1; i >= 0; i--)
            DestroyObject(obj.Transform.Children[i].Object);

        allObjects.Remove(obj);
        foreach (var animator in obj.GetComponents<SceneAnimator>())
            animators.Remove(animator);
        foreach (var particleSystem in obj.GetComponents<SceneParticleSystem>())
            particleSystems.Remove(particleSystem);

        obj.Transform.SetParent(null);
        obj.Active = false;
    }
    
    /// <summary>
    /// Hook handed to the particle converter; the default reports that nothing could be loaded.
    /// </summary>
    protected virtual bool LoadMissingFile(string fileName) => false;
    /// <summary>
    /// Hook for script components; a null result means the MonoBehaviour is ignored.
    /// </summary>
    protected virtual SceneComponent? CreateBehaviour(MonoBehaviour behaviour, string className) => null;
    
    public SceneObject? FindImportedObject(long pathID) => pathIdToObject.GetValueOrDefault(pathID);
    
    protected internal ITexture LoadTexture(Texture2D texture2D)
    {
        // Textures convert once per file name and path ID and are shared after that.
        var key = (texture2D.assetsFile.fileName, texture2D.m_PathID);
        if (textureCache.TryGetValue(key, out var level))
            return level;
        textureCache[key] = level = UnityAssetUtils.ConvertTexture(Nucleus.EngineCore.Level, texture2D);
        return level;
    }

    /// <summary>
    /// Registers the object in pathIdToObject before reading its components and children, so a path
    /// ID seen again returns the existing object, which keeps its first parent.
    /// </summary>
    protected SceneObject? ImportGameObject(GameObject? unityGO, SceneTransform? parent = null)
    {
        if (unityGO == null)
            return null;
        if (pathIdToObject.TryGetValue(unityGO.m_PathID, out var existingObject))
            return existingObject;

        var obj = new SceneObject
        {
            Name = unityGO.m_Name ?? "",
            Active = unityGO.m_IsActive,
            Scene = this
        };
        allObjects.Add(obj);
        pathIdToObject[unityGO.m_PathID] = obj;

        // The transform is read before parenting, so SetParent receives the locally stored values.
        var unityTransform = unityGO.GetFirstComponent<AssetStudio.Transform>();
        if (unityTransform != null)
            obj.Transform.ReadFrom(unityTransform);
        if (parent != null)
            obj.Transform.SetParent(parent);

        foreach (var comp in unityGO.Components)
        {
            switch (comp)
            {
                case SpriteRenderer unitySpriteRenderer:
                    obj.AddComponent(new SceneSpriteRenderer(unitySpriteRenderer));
                    break;
                case Animator unityAnimator:
                    obj.AddComponent(new SceneAnimator { UnityAnimator = unityAnimator });
                    break;
                case AssetStudio.MeshRenderer meshRenderer:
                    obj.AddComponent(new SceneMeshRenderer(meshRenderer, unityGO.GetFirstComponent<AssetStudio.MeshFilter>()));
                    break;
                case ParticleSystem particleSystem:
                    // Converts the system with this scene's texture and missing-file hooks, and
                    // registers it directly so RunThinkFuncs simulates it.
                    particleSystems.Add(obj.AddComponent(new SceneParticleSystem(UnityParticleConverter.ConvertSystem(unityGO, LoadTexture, LoadMissingFile), unityGO.GetFirstComponent<ParticleSystemRenderer>())));
                    break;
                case AssetStudio.MonoBehaviour unityMonoBehaviour:
                {
                    // A MonoBehaviour whose script reference fails to resolve adds no component.
                    if (unityMonoBehaviour.m_Script.TryGet(out var script))
                    {
                        var createdBehaviour = CreateBehaviour(unityMonoBehaviour, script.m_ClassName);
                        if (createdBehaviour != null)
                            obj.AddComponent(createdBehaviour);
                    }
                    break;
                }
            }
        }

        if (unityTransform != null)
        {
            // import child objects
            var childGOs = unityTransform.GetChildren();
            foreach (var childTransform in childGOs)
            {
                var childGO = childTransform.GetGameObject();
                if (childGO != null)
                    ImportGameObject(childGO, obj.Transform);
            }
        }

        return obj;
    }

    /// <summary>
    /// Gathers renderers only from objects that are active along their whole parent chain, so it
    /// must be rerun after activation changes.
    /// </summary>
    protected void BuildRenderOrder()
    {
        sortedRenderers.Clear();
        foreach(var obj in allObjects)
        {
            if (!IsActiveInHierarchy(obj))
                continue;
            
            for (var i = 0; i < obj.Components.Count; i++)
            {
                if (obj.Components[i] is SceneRenderer renderer)
                    sortedRenderers.Add(renderer);
            }
        }

        // Ascending by layer ID, then by sorting order, then farther Z first; at equal layer and
        // order, z 5 comes before z 2.
        sortedRenderers.Sort((a, b) => {
            // Sort layer ID
            var layer = a.SortingLayerID.CompareTo(b.SortingLayerID);
            if (layer != 0) return layer;
            // int: sorting order
            layer = a.SortingOrder.CompareTo(b.SortingOrder);
            if (layer != 0) return layer;
            // float: z position, descending
            a.Transform.GetWorldPosition(out _, out _, out float az);
            b.Transform.GetWorldPosition(out _, out _, out float bz);
            return bz.CompareTo(az);
        });
    }

    /// <summary>
    /// A null object counts as active, as does any chain with no inactive link.
    /// </summary>
    public static bool IsActiveInHierarchy(SceneObject? obj)
    {
        for (var i = obj; i != null; i = i.Transform.Parent?.Object)
        {
            if (!i.Active)
                return false;
        }
        return true;
    }
}

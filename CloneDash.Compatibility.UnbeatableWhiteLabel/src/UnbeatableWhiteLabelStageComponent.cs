/*
 * Imports the other game's stage characters, background and note templates, then draws and
 * animates them. Load pulls named root objects from the stage scene and the note asset file, wakes
 * each imported tree, registers its animators and builds meshes for the background roots only.
 * Each frame, Think advances the scene by the conductor's time delta, PreRenderBackground draws
 * the meshes through a perspective camera, and Render draws a sprite tree back to front. Load must
 * run before Instantiate or Render can find anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using AssetStudio;
using CloneDash.Common.Game;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using Material = AssetStudio.Material;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelStageComponent(
    UnbeatableWhiteLabelCameraRig camera, 
    Conductor conductor) : UnitySimScene, IDisposable, IRhythmGameBackgroundPreRenderer, IRhythmGameComponent, IRhythmGameThinker
{
    private const float FAR_PLANE = 5000f;
    
    private const float FIELD_OF_VIEW = 60f;
    
    private const float NEAR_PLANE = 0.3f;
    
    private const string NOTE_ASSETS = "sharedassets2.assets";
    
    private const float REFERENCE_ASPECT = 1.778f;
    
    private static readonly string[] BackgroundRoots = ["Clouds", "Skybox", "TrainStation"];
    
    private static readonly string[] NotePrefabs =
    [
        "Default Note",
        "Dodge Note",
        "Double Note",
        "Freestyle Note",
        "Hold Note",
        "Spam Note"
    ];

    private static readonly string[] TransparentMaterials = 
    [
        "CelVertexShaderTransparent",
        "PuffyClouds",
        "TransparentWindow"
    ];
    
    private const string STAGE_SCENE = "level4";
    
    public SceneObject Assist { get; private set; } = null!;
    
    public SceneObject Clef { get; private set; } = null!;
    
    public SceneObject LeftGuide { get; private set; } = null!;
    
    public SceneObject Master { get; private set; } = null!;

    public SceneObject Player { get; private set; } = null!;
    
    public SceneObject RightGuide { get; private set; } = null!;
    
    public SceneObject Treble { get; private set; } = null!;

    private UnbeatableWhiteLabelCameraRig camera = camera;
    
    private Conductor conductor = conductor;

    private readonly Dictionary<string, SceneObject> prefabs = [];

    private double lastTime = double.NaN;

    public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.PRE_RENDER;

    /// <summary>
    /// Depth-first, pre-order search that returns the first object with an exact name match, or
    /// null for a null root.
    /// </summary>
    public static SceneObject? Find(SceneObject? root, string name)
    {
        if (root == null) return null;
        if (root.Name == name) return root;
        foreach (var child in root.Transform.Children)
        {
            var obj = Find(child.Object, name);
            if (obj != null) return obj;
        }
        return null;
    }

    /// <summary>
    /// Releases the meshes that Load built.
    /// </summary>
    public new void Dispose()
    {
        UnloadMeshes();
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Returns an active clone of an imported note template, or null for a name that is not in
    /// NotePrefabs or whose template was not found.
    /// </summary>
    public SceneObject? Instantiate(string prefab)
    {
        if (!prefabs.TryGetValue(prefab, out var x)) return null;
        var obj = SceneObject.Instantiate(x);
        obj.Active = true;
        return obj;
    }

    public void Load()
    {
        RenderSpriteMeshes = true;
        
        Assist = ImportStageObject("Rhythm Assist");
        Clef = ImportStageObject("Clef");
        LeftGuide = ImportStageObject("Left Guide");
        Master = ImportStageObject("Rhythm Master");
        Player = ImportStageObject("Rhythm Player");
        RightGuide = ImportStageObject("Right Guide");
        Treble = ImportStageObject("Treble");

        foreach (var prefab in NotePrefabs)
        {
            // Templates that cannot be found are skipped, so Instantiate later returns null for
            // them.
            var root = ImportGameObject(UnbeatableWhiteLabelCompatibility.FindRootGameObject(NOTE_ASSETS, prefab));
            if (root == null) continue;
            prefabs[prefab] = root;
        }
        
        // Only the background roots get meshes; the character objects stay in the properties above
        // for callers.
        BuildMeshes([
            ..BackgroundRoots.Select(ImportStageObject)
        ]);
    }

    public void PreRenderBackground(Nucleus.Types.FrameState frameState)
    {
        var aspect = frameState.WindowWidth / frameState.WindowHeight;
        var fov = FIELD_OF_VIEW;
        // Keeps the horizontal view of a 60° shot at the reference aspect. For aspect 4:3, tan 30°
        // × 1.778 ≈ 1.027, and 1.027 / 1.333 ≈ 0.770. Its arctangent is about 37.6°, which doubles
        // to a vertical field of view of about 75°. At aspect 1.7 or wider, the field of view
        // stays at 60°.
        if (aspect < 1.7f)
            fov = MathF.Atan(MathF.Tan(MathF.Atan(MathF.Tan(30f / 180f * MathF.PI) * REFERENCE_ASPECT)) / aspect) * 360f / MathF.PI;
        
        RenderMeshes(
            new Vector3(camera.X, camera.Y, -camera.Distance),
            Quaternion.Identity,
            fov,
            aspect,
            NEAR_PLANE, FAR_PLANE);
    }

    public void Render(SceneObject? root)
    {
        if (root == null || !IsActiveInHierarchy(root)) return;
        var renderers = new List<(float, SceneSpriteRenderer)>();
        CollectRenderers(root, renderers);
        // Sorts by descending world z, so the objects farthest from a camera at negative z are
        // drawn first.
        renderers.Sort((a, b) => b.Item1.CompareTo(a.Item1));
        foreach (var (_, renderer) in renderers)
            renderer.Render(this);
    }

    public void Reset()
    {
        // Makes the next Think step use a zero delta.
        lastTime = double.NaN;
    }

    public void Think(Nucleus.Types.FrameState frameState)
    {
        var time = conductor.Time;
        // The first step after construction or Reset advances by 0. A backward jump in song time
        // is clamped to 0, so animations never rewind.
        var delta = double.IsNaN(lastTime) ? 0 : Math.Max(0, time - lastTime);
        lastTime = time;
        RunThinkFuncs(delta);
    }

    protected override SceneMeshMaterial CreateMeshMaterial(Material material)
    {
        var m = base.CreateMeshMaterial(material);
        // Any material whose name contains "SDF" is hidden; transparency needs an exact name
        // match.
        m.Hidden = material.m_Name.Contains("SDF");
        m.Transparent = TransparentMaterials.Contains(material.m_Name);
        foreach (var (k, v) in material.m_SavedProperties.m_Floats)
        {
            switch (k)
            {
                case "_OpacityMultiplier":
                    // Scales the material's alpha by the stored multiplier.
                    m.Color.W *= v;
                    break;
            }
        }
        return m;
    }

    private static void CollectRenderers(SceneObject obj, List<(float, SceneSpriteRenderer)> renderers)
    {
        // An inactive object hides its whole subtree.
        if (!obj.Active) return;
        
        // Every renderer on one object shares that object's world z as its sort key.
        obj.Transform.GetWorldPosition(out _, out _, out var z);
        foreach (var renderer in obj.GetComponents<SceneSpriteRenderer>())
            renderers.Add((z, renderer));
        
        foreach (var child in obj.Transform.Children)
            CollectRenderers(child.Object, renderers);
    }
    
    /// <summary>
    /// Recursively wakes the tree and adds each SceneAnimator to the inherited animators
    /// collection.
    /// </summary>
    private void Activate(SceneObject obj)
    {
        obj.Awake();
        foreach (var animator in obj.GetComponents<SceneAnimator>()) 
            animators.Add(animator);
        foreach (var child in obj.Transform.Children) 
            Activate(child.Object);
    }
    
    private SceneObject? ImportStageObject(string name)
    {
        var root = ImportGameObject(UnbeatableWhiteLabelCompatibility.FindRootGameObject(STAGE_SCENE, name));
        if (root != null) Activate(root);
        return root;
    }
}

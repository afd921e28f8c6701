/*
 * Owns the Muse Dash scene instances for a chart and tracks which one is active. Each scene is
 * stored in a list and told its position there through SetSceneArrayIndex. It is also stored in a
 * lookup keyed by a hash of its unique ID, which lets AddOrGetScene avoid creating a scene twice.
 * SetScene deactivates the old scene, activates the new one, mirrors it into the content slot and
 * fires SceneChangedGameEvent. Position queries go to the active scene and return a default vector
 * when there is none. Load creates the scenes the chart's scene changes need, then initializes
 * every scene.
 */
using CloneDash.Common;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Common.Scenes;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using Nucleus.Common;
using Nucleus.Entities;
using Nucleus.Enums;
using Nucleus.Types;
using Nucleus.Util;
using System.Diagnostics.CodeAnalysis;

namespace CloneDash.Scenes;

/// <summary>
/// Optional assets for the victory screen: canvases, their behaviours, the like button, and music,
/// click and like/unlike sounds; any of them may be null.
/// </summary>
public record MuseDash1VictoryAssets(
    UnityCanvas? Canvas,
    MuseDash1CanvasBehaviours? Behaviours,
    UnityCanvas? Like,
    MuseDash1LikeButton? LikeButton,
    Nucleus.Common.Audio.IAudioClip? Music,
    Nucleus.Common.Audio.IAudioClip? Click,
    Nucleus.Common.Audio.IAudioClip? LikeSound,
    Nucleus.Common.Audio.IAudioClip? UnlikeSound);

public class MuseDash1ScenesComponent : IRhythmGameComponent
{
    private readonly MD1_GamemodeData data;
    private readonly GameEventManager events;
    private readonly PathwaysComponent pathways;

    private readonly Dictionary<ulong, IMuseDash1SceneInstance> sceneLUT = [];

    private readonly List<IMuseDash1SceneInstance> scenes = [];
    private readonly ContentSlot<IMuseDash1SceneInstance> slot;
    private IMuseDash1SceneInstance? ActiveScene;

    /// <summary>
    /// The scene held by the slot at construction; Reset returns to it.
    /// </summary>
    private IMuseDash1SceneInstance? FirstScene;

    public MuseDash1ScenesComponent(ContentSlot<IMuseDash1SceneInstance> slot,
        MD1_GamemodeData data, GameEventManager events, PathwaysComponent pathways)
    {
        this.slot = slot;
        this.data = data;
        this.events = events;
        this.pathways = pathways;

        // The slot's current scene, which may be null, becomes both the active scene and the first
        // scene.
        var instance = slot.Value;
        if (instance is not null)
            AddScene(instance);

        SetScene(instance);
        FirstScene = instance;
    }

    public IMuseDash1SceneInstance? AddOrGetScene(ISceneDescriptor descriptor)
    {
        if (descriptor is null)
            return default;

        var key = HashingUtils.Hash(descriptor.GetUniqueID().SliceNullTerminatedString());
        // A descriptor whose hashed ID is already known returns the existing instance; if the slot
        // fails to create a scene, null is returned.
        if (sceneLUT.TryGetValue(key, out var instance))
            return instance;

        if (!slot.TryCreate(descriptor, out instance))
            return default;

        AddScene(instance);
        return instance;
    }

    /// <summary>
    /// Adding the same scene twice appends a second list entry and points the lookup at the newer
    /// one.
    /// </summary>
    public void AddScene(IMuseDash1SceneInstance instance)
    {
        scenes.Add(instance);

        var key = HashingUtils.Hash(instance.GetScene().GetUniqueID());
        sceneLUT[key] = instance;

        // This index is the position in scenes that GetActiveSceneIdx and SetScene(int) use.
        instance.SetSceneArrayIndex(scenes.Count - 1);
    }

    public bool BeginPathwayHueShift(PathwayId pathway)
    {
        return HasActiveScene(out var active) && active.BeginPathwayHueShift(pathway);
    }

    public void EndPathwayHueShift()
    {
        if (!HasActiveScene(out var active))
            return;

        active.EndPathwayHueShift();
    }

    public IMuseDash1SceneInstance? GetActiveScene()
    {
        return ActiveScene;
    }

    public int GetActiveSceneIdx()
    {
        return ActiveScene?.GetSceneArrayIndex() ?? -1;
    }

    public IReadOnlyList<IMuseDash1SceneInstance> GetAllScenes()
    {
        return scenes;
    }

    public Vector2F GetCenterPosition()
    {
        return HasActiveScene(out var active) ? active.GetCenterPosition() : default;
    }

    public IMuseDash1SceneInstance? GetFirstScene()
    {
        return FirstScene;
    }

    public Vector2F GetEntityPosition(PathwaySet pathways)
    {
        var weighted = this.pathways.Layout.Clamp(pathways);
        // Returns the center position unless the pathway set clamps to exactly one pathway in the
        // layout.
        return weighted.Count != 1 ? GetCenterPosition() : GetPathwayPosition(pathways.First);
    }

    public Vector2F GetNormalizedPosition(float normalizedY)
    {
        return HasActiveScene(out var active) ? active.GetNormalizedPosition(normalizedY) : default;
    }

    public int GetNumScenes()
    {
        return scenes.Count;
    }

    public Vector2F GetPathwayPosition(PathwayId pathway)
    {
        return HasActiveScene(out var active) ? active.GetPathwayPosition(pathway) : default;
    }

    public Vector2F GetPathwayRenderOffset(PathwayId pathway)
    {
        return HasActiveScene(out var active) ? active.GetPathwayRenderOffset(pathway) : default;
    }

    public bool HasActiveScene([NotNullWhen(true)] out IMuseDash1SceneInstance? scene)
    {
        return (scene = ActiveScene) is not null;
    }

    public bool HasSceneInitialized(ISceneDescriptor descriptor)
    {
        var key = HashingUtils.Hash(descriptor.GetUniqueID());
        return sceneLUT.ContainsKey(key);
    }

    public void Load()
    {
        int prepared = scenes.Count;
        // Scenes for the chart's scene changes are created only when SceneMod reports no active
        // scene.
        if (SceneMod.Instance.GetActive() is null)
            foreach (var scene in data.SceneChanges)
                AddOrGetScene(SceneMod.Instance.GetDescriptorByUID(scene.SceneUID));

        // The scenes added here come after Prepare, so they are prepared now.
        for (int i = prepared; i < scenes.Count; i++)
            scenes[i].Prepare(data);
        foreach (var instance in GetAllScenes())
            instance.Initialize();
    }

    public void Prepare()
    {
        foreach (var instance in GetAllScenes())
            instance.Prepare(data);
    }

    public void Reset()
    {
        SetScene(FirstScene);
    }

    /// <summary>
    /// Null is allowed: the old scene is deactivated, the slot is cleared and the event still
    /// fires. The method always returns true.
    /// </summary>
    public bool SetScene(IMuseDash1SceneInstance? scene)
    {
        ActiveScene?.Deactivate(scene);

        var last = ActiveScene;
        ActiveScene = scene;

        scene?.Activate(last);

        slot.Set(scene);
        events.Fire(new SceneChangedGameEvent(last, scene));

        return true;
    }

    /// <summary>
    ///     Changes scenes by index.
    /// </summary>
    public bool SetScene(int sceneIdx)
    {
        // An index outside scenes makes the list indexer throw.
        return SetScene(scenes[sceneIdx]);
    }

    public void SetScene(ReadOnlySpan<char> scene)
    {
        // An unknown name is ignored, and the active scene stays.
        if (!sceneLUT.TryGetValue(HashingUtils.Hash(scene.SliceNullTerminatedString()), out var instance))
            return;

        SetScene(instance);
    }

    internal void SetEnemyKilledPosition(DashEnemy ent)
    {
        var pos = GetEntityPosition(ent.Pathway);
        // The killed position is the entity's pathway position with Y negated.
        ent.Position = new Vector2F(pos.X, -pos.Y);
    }

    internal void SetEnemyPosition(DashEnemy ent)
    {
        // Places the enemy 2.25 units above the render offset of its primary pathway.
        ent.Position = new Vector2F(0, 2.25f) + GetPathwayRenderOffset(pathways.PrimaryPathway(ent.Pathway));
    }
}

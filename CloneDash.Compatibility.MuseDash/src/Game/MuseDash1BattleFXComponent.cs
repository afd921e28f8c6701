/*
 * Spawns, moves and draws the battle particle effects: hit sparks, bonus pickups, character and
 * elfin skill bursts, sustain press effects, and hearts that follow blood notes. Prepare must run
 * before Load: Prepare loads effect definitions in parallel and decodes their textures, and Load
 * then turns those decoded images into runtime textures and releases the asset files pinned during
 * loading. Event listeners registered in the constructor create one-shot or tagged particle
 * collections, and Think advances the simulation and drags press effects along active sustains.
 * Drawing is split in two: RenderBelowEntities draws hues up to CHARACTER_SORTING_ORDER - 1, and
 * PostRenderEntities moves the hearts and then draws from CHARACTER_SORTING_ORDER up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using AssetStudio;
using CloneDash.Characters;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Elfins;
using CloneDash.Game;
using CloneDash.Game.Entities;
using CloneDash.Game.Logic;
using CloneDash.Scenes;
using CloneDash.Settings;
using Nucleus;
using Nucleus.Common;
using Nucleus.Common.Graphics;
using Nucleus.Common.Images;
using Nucleus.Engine;
using Nucleus.Models.Runtime;
using Nucleus.Particles;
using Nucleus.Types;
using static CloneDash.Compatibility.MuseDash.MuseDash1Compatibility;
namespace CloneDash.Game;
/// <summary>
/// Owns one ParticleSystemManager that every effect in this component lives in, so Reset and Think
/// act on all of them at once.
/// </summary>
public class MuseDash1BattleFXComponent : IRhythmGameComponent, IRhythmGameThinker, IRhythmGameEntityPostRenderer
{
    /// <summary>
    /// The paired road and air constants are the two ends that PathwayY and PressY blend between,
    /// using a pathway's normalized Y.
    /// </summary>
    const float ATTACK_AIR_Y = 1.28f;
    const float ATTACK_ROAD_Y = -1f;
    const float BONUS_AIR_Y = 0.94f;
    const float BONUS_ROAD_Y = -0.94f;
    const int CHARACTER_SORTING_ORDER = 5;
    const float ENEMY_HIT_X = -3.88f;
    const float PRESS_AIR_Y = 1.15f;
    const float SKILL_AIR_Y = 1.25f;
    const float SKILL_ROAD_Y = -0.75f;
    /// <summary>
    /// Maps the active character ID to its skill effect asset. A character with no entry here gets
    /// no skill effect, and skill stays null.
    /// </summary>
    static readonly Dictionary<string, string>   SkillEffects   = new()
    {
        ["char_1_racer"]      = "racer_girl_normal_fx_skill",
        ["char_1_rampage"]    = "rampage_girl_fx_skill",
        ["char_1_thief"]      = "thief_girl_fx_skill",
        ["char_2_joker"]      = "joker_girl_fx_skill",
        ["char_2_zombie"]     = "zombie_girl_fx_skill",
        ["char_5_neko"]       = "neko_girl_fx_skill",
        ["char_7_clear"]      = "clear_girl_fx_skill",
        ["char_9_amiya"]      = "amiya_girl_fx_skill",
        ["char_13_wisadel"]   = "W_fx_skill"
    };
    /// <summary>
    /// An elfin can own several effects. Each one that loads is stored in elfinEffects under its
    /// own asset name, which is the name ElfinSkillGameEvent.Effect is matched against.
    /// </summary>
    static readonly Dictionary<string, string[]> ElfinEffects = new()
    {
        ["elfin_carrot_robot"] = ["elfin_carrot_robot_fx_skill"],
        ["elfin_doctor"] = ["elfin_doctor_fx_skill"],
        ["elfin_egg"] = ["elfin_egg_fx_skill", "elfin_r6_fx_skill"],
        ["elfin_fan_robot"] = ["elfin_fan_robot_fx_skill", "elfin_fan_robot_fx_role_skill"],
    };
    /// <summary>
    /// Flips Y on every rendered collection. Positions built here use Unity's Y direction, which is
    /// why UpdateHeartEffects negates the model's Y.
    /// </summary>
    static readonly Matrix4x4 UnityToWorld = Matrix4x4.CreateScale(1f, -1f, 1f);
    readonly MuseDash1ChartComponent chart;
    readonly Conductor conductor;
    readonly PathwaysComponent pathways;
    readonly MuseDash1ScenesComponent scenes;
    readonly RhythmGameLevel level;
    readonly ISustainManager sustains;
    /// <summary>
    /// Filled only by one Prepare task, so it needs no lock.
    /// </summary>
    readonly Dictionary<string, MuseDash1ParticleEffect> elfinEffects = [];
    /// <summary>
    /// One persistent collection per visible blood note, removed once the note stops qualifying.
    /// </summary>
    readonly Dictionary<DashEnemy, ParticleCollection> hearts = [];
    readonly ParticleSystemManager Particles = new();
    /// <summary>
    /// Material and texture pairs recorded during Prepare, under a lock, and given their runtime
    /// texture in Load.
    /// </summary>
    readonly List<(ParticleMaterial Material, Texture2D Texture)> pendingTextures = [];
    readonly HashSet<SerializedFile> pinnedFiles = [];
    /// <summary>
    /// Decoded images per texture. While one thread is still decoding a texture, its entry holds a
    /// default value that claims it.
    /// </summary>
    readonly Dictionary<Texture2D, Image> preparedImages = [];
    /// <summary>
    /// Slots indexed by pathway index, each holding that pathway's persistent press collection.
    /// </summary>
    readonly ParticleCollection[] presses = new ParticleCollection[16];
    readonly HashSet<DashEnemy> seenHearts = [];
    readonly Dictionary<Texture2D, ITexture> textures = [];
    /// <summary>
    /// These single effects are reassigned on every Prepare. A name that fails to load leaves its
    /// field null, and that effect is then silently skipped.
    /// </summary>
    MuseDash1ParticleEffect? attackCrit;
    MuseDash1ParticleEffect? attackGreat, attackPerfect, heartOnNote, hpPickup;
    MuseDash1ParticleEffect? scorePickup, skill;
    public MuseDash1BattleFXComponent(
        MuseDash1ChartComponent chart,
        Conductor conductor,
        GameEventManager events,
        PathwaysComponent pathways,
        MuseDash1ScenesComponent scenes,
        ISustainManager sustains,
        RhythmGameLevel level
    )
    {
        this.chart = chart;
        this.conductor = conductor;
        this.pathways = pathways;
        this.scenes = scenes;
        this.sustains = sustains;
        this.level = level;
        events.Listen<BonusCollectedGameEvent>(PlayBonusEffect);
        events.Listen<CharacterSkillGameEvent>(PlaySkillEffect);
        events.Listen<ElfinSkillGameEvent>(PlayElfinEffect);
        events.Listen<NoteHitGameEvent>(PlayHitEffects);
        events.Listen<SustainStateChangedGameEvent>(UpdatePressEffect);
    }
    public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.AfterEvents;
    /// <summary>
    /// Materials that share a texture get the same runtime texture, because LoadTexture caches by
    /// Texture2D.
    /// </summary>
    public void Load()
    {
        foreach ((ParticleMaterial material, Texture2D texture) in pendingTextures)
        {
            material.Texture = LoadTexture(texture);
        }
        pendingTextures.Clear();
        // The results of these calls are discarded, so they matter only for what they do inside
        // each scene instance. Both the normal and top press variants are requested for every
        // pathway.
        foreach (IMuseDash1SceneInstance scene in scenes.GetAllScenes())
        {
            for (int i = 0; i < pathways.Layout.Count; i++)
            {
                PathwayId pathway = pathways.Layout.PathwayAt(i);
                scene.GetEnemyHitEffect(EntityVariant.Perfect, pathway);
                scene.GetEnemyHitEffect(EntityVariant.Normal, pathway);
                scene.GetPressEffect(pathway, false);
                scene.GetPressEffect(pathway, true);
            }
        }
        // Dependency files stay pinned from Prepare until every texture above has been created,
        // and only then are they released.
        foreach (SerializedFile file in pinnedFiles)
        {
            StreamingAssets.Release(file);
        }
        pinnedFiles.Clear();
    }
    public void PostRenderEntities(FrameState frameState)
    {
        // Hearts are moved to this frame's model positions before they are drawn.
        UpdateHeartEffects();
        Particles.Render(in UnityToWorld, minHue: CHARACTER_SORTING_ORDER, beginLayer: BeginHueShift, endLayer: scenes.EndPathwayHueShift);
    }
    public void Prepare()
    {
        string? characterID =
            CharacterMod.Instance.GetActive()?.GetID();
        // A null character, or a character ID missing from SkillEffects, yields no skill effect
        // name.
        string? skillEffect = characterID is not null && SkillEffects.TryGetValue(characterID, out string? effectName)
                              ? effectName
                              : null;
        string? elfinID =
            ElfinMod.Instance.GetActive()?.GetID();
        string[] elfinEffectNames =
            elfinID is not null && ElfinEffects.TryGetValue(elfinID, out string[]? names)
            ? names
            : [];
        elfinEffects.Clear();
        // Each task writes a different field or collection. Shared state is touched only inside
        // LoadEffect and PrepareTexture, which take their own locks.
        Parallel.Invoke(
            () => attackCrit = LoadEffect("girl_fx_atk_c"),
            () => attackGreat = LoadEffect("girl_fx_atk_g"),
            () => attackPerfect = LoadEffect("girl_fx_atk_p"),
            () => heartOnNote = LoadEffect("hp_on_note"),
            () => hpPickup = LoadEffect("fx_hp_ground"),
            () => scorePickup = LoadEffect("fx_score_ground"),
            () => skill = skillEffect is null ? null : LoadEffect(skillEffect),
            () =>
            {
                foreach (string name in elfinEffectNames)
                {
                    MuseDash1ParticleEffect? effect = LoadEffect(name);
                    if (effect is not null)
                    {
                        elfinEffects[name] = effect;
                    }
                }
            },
            () =>
            {
                foreach (IMuseDash1SceneInstance scene in scenes.GetAllScenes())
                {
                    scene.PrepareParticleEffects(pathways.Layout);
                }
            }
        );
    }
    public void RenderBelowEntities()
    {
        Particles.Render(in UnityToWorld, maxHue: CHARACTER_SORTING_ORDER - 1, beginLayer: BeginHueShift, endLayer: scenes.EndPathwayHueShift);
    }
    /// <summary>
    /// Clears live particles and the persistent heart and press slots. Loaded effects and textures
    /// are kept.
    /// </summary>
    public void Reset()
    {
        Particles.Clear();
        hearts.Clear();
        Array.Clear(presses);
    }
    public void Think(FrameState frameState)
    {
        // While paused, particles are neither moved nor simulated, so they freeze in place.
        if (level.Paused)
        {
            return;
        }
        UpdatePressPositions();
        Particles.Simulate((float)CommonDependencies.globals.CurTimeDelta);
    }
    /// <summary>
    /// Only collections tagged with a PathwayId take part in the pathway hue shift. Hit and press
    /// effects are tagged this way, but pickups and skills are not.
    /// </summary>
    bool BeginHueShift(ParticleCollection particles) => particles.Tag is PathwayId pathway && scenes.BeginPathwayHueShift(pathway);
    MuseDash1ParticleEffect? LoadEffect(string name)
    {
        // Each call gets its own pinned set, so parallel loads never share an unlocked set. The
        // set is merged into pinnedFiles afterwards, under a lock.
        HashSet<SerializedFile> pinned = [];
        MuseDash1ParticleEffect? effect =
            MuseDash1ParticleEffect.Load(
                StreamingAssets.FindAssetByName<GameObject>(name),
                (material, texture) => PrepareTexture(material, texture),
                fileName => StreamingAssets.LoadDependenciesContaining(name, new HashSet<string> { fileName }, pinned)
            );
        lock (pinnedFiles)
        {
            pinnedFiles.UnionWith(pinned);
        }
        return effect;
    }
    ITexture LoadTexture(Texture2D texture)
    {
        if (!textures.TryGetValue(texture, out ITexture? runtimeTexture))
        {
            // A texture decoded during Prepare is uploaded and dropped from preparedImages. Any
            // other texture is converted directly from the Unity asset.
            textures[texture] = runtimeTexture = preparedImages.Remove(texture, out Image image)
                                                 ? UnityAssetUtils.UploadTexture(image)
                                                 : UnityAssetUtils.ConvertTexture(EngineCore.Level, texture);
        }
        return runtimeTexture;
    }
    void PrepareTexture(ParticleMaterial material, Texture2D texture)
    {
        // The first caller to see a texture claims it and decodes it. Later callers only record
        // their material and return.
        bool wasUnclaimed;
        lock (pendingTextures)
        {
            pendingTextures.Add((material, texture));
            wasUnclaimed = preparedImages.TryAdd(texture, default);
        }
        if (!wasUnclaimed)
        {
            return;
        }
        // Decoding happens outside the lock so parallel loads don't wait on each other. The result
        // replaces the placeholder under the same lock.
        Image image = UnityAssetUtils.ToRaylib(texture);
        lock (pendingTextures)
        {
            preparedImages[texture] = image;
        }
    }
    float PathwayY(PathwayId pathway, float roadY, float airY) => PathwayLayout.LerpY(pathways.Layout[pathway].NormalizedY, roadY, airY);
    ParticleCollection? Play(MuseDash1ParticleEffect? effect, in Matrix4x4 transform)
    {
        // Returns null while the level is seeking, so no effects pile up during a seek. Callers
        // tag the collection only when one was created.
        return effect is null || level.IsSeeking
               ? null
               : Particles.Create(effect.Definition, in transform);
    }
    void PlayBonus(DashEnemy note, PathwayId pathway)
    {
        // HpBonus uses the HP pickup effect, and every other bonus type uses the score pickup.
        MuseDash1ParticleEffect? effect = note.Type == MuseDash1EntityType.HpBonus ? hpPickup : scorePickup;
        if (effect is not null)
        {
            Play(effect, effect.At(PathwayY(pathway, BONUS_ROAD_Y, BONUS_AIR_Y)));
        }
    }
    void PlayBonusEffect(ref BonusCollectedGameEvent ev) => PlayBonus(ev.Note, ev.Pathway);
    void PlayElfinEffect(ref ElfinSkillGameEvent ev)
    {
        // "fx_hp_ground" reuses the HP pickup effect loaded in Prepare. Names that are not loaded
        // are ignored.
        MuseDash1ParticleEffect? effect = ev.Effect == "fx_hp_ground"
            ? hpPickup
            : elfinEffects.GetValueOrDefault(ev.Effect);
        if (effect is null)
        {
            return;
        }
        // A missing coordinate falls back to the effect's own translation. For example, X = 2 with
        // Y null gives At(2, Transform.M42). With neither coordinate set, the authored transform
        // is used unchanged.
        Matrix4x4 transform =
            ev.X is not null || ev.Y is not null
            ? effect.At(ev.X ?? effect.Transform.M41, ev.Y ?? effect.Transform.M42)
            : effect.Transform;
        Play(effect, transform);
    }
    void PlayHitEffects(ref NoteHitGameEvent ev)
    {
        MuseDash1EntityType type = ev.Note.Type;
        // Hitting a bonus note plays its pickup effect instead of an attack spark.
        if (type is MuseDash1EntityType.HpBonus or MuseDash1EntityType.ScoreBonus)
        {
            PlayBonus(ev.Note, ev.Pathway);
            return;
        }
        float y = PathwayY(ev.Pathway, ATTACK_ROAD_Y, ATTACK_AIR_Y);
        // Fever takes precedence: a perfect hit during fever still shows the crit effect.
        MuseDash1ParticleEffect? effect =
            ev.InFever
                ? attackCrit
                : ev.Perfect
                    ? attackPerfect
                    : attackGreat;
        if (effect is not null)
        {
            Play(effect, effect.At(y));
        }
        // Only EnemyAttack notes get the scene's enemy hit effect. It is placed at the fixed
        // ENEMY_HIT_X and at the same height as the attack spark.
        if (ev.Note.Type == MuseDash1EntityType.EnemyAttack && scenes.HasActiveScene(out IMuseDash1SceneInstance? scene) &&
            scene.GetEnemyHitEffect(ev.Note.Variant, ev.Pathway) is { } enemyHitEffect &&
            Play(enemyHitEffect, enemyHitEffect.At(ENEMY_HIT_X, y)) is { } particles)
        {
            particles.Tag = ev.Pathway;
        }
    }
    void PlaySkillEffect(ref CharacterSkillGameEvent ev)
    {
        if (skill is not null)
        {
            Play(skill, skill.At(PathwayY(ev.Pathway, SKILL_ROAD_Y, SKILL_AIR_Y)));
        }
    }
    /// <summary>
    /// Uses the sustain's curve height at the visually offset song time. When that returns null, it
    /// falls back to the pathway's fixed normalized Y.
    /// </summary>
    float PressNormalizedY(SustainBeam sustain, PathwayId pathway) =>
        sustain.GetNormalizedY(conductor.Time - InputSettings.VisualOffset) ?? pathways.Layout[pathway].NormalizedY;
    float PressY(
        IMuseDash1SceneInstance scene,
        float normalizedY,
        MuseDash1ParticleEffect effect,
        bool top
    )
    {
        // The road end comes from the scene's ground-pathway press effect with the same top flag,
        // or from this effect's own Y if the scene has none. The air end is PRESS_AIR_Y.
        return PathwayLayout.LerpY(normalizedY, scene.GetPressEffect(pathways.GroundPathway, top)?.Transform.M42 ?? effect.Transform.M42, PRESS_AIR_Y);
    }
    void UpdateHeartEffects()
    {
        if (heartOnNote is null)
        {
            return;
        }
        // seenHearts is scratch space rebuilt every frame, to find hearts whose notes no longer
        // qualify.
        seenHearts.Clear();
        Span<DashEnemy> copy = chart.EnemyManager.GetLastVisible();
        for (int i = 0; i < copy.Length; i++)
        {
            DashEnemy note = copy[i];
            // Only living blood notes whose visuals have a mounted heart, a mount bone and a heart
            // animation get a heart effect.
            if (!note.Blood || note.Dead)
            {
                continue;
            }
            DashEnemyVisuals? visuals = note.GetActiveVisuals();
            ModelInstance? heart = visuals?.MountedHeart;
            if (heart is null || visuals.MountBone is null || visuals.MountedHeartAnimation is null)
            {
                continue;
            }
            Matrix4x4 transform = heartOnNote.At(heart.Position.X, -heart.Position.Y);
            if (hearts.TryGetValue(note, out ParticleCollection? particles))
            {
                particles.SetControlPoint(0, transform);
            }
            else
            {
                hearts[note] = particles = Particles.Create(heartOnNote.Definition, in transform);
                // Kept alive until this method removes it, rather than released when its particles
                // finish.
                particles.ReleaseWhenFinished = false;
            }
            seenHearts.Add(note);
        }
        // Removes hearts for notes that were not visible and qualifying this frame.
        foreach ((DashEnemy note, ParticleCollection particles) in hearts)
        {
            if (seenHearts.Contains(note))
            {
                continue;
            }
            Particles.Remove(particles);
            hearts.Remove(note);
        }
    }
    void UpdatePressEffect(ref SustainStateChangedGameEvent ev)
    {
        if (!scenes.HasActiveScene(out IMuseDash1SceneInstance? scene))
        {
            return;
        }
        // A ref to the pathway's slot, so the assignments below replace the stored collection.
        ref ParticleCollection? press = ref presses[(int)ev.Pathway.Index];
        if (ev.IsSustainingNow)
        {
            MuseDash1ParticleEffect? effect = scene.GetPressEffect(ev.Pathway, false);
            if (effect is null)
            {
                return;
            }
            Matrix4x4 transform = effect.At(PressY(scene, PressNormalizedY(ev.Sustain, ev.Pathway), effect, false));
            // The existing collection is reused only when the scene's press effect is unchanged.
            // Otherwise the old one is removed and a persistent, pathway-tagged one replaces it.
            if (press?.Definition != effect.Definition)
            {
                if (press is not null)
                {
                    Particles.Remove(press);
                }
                press = Particles.Create(effect.Definition, in transform);
                press.ReleaseWhenFinished = false;
                press.Tag = ev.Pathway;
            }
            else
            {
                press.SetControlPoint(0, transform);
            }
            press.StartEmission();
        }
        else
        {
            // Stopping emission lets existing particles fade out, while the collection stays in
            // its slot for reuse. A sustain that was completed also plays the one-shot top press
            // effect.
            press?.StopEmission();
            if (ev.Completed && scene.GetPressEffect(ev.Pathway, true) is { } effect &&
                Play(effect, effect.At(PressY(scene, PressNormalizedY(ev.Sustain, ev.Pathway), effect, true))) is { } particles)
            {
                particles.Tag = ev.Pathway;
            }
        }
    }
    void UpdatePressPositions()
    {
        if (!scenes.HasActiveScene(out IMuseDash1SceneInstance? scene))
        {
            return;
        }
        for (int i = 0; i < pathways.Layout.Count; i++)
        {
            PathwayId pathway = pathways.Layout.PathwayAt(i);
            SustainBeam? sustain = sustains.GetActiveSustain(pathway);
            MuseDash1ParticleEffect? effect = scene.GetPressEffect(pathway, false);
            ParticleCollection? press = presses[i];
            // Only sustains with a curve are followed. Otherwise the press stays where
            // UpdatePressEffect placed it.
            if (press is not null && sustain?.Curve is not null && effect is not null)
            {
                press.SetControlPoint(0, effect.At(PressY(scene, PressNormalizedY(sustain, pathway), effect, false)));
            }
        }
    }
}

/*
 * Drives an animated fever prompt. Keyframed clips write numbers into an array with one slot per
 * property, and the drawing code reads that array to place textures, a text label and particle
 * bursts. Initialize loads textures and builds burst definitions from a Unity scene hierarchy,
 * Play picks a clip or starts the light overlay, Think advances time, and Render draws. Each
 * Sample rebuilds the array from defaults, applies the main clip and then the light clip, and
 * spawns bursts when a particle flag turns on. A finished start clip hands over to the looping
 * standby clip and keeps the leftover time.
 */
using AssetStudio;
using Nucleus;
using Nucleus.Common.Graphics;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Helper;
using Nucleus.Particles;
using Nucleus.Types;
using System.Numerics;
using Raylib_cs;
using Anchor = Nucleus.Types.Anchor;
using static CloneDash.Compatibility.MuseDash.MuseDash1Compatibility;
using static CloneDash.Compatibility.Unity.UnityAssetUtils;
using static System.Math;
using static System.MemoryExtensions;
using Debug = Nucleus.Debug;
using Math = System.Math;
using CloneDash.Compatibility.Unity;
using Nucleus.Common.Types.Abstractions;
using PS = AssetStudio.ParticleSystem;
using Color = Nucleus.Common.Types.Color;
using Transform = AssetStudio.Transform;

namespace CloneDash.Scenes;

/// <summary>
/// Each instance holds its own timers, values and particle manager, while the clip tables and
/// defaults are static and shared.
/// </summary>
public class MuseDash1FeverTips
{
    private const string FONT = "Teko";
    private const string PANEL = "PnlBattleBloodheir";
    private const string TEXT = "FEVER";
    private static readonly Color ButtonColor = new Color(0, 234, 255);
    private static readonly Color TextColor = new Color(204, 255, 255);
    private static readonly Color Text2Color = new Color(19, 255, 255);
    /// <summary>
    /// Scale between particle units and drawing pixels: LoadBursts divides burst offsets by it, and
    /// the render matrix multiplies by it again with Y negated.
    /// </summary>
    private const float PIXELS_PER_UNIT = 192;
    private const float TEXT_SIZE = 103.175995f;
    private const float INF = float.PositiveInfinity;
    
    /// <summary>
    /// Baseline for every property, declared before the instance field that copies it. Sample
    /// copies it over values before any clip runs, so a property a clip lacks falls back to this
    /// value.
    /// </summary>
    private static readonly float[] Defaults = CreateDefaults();
    /// <summary>
    /// Each clip takes a length in seconds, a loop flag and a list of property curves; in each
    /// keyframe the first number is the time in seconds and the second the value. End sets
    /// ParEndActive to 1 from its first key, so its bursts fire on the Sample that Play runs. Start
    /// raises ParStartActive at 0.0833 s. Light writes only BubbleLightAlpha and is laid over the
    /// main clip. Standby loops.
    /// </summary>
    private static readonly Clip EndClip = new(0.5833333f, false, (Property.BubbleLightAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.4167000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.5833000f, 0.0000000f, INF, 0.0000000f)
        ]),
        (Property.ParEndActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.ParStartActive, [new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.Start2Active, [new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.StartActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.StartAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.2500000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.StartScaleX, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 34.671000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.2500000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.StartScaleY, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 30.305000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.2500000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.Tips2Active, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.Tips2Alpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, INF, 0.0000000f),
            new(0.5833000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TipsActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TipsAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.4167000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.5833000f, 0.0000000f, INF, 0.0000000f)
        ]),
        (Property.TipsFxActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TipsFxAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, INF, -2.0000000f),
            new(0.5833000f, 0.0000000f, -2.0000000f, 0.0000000f)
        ]),
        (Property.TipsFxScaleX, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, INF, 0.5680000f),
            new(0.5833000f, 1.1500000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TipsFxScaleY, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, INF, 0.5640000f),
            new(0.5833000f, 1.1500000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TxtTouch2Active, [new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TxtTouchActive, [new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f)])), LightClip = new(
        0.4000000f,
        false,
        (Property.BubbleLightAlpha, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.2000000f, 1.0000000f, INF, -0.0430000f),
            new(0.2167000f, 0.9993000f, -0.0430000f, -0.2680000f), new(0.2333000f, 0.9948000f, -0.2680000f, -0.7020000f),
            new(0.2500000f, 0.9831000f, -0.7020000f, -1.3480000f), new(0.2667000f, 0.9607000f, -1.3480000f, -2.2030000f),
            new(0.2833000f, 0.9239000f, -2.2030000f, -3.2630000f), new(0.3000000f, 0.8696000f, -3.2630000f, -4.5210000f),
            new(0.3167000f, 0.7942000f, -4.5210000f, -5.9680000f), new(0.3333000f, 0.6947000f, -5.9680000f, -7.5920000f),
            new(0.3500000f, 0.5682000f, -7.5920000f, -9.3810000f), new(0.3667000f, 0.4119000f, -9.3810000f, -11.3190000f),
            new(0.3833000f, 0.2232000f, -11.3190000f, -13.3920000f), new(0.4000000f, 0.0000000f, -13.3920000f, 0.0000000f)
        ])), StandbyClip = new(0.6666667f, true,
        (Property.BubbleLightAlpha, [
            new(0.0000000f, 0.3137000f, 0.0000000f, 0.0000000f), new(0.1667000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.6667000f, 0.3137000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.Tips2Active, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.Tips2Alpha, [
            new(0.0000000f, 0.7059000f, 0.0000000f, 0.0000000f), new(0.1667000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.5000000f, 0.7059000f, 0.0000000f, 0.0000000f), new(0.6667000f, 0.7059000f, INF, 0.0000000f)
        ]),
        (Property.TipsActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TipsAlpha, [
            new(0.0000000f, 0.7059000f, 0.0000000f, 0.0000000f), new(0.1667000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.5000000f, 0.7059000f, 0.0000000f, 0.0000000f), new(0.6667000f, 0.7059000f, INF, 0.0000000f)
        ]),
        (Property.TipsFxActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TipsFxAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.1667000f, 0.7059000f, INF, -1.4120000f),
            new(0.6667000f, 0.0000000f, -1.4120000f, 0.0000000f)
        ]),
        (Property.TipsFxScaleX, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.1667000f, 1.0000000f, INF, 0.5680000f),
            new(0.6667000f, 1.1500000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TipsFxScaleY, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.1667000f, 1.0000000f, INF, 0.5640000f),
            new(0.6667000f, 1.1500000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TxtTouch2Active, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TxtTouch2Alpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.1667000f, 0.3137000f, INF, -0.9410000f),
            new(0.5000000f, 0.0000000f, -0.9410000f, 0.0000000f)
        ]),
        (Property.TxtTouch2ScaleX, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.1667000f, 1.0000000f, INF, 5.4130000f),
            new(0.6667000f, 1.7000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TxtTouchActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TxtTouchAlpha, [
            new(0.0000000f, 0.7255000f, 0.0000000f, 0.0000000f), new(0.1667000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.6667000f, 0.7255000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TxtTouchScaleX, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.1667000f, 1.0500000f, INF, 0.0000000f),
            new(0.5000000f, 1.0000000f, 0.0000000f, 0.0000000f)
        ])), StartClip = new(
        0.5833333f,
        false,
        (Property.BubbleLightAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.4167000f, 0.7059000f, -1.3730000f, -1.3730000f), new(0.5833000f, 0.3137000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.ParStartActive, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, INF, 0.0000000f)
        ]),
        (Property.Start2Active, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.Start2Alpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.2500000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.Start2AnchorX, [
            new(0.0000000f, -274.0000000f, 0.0000000f, 0.0000000f), new(0.2500000f, 371.7000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.Start2RotationZ, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f),
            new(0.2500000f, -100.0000000f, -400.0000000f, 0.0000000f)
        ]),
        (Property.Start2ScaleX, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f),
            new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.Start2ScaleY, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f),
            new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.StartActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.StartAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.2500000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.StartScaleX, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 14.9280000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.2500000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.StartScaleY, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 15.9940000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.2500000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.Tips2Active, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.Tips2Alpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, INF, 0.0000000f),
            new(0.5833000f, 0.0000000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TipsActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TipsAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, 0.0000000f, 0.0000000f),
            new(0.4167000f, 0.7059000f, 0.0000000f, 0.0000000f), new(0.5833000f, 0.7059000f, INF, 0.0000000f)
        ]),
        (Property.TipsFxActive, [new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f)]),
        (Property.TipsFxAlpha, [
            new(0.0000000f, 0.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 0.7059000f, INF, -1.4120000f),
            new(0.5833000f, 0.0000000f, -1.4120000f, 0.0000000f)
        ]),
        (Property.TipsFxScaleX, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, INF, 0.5680000f),
            new(0.5833000f, 1.1500000f, 0.0000000f, 0.0000000f)
        ]),
        (Property.TipsFxScaleY, [
            new(0.0000000f, 1.0000000f, 0.0000000f, 0.0000000f), new(0.0833000f, 1.0000000f, INF, 0.5640000f),
            new(0.5833000f, 1.1500000f, 0.0000000f, 0.0000000f)
        ]));

    /// <summary>
    /// Holds live burst instances: Think simulates them, Render draws them and Reset clears them.
    /// </summary>
    private readonly ParticleSystemManager particles = new();
    /// <summary>
    /// Working copy indexed by Property; Sample rewrites it from Defaults every call, so nothing
    /// carries over between samples.
    /// </summary>
    private readonly float[] values = Defaults.ToArray();
    /// <summary>
    /// Bursts built by Initialize, each a definition plus a translation; while empty, spawning
    /// creates nothing.
    /// </summary>
    private List<(ParticleSystemDefinition? Definition, Matrix4x4 Transform)> endBursts = [], startBursts = [];
    private ITexture? bubbleLight;
    private ITexture? button;
    /// <summary>
    /// Main clip being sampled, or null to show only the defaults plus any running light overlay.
    /// </summary>
    private Clip? clip;
    private float clipTime;
    /// <summary>
    /// True if ParEndActive was on at the previous Sample; used so end bursts spawn only on the
    /// off-to-on edge.
    /// </summary>
    private bool endPlayed;
    /// <summary>
    /// Infinity marks the light clip as idle: adding frame time leaves it infinite, so the overlay
    /// stays off until Play sets this to 0.
    /// </summary>
    private float lightTime = INF;
    private ITexture? start;
    /// <summary>
    /// True if ParStartActive was on at the previous Sample; used so start bursts spawn only on the
    /// off-to-on edge.
    /// </summary>
    private bool startPlayed;

    /// <summary>
    /// Must run before Render can show textures or bursts; a texture the loader returns as null is
    /// skipped when drawing.
    /// </summary>
    public void Initialize(Func<string, ITexture?> loadTexture)
    {
        bubbleLight = loadTexture("power_slider_white");
        button = loadTexture("fever_button");
        start = loadTexture("BtnFeverTipsStart");
        // Gathers the files used while loading burst dependencies; each is released once both
        // burst lists are built.
        var pinned = new HashSet<SerializedFile>();
        // Walks down from the panel object through this exact chain of child names; a missing step
        // yields null, and LoadBursts then returns an empty list.
        var below = Find(StreamingAssets.FindAssetByName<GameObject>(PANEL.AsSpan()),
            "Below", "UpUI", "SldPower", "Fill Area", "FeverButtonTips");
        startBursts = LoadBursts(Find(below, "ParFeverTipsStart"), pinned);
        endBursts = LoadBursts(Find(below, "ParFeverTipsEnd"), pinned);
        foreach (var file in pinned) StreamingAssets.Release(file);
    }

    /// <summary>
    /// Start and End restart the main clip at time 0. Failed clears the main clip, so only defaults
    /// remain. Light restarts the overlay and leaves the main clip running.
    /// </summary>
    public void Play(MuseDash1FeverTipsClip which)
    {
        switch (which)
        {
            case MuseDash1FeverTipsClip.Start: SetClip(StartClip); break;
            case MuseDash1FeverTipsClip.End: SetClip(EndClip); break;
            case MuseDash1FeverTipsClip.Failed: SetClip(null); break;
            case MuseDash1FeverTipsClip.Light: lightTime = 0; break;
        }

        // Sampling right away makes the new state, and any burst it triggers, take effect before
        // the next Think.
        Sample();
    }

    /// <summary>
    /// Draws back to front: the bubble light, three button layers, the two start sprites, the
    /// particles, then the two text layers, so later items cover earlier ones.
    /// </summary>
    public void Render()
    {
        // The bubble light has no active flag; only its alpha hides it.
        DrawCentered(bubbleLight, Property.BubbleLightAlpha, Color.White, new Vector2F(2.101f, -38.5f),
            new Vector2F(860, 110) * 0.99938f, 0);
        // Tips2 and Tips draw at scale 1; only the Fx layer takes its scale from the clips, which
        // run it from 1 up to 1.15.
        DrawButton(Property.Tips2Active, Property.Tips2Alpha, 1, 1);
        DrawButton(Property.TipsActive, Property.TipsAlpha, 1, 1);
        DrawButton(Property.TipsFxActive, Property.TipsFxAlpha, Value(Property.TipsFxScaleX), Value(Property.TipsFxScaleY));
        if (Active(Property.StartActive))
            DrawCentered(start, Property.StartAlpha, Color.White, new Vector2F(0, -56),
                new Vector2F(3000 * Value(Property.StartScaleX), 600 * Value(Property.StartScaleY)), 0);
        // Start2 slides along X by its AnchorX value and spins, with the sampled rotation negated
        // before drawing.
        if (Active(Property.Start2Active))
            DrawCentered(start, Property.Start2Alpha, Color.White,
                new Vector2F(Value(Property.Start2AnchorX), -56),
                new Vector2F(340 * Value(Property.Start2ScaleX), 495 * Value(Property.Start2ScaleY)),
                -Value(Property.Start2RotationZ));
        // Scales particle space by 192 with Y negated, so a point at (1, 1) units lands at (192,
        // -192).
        var particleTransform = Matrix4x4.CreateScale(PIXELS_PER_UNIT, -PIXELS_PER_UNIT, 1);
        particles.Render(ref particleTransform, int.MinValue, int.MaxValue, null, null);
        DrawText(Property.TxtTouch2Active, Property.TxtTouch2Alpha, Text2Color,
            Value(Property.TxtTouch2ScaleX));
        DrawText(Property.TxtTouchActive, Property.TxtTouchAlpha, TextColor,
            Value(Property.TxtTouchScaleX));
    }

    /// <summary>
    /// Returns to the idle look: no main clip, light overlay off, live particles removed. The
    /// closing Sample restores the defaults and turns both burst flags off, so a later Play can
    /// spawn bursts again.
    /// </summary>
    public void Reset()
    {
        clip = null;
        clipTime = 0;
        lightTime = INF;
        particles.Clear();
        Sample();
    }

    /// <summary>
    /// Both timers advance even when nothing is playing; lightTime stays infinite until
    /// Play(Light).
    /// </summary>
    public void Think(double dt)
    {
        clipTime += (float)dt;
        lightTime += (float)dt;
        // Start hands over to Standby once its length has passed and keeps the overshoot: clipTime
        // 0.60 minus 0.5833333 starts Standby at about 0.0167. Other clips that do not loop hold
        // their last frame.
        if (clip == StartClip && clipTime >= StartClip.Length)
        {
            clipTime -= StartClip.Length;
            clip = StandbyClip;
        }

        // Sample runs before Simulate, so bursts spawned in this frame are already stepped by this
        // frame's dt.
        Sample();
        particles.Simulate((float)dt);
    }

    /// <summary>
    /// Turns a property value in 0..1 into a byte-range alpha. For example 0.541 gives 137.955,
    /// which callers truncate to 137.
    /// </summary>
    private static float Alpha(float value) => Clamp(value, 0, 1) * 255;

    /// <summary>
    /// Fills one slot per Property member, with Count setting the length. Every active flag
    /// defaults to 0 and the bubble light alpha to 0, so with no clip nothing is drawn.
    /// </summary>
    private static float[] CreateDefaults()
    {
        var defaults = new float[(int)Property.Count];
        CopyDefault(Property.BubbleLightAlpha, 0);
        CopyDefault(Property.ParEndActive, 0);
        CopyDefault(Property.ParStartActive, 0);
        CopyDefault(Property.Start2Active, 0);
        CopyDefault(Property.Start2Alpha, 1);
        CopyDefault(Property.Start2AnchorX, 0);
        CopyDefault(Property.Start2RotationZ, 0);
        CopyDefault(Property.Start2ScaleX, 1);
        CopyDefault(Property.Start2ScaleY, 1);
        CopyDefault(Property.StartActive, 0);
        CopyDefault(Property.StartAlpha, 1);
        CopyDefault(Property.StartScaleX, 1);
        CopyDefault(Property.StartScaleY, 1);
        CopyDefault(Property.Tips2Active, 0);
        CopyDefault(Property.Tips2Alpha, 0.541f);
        CopyDefault(Property.TipsActive, 0);
        CopyDefault(Property.TipsAlpha, 0.541f);
        CopyDefault(Property.TipsFxActive, 0);
        CopyDefault(Property.TipsFxAlpha, 0.541f);
        CopyDefault(Property.TipsFxScaleX, 1);
        CopyDefault(Property.TipsFxScaleY, 1);
        CopyDefault(Property.TxtTouch2Active, 0);
        CopyDefault(Property.TxtTouch2Alpha, 1);
        CopyDefault(Property.TxtTouch2ScaleX, 1);
        CopyDefault(Property.TxtTouchActive, 0);
        CopyDefault(Property.TxtTouchAlpha, 1);
        CopyDefault(Property.TxtTouchScaleX, 1);
        return defaults;

        void CopyDefault(Property property, float value) => defaults[(int)property] = value;
    }

    /// <summary>
    /// Follows the path one name at a time from root's Transform and takes the first child whose
    /// GameObject has that name; a null root or any missing name yields null.
    /// </summary>
    private static GameObject? Find(GameObject? root, params string[] path)
    {
        var transform = root?.GetFirstComponent<Transform>();
        foreach (var name in path) transform = transform?.GetChildren().FirstOrDefault(child => child.GetGameObject()?.m_Name == name);
        return transform?.GetGameObject();
    }

    /// <summary>
    /// Builds one burst for each object carrying a ParticleSystem, looking only at the root and its
    /// direct children. A child's offset is the root's local position plus its own.
    /// </summary>
    private static List<(ParticleSystemDefinition?, Matrix4x4)> LoadBursts(
        GameObject? root, HashSet<SerializedFile> pinned)
    {
        var bursts = new List<(ParticleSystemDefinition?, Matrix4x4)>();
        var rootTransform = root?.GetFirstComponent<Transform>();
        // A missing object or Transform gives an empty list.
        if (root == null || rootTransform == null) return bursts;
        var originX = rootTransform.m_LocalPosition.X;
        var originY = rootTransform.m_LocalPosition.Y;
        void Load(GameObject gameObject, float x, float y)
        {
            if (gameObject.GetFirstComponent<PS>() == null) return;

            // Textures go through ConvertTexture, and dependency files are loaded with the shared
            // set that Initialize releases afterwards.
            var definition = UnityParticleConverter.ConvertSystem(gameObject,
                texture => ConvertTexture(EngineCore.Level, texture),
                fileName => StreamingAssets.LoadDependenciesContaining(PANEL.AsSpan(), new HashSet<string> { fileName }, pinned));
            // With the root at (10, 0) and a child at (182, 0), the child burst sits at x = 192 /
            // 192 = 1 unit.
            bursts.Add((definition, Matrix4x4.CreateTranslation(x / PIXELS_PER_UNIT, y / PIXELS_PER_UNIT, 0)));
        }

        Load(root, originX, originY);
        foreach (var child in rootTransform.GetChildren())
        {
            var gameObject = child.GetGameObject();
            if (gameObject != null) Load(gameObject, originX + child.m_LocalPosition.X, originY + child.m_LocalPosition.Y);
        }

        return bursts;
    }

    /// <summary>
    /// Flags are stored as floats; 0.5 or more counts as on.
    /// </summary>
    private bool Active(Property property) => Value(property) >= 0.5f;

    /// <summary>
    /// Draws the button as three horizontal slices, so the 149 and 147 pixel end caps keep their
    /// texture region while the middle stretches; all three scale with scaleX. At scale 1 the
    /// button is 1140 by 160, its left edge is at 2.101 - 570 = -567.899, the middle slice is 1140
    /// - 149 - 147 = 844 wide, and it spans y = -160 to 0.
    /// </summary>
    private void DrawButton(Property active, Property alpha, float scaleX, float scaleY)
    {
        if (button == null || !Active(active) || Value(alpha) <= 0) return;

        var width = 1140 * scaleX;
        var height = 160 * scaleY;
        var borderX = 149 * scaleX;
        var borderRight = 147 * scaleX;
        var x = 2.101f - width / 2;
        var y = -height;
        // Texture coordinates come from dividing the cap widths by the texture width. With a 400
        // pixel texture the left cap uses u 0 to 0.3725 and the right cap u 0.6325 to 1.
        float textureWidth = button.GetWidth();
        Graphics2D.SetTexture(button);
        Graphics2D.SetDrawColor(ButtonColor.R, ButtonColor.G, ButtonColor.B, (int)Alpha(Value(alpha)));
        Graphics2D.DrawTexturedRectangle(new Vector2F(x, y), new Vector2F(borderX, height), 0, default, 0, 0,
            149 / textureWidth, 1, flipX: false, flipY: false);
        Graphics2D.DrawTexturedRectangle(new Vector2F(x + borderX, y),
            new Vector2F(width - borderX - borderRight, height), 0, default, 149 / textureWidth, 0,
            1 - 147 / textureWidth, 1, flipX: false, flipY: false);
        Graphics2D.DrawTexturedRectangle(new Vector2F(x + width - borderRight, y), new Vector2F(borderRight, height),
            0, default, 1 - 147 / textureWidth, 0, 1, 1, flipX: false, flipY: false);
    }

    /// <summary>
    /// Passing half the size as the origin makes center the middle of the rectangle and the pivot
    /// for rotation. Only alpha gates drawing here; callers check active flags themselves.
    /// </summary>
    private void DrawCentered(ITexture? texture, Property alpha, Color color, Vector2F center, Vector2F size,
        float rotation)
    {
        if (texture == null || Value(alpha) <= 0) return;

        Graphics2D.SetTexture(texture);
        Graphics2D.SetDrawColor(color.R, color.G, color.B, (int)Alpha(Value(alpha)));
        Graphics2D.DrawTexturedRectangle(center, size, rotation, size / 2, 0, 0, 1, 1, flipX: false, flipY: false);
    }

    /// <summary>
    /// Pushing and popping the matrix keeps the shift to y = -93 and the horizontal stretch out of
    /// later draws. The stretch is about x = 0, where the center-anchored text sits, so the text
    /// widens evenly on both sides.
    /// </summary>
    private void DrawText(Property active, Property alpha, Color color, float scaleX)
    {
        if (!Active(active) || Value(alpha) <= 0) return;

        Rlgl.PushMatrix();
        Rlgl.Translatef(0, -93, 0);
        Rlgl.Scalef(scaleX, 1, 1);
        Graphics2D.SetDrawColor(color.R, color.G, color.B, (int)Alpha(Value(alpha)));
        Graphics2D.DrawText(Vector2F.Zero, TEXT, FONT, TEXT_SIZE, Anchor.Center);
        Rlgl.PopMatrix();
    }

    /// <summary>
    /// Order matters: defaults first, then the main clip, then the light overlay, so the light
    /// clip's BubbleLightAlpha overrides the main clip's value while it runs.
    /// </summary>
    private void Sample()
    {
        Defaults.CopyTo(values, 0);
        clip?.Sample(clipTime, values);
        // A lightTime past the light clip's length, including the idle infinity, skips the
        // overlay, and the bubble light goes back to the main clip's value.
        if (lightTime <= LightClip.Length) LightClip.Sample(lightTime, values);

        // Bursts spawn only when a flag has turned on since the previous Sample. Holding the flag
        // on does not spawn again, and it must drop below 0.5 before it can fire again.
        var startActive = Active(Property.ParStartActive);
        if (startActive && !startPlayed) Spawn(startBursts);
        startPlayed = startActive;
        var endActive = Active(Property.ParEndActive);
        if (endActive && !endPlayed) Spawn(endBursts);
        endPlayed = endActive;
    }

    /// <summary>
    /// Restarts at time 0 even when the same clip is chosen again.
    /// </summary>
    private void SetClip(Clip? next)
    {
        clip = next;
        clipTime = 0;
    }

    /// <summary>
    /// Create takes the matrix by reference, and foreach deconstruction variables cannot be passed
    /// that way, so each one is copied to a local first.
    /// </summary>
    private void Spawn(List<(ParticleSystemDefinition? Definition, Matrix4x4 Transform)> bursts)
    {
        foreach (var (definition, transform) in bursts)
        {
            var matrix = transform;
            particles.Create(definition, ref matrix, 0);
        }
    }

    private float Value(Property property) => values[(int)property];

    /// <summary>
    /// Indexes both Defaults and values; Count must stay last because it sizes the arrays.
    /// </summary>
    private enum Property
    {
        BubbleLightAlpha, ParEndActive, ParStartActive, Start2Active, Start2Alpha, Start2AnchorX, Start2RotationZ,
        Start2ScaleX, Start2ScaleY, StartActive, StartAlpha, StartScaleX, StartScaleY, Tips2Active, Tips2Alpha,
        TipsActive, TipsAlpha, TipsFxActive, TipsFxAlpha, TipsFxScaleX, TipsFxScaleY, TxtTouch2Active, TxtTouch2Alpha,
        TxtTouch2ScaleX, TxtTouchActive, TxtTouchAlpha, TxtTouchScaleX, Count
    }

    /// <summary>
    /// A set of property curves sampled together. Clips that do not loop clamp time to Length and
    /// hold their final values. Looping clips wrap: Standby at 1.0 s samples 1.0 % 0.6666667 ≈
    /// 0.3333.
    /// </summary>
    private sealed class Clip(float length, bool loop, params (Property Property, ParticleKeyframe[] Keyframes)[] curves)
    {
        /// <summary>
        /// Curves are built once from the keyframe tables when the clip is created.
        /// </summary>
        private readonly (Property Property, ParticleCurve Curve)[] curves =
            curves.Select(curve => (curve.Property, new ParticleCurve(curve.Keyframes))).ToArray();

        private bool loop = loop;
        public readonly float Length = length;

        public void Sample(float time, Span<float> values)
        {
            time = loop ? time % Length : Min(time, Length);
            // Writes only the properties this clip has curves for and leaves every other slot as
            // the caller set it.
            foreach (var (property, curve) in curves) values[(int)property] = curve.Evaluate(time);
        }
    }
}

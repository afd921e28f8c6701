/*
 * Builds a tree of CanvasNode objects from a Unity GameObject hierarchy, then animates, lays out
 * and draws it each frame. Import walks GameObjects and their components into nodes and records
 * external files it cannot resolve. It re-runs the whole pass while the host reports loading them,
 * then decodes every animator clip up front. Update advances clip time, auto-play tweens and
 * particle simulations, all by writing into node properties. Render calls Layout to turn anchors,
 * pivots and transforms into world matrices, collects draw and mask operations into sorted layers,
 * and plays them through Rlgl with stencil clipping. HitTest reuses the projection and window size
 * stored by the last Render, so it returns false until Render has run once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Nucleus;
using Nucleus.Common.Graphics;
using Nucleus.Files;
using Nucleus.Particles;
using Nucleus.Rendering;
using Nucleus.Types;
using Nucleus.Util;
using Raylib_cs;
using AssetStudio;
using System.Text.RegularExpressions;
using Nucleus.Common;
using Nucleus.Core;
using Object = AssetStudio.Object;
using Font = AssetStudio.Font;
using Texture2D = AssetStudio.Texture2D;
using Transform = AssetStudio.Transform;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using Quaternion = System.Numerics.Quaternion;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace CloneDash.Compatibility.Unity;

/// <summary>
/// Imports a Unity canvas hierarchy (Rect/Image/Text/Mask/Outline/CanvasGroup/Canvas/
/// ContentSizeFitter/DOTweenAnimation) and renders it through Rlgl.
/// Unmodelled components are recorded and reported.
/// </summary>
public class UnityCanvas
{
	/// <summary>
	/// Opcodes stored as the first item of each draw entry in a layer; Collect emits them and
	/// Render switches on them. A push and its pop always come in a pair around a masked node's
	/// subtree.
	/// </summary>
	private const int OP_DRAW = 0;
	private const int OP_PUSH_MASK = 1;
	private const int OP_POP_MASK = 2;

	private static readonly uint HashActive = UnityCRC32.Hash("m_IsActive");
	/// <summary>
	/// Maps the CRC32 of each scalar property name that clips can animate back to that name.
	/// GetClip looks up binding.attribute here for non-Transform curves, and Evaluate switches on
	/// the recovered string, so a new property needs both an entry here and a case there. A
	/// duplicate name would make ToDictionary throw.
	/// </summary>
	private static readonly Dictionary<uint, string> PropertyHashes = new string[]
	{
		"m_AnchoredPosition.x", "m_AnchoredPosition.y", "m_SizeDelta.x", "m_SizeDelta.y",
		"m_AnchorMin.x", "m_AnchorMin.y", "m_AnchorMax.x", "m_AnchorMax.y", "m_Pivot.x",
		"m_Pivot.y", "m_LocalPosition.z", "m_Color.r", "m_Color.g", "m_Color.b", "m_Color.a",
		"m_FillAmount", "m_Alpha", "m_IsActive",
	}.ToDictionary(UnityCRC32.Hash);

	/// <summary>
	/// Created on the first font registration and added once to the filesystem's "fonts" search
	/// path; every registered font's bytes are written into it.
	/// </summary>
	private static MemorySearchPath fontSearchPath;
	/// <summary>
	/// Keyed by the name RegisterFontOnGameThread builds; EmScale returns 1 for any name missing
	/// here.
	/// </summary>
	private static readonly Dictionary<string, float> fontEmScales = new();
	/// <summary>
	/// Matches each &lt;...&gt; span so rich-text tags can be stripped before measuring or drawing,
	/// e.g. "&lt;b&gt;Hi&lt;/b&gt;" becomes "Hi".
	/// </summary>
	private static readonly Regex RichTextTags = new("<[^>]+>");

	/// <summary>
	/// Keyed by asset file name and path ID, and shared by every pass of one Import through the
	/// private constructor.
	/// </summary>
	private readonly Dictionary<(string, long), ITexture> textures;
	private readonly List<CanvasAnimator> animators = new();
	/// <summary>
	/// Rebuilt on each Render. Entry 0 is the root layer, and each overriding node appends a layer
	/// whose Order is its index, so sorting by (Layer, Order) keeps equal sorting orders in tree
	/// order.
	/// </summary>
	private readonly List<(int Layer, int Order, List<(int, CanvasNode)> Draws)> layers = new();
	/// <summary>
	/// MonoBehaviours with no built-in case, queued during ImportNode and offered to the host
	/// handler only after the whole tree and nodesByGameObject exist.
	/// </summary>
	private readonly List<(CanvasNode, MonoBehaviour, string, OrderedDictionary)> behaviours = new();
	private readonly HashSet<string> missingFiles = new();
	/// <summary>
	/// Filled by ImportNode for every imported GameObject; FindNode resolves through it.
	/// </summary>
	private readonly Dictionary<(string, long), CanvasNode> nodesByGameObject = new();
	private readonly List<CanvasNode> particleNodes = new();
	/// <summary>
	/// lastProjection, lastWidth and lastHeight are captured by Render so HitTest can map nodes to
	/// window pixels. A zero size means Render has not run yet.
	/// </summary>
	private Matrix4x4 lastProjection = Matrix4x4.Identity;
	private float lastHeight;
	private float lastWidth;
	/// <summary>
	/// Raised by 7919 for each new particle collection, so each collection gets a different seed.
	/// </summary>
	private int nextRandomSeed;
	/// <summary>
	/// Seconds accumulated by Update; tweens measure their elapsed time against it.
	/// </summary>
	private double time;

	/// <summary>
	/// Lets Import hand the same texture cache to every pass it builds.
	/// </summary>
	private UnityCanvas(CanvasNode root, UnityCanvasSettings settings, Dictionary<(string, long), ITexture> textures)
	{
		Root = root;
		Settings = settings;
		this.textures = textures;
	}

	/// <summary>
	/// A canvas built directly from a node tree gets its own empty texture cache.
	/// </summary>
	public UnityCanvas(CanvasNode root, UnityCanvasSettings settings)
		: this(root, settings, new()) {}

	public float PixelScale { get; private set; } = 1;
	public IReadOnlyList<CanvasAnimator> Animators => animators;
	public IReadOnlySet<string> MissingFiles => missingFiles;
	public CanvasNode Root { get; }
	public UnityCanvasSettings Settings { get; }
	public Vector2 Size { get; private set; }

	/// <summary>
	/// Loads the canvas hierarchy and its animations from already-deserialized asset objects.
	/// <paramref name="loadMissingFiles"/> is asked for resolved files that are absent; returning
	/// true re-runs the import so pointers into stubs resolve. <paramref name="behaviourHandler"/>
	/// lets the host resolve project-specific MonoBehaviours, returning false to fall back to an
	/// "unsupported" report.
	/// </summary>
	public static UnityCanvas Import(AssetStudio.GameObject root, UnityCanvasSettings settings,
		Func<IReadOnlySet<string>, bool> loadMissingFiles = null, UnityCanvasBehaviourHandler behaviourHandler = null)
	{
		// Created outside the loop so textures uploaded in an earlier pass are reused after a
		// re-run.
		var textures = new Dictionary<(string, long), ITexture>();
		UnityCanvas canvas;
		// The pass repeats only while files are missing, a loader was given, and that loader
		// returns true.
		do
		{
			// Each pass starts from a fresh canvas and tree, so missingFiles, behaviours and
			// animators begin empty; only the texture cache carries over.
			canvas = new UnityCanvas(new CanvasNode(), settings, textures);
			canvas.ImportNode(root, canvas.Root, "");

			// Handlers run after ImportNode finishes, so they can reach any node through FindNode.
			// A handler that returns false leaves the behaviour listed as unsupported.
			foreach (var (node, behaviour, scriptName, data) in canvas.behaviours)
			{
				if (behaviourHandler == null || !behaviourHandler(canvas, node, behaviour, scriptName, data))
					node.Unsupported.Add($"{scriptName} [{Describe(behaviour)}]");
			}
		}
		while (canvas.missingFiles.Count > 0 && loadMissingFiles != null && loadMissingFiles(canvas.missingFiles));

		// pre-decode the clip of every state
		foreach (var animator in canvas.animators)
		{
			// GetClip stores each decoded clip in animator.Decoded, so later Play, Describe and
			// Update calls reuse it instead of decoding again.
			foreach (var state in animator.StateNames.ToList())
				canvas.GetClip(animator, state);
		}

		// Forced active whatever the GameObject's own flag says, because Collect and UpdateTweens
		// stop at inactive nodes.
		canvas.Root.Active = true;

		return canvas;
	}

	public void Report()
	{
		// Builds and logs the report only when the ui_canvas_report convar is set.
		if (UnityCanvasConVars.ui_canvas_report.GetBool())
			Logs.Info(Describe().AsSpan());
	}

	/// <summary>
	/// Produces a multi-line report: a header, unresolved files, canvas settings, the indented node
	/// tree, then each animator's states and clips with their mapped properties and unmapped
	/// curves. Calling it decodes any clip not yet cached, through GetClip.
	/// </summary>
	public string Describe()
	{
		var builder = new StringBuilder();
		builder.AppendLine($"==== Unity canvas import: {Root.Name} ({Root.Source})");

		if (missingFiles.Count > 0)
			builder.AppendLine($"unresolved files: {string.Join(", ", missingFiles)}");

		builder.AppendLine(
			$"canvas settings (from {Settings.Source}): perspective={Settings.Perspective} fov={Settings.FieldOfView} planeDistance={Settings.PlaneDistance} reference={Settings.ReferenceResolution.X}x{Settings.ReferenceResolution.Y} match={Settings.MatchWidthOrHeight}");

		DescribeNode(builder, Root, 0);

		foreach (var animator in animators)
		{
			builder.AppendLine(
				$"animator {animator.Node.Path} controller={animator.ControllerName} states=[{string.Join(", ", animator.States.Select(s => s.Key + "->" + s.Value.m_Name))}]");

			foreach (var state in animator.States.Keys)
			{
				var clip = GetClip(animator, state);

				if (clip == null) continue;

				builder.AppendLine(
					$"  clip {clip.Name}: {clip.Decoded.StopTime - clip.Decoded.StartTime:0.###}s, {clip.Bindings.Count} mapped curves, {clip.Unmapped.Count} unmapped");

				// Bindings are grouped by target path; an empty path is the animator's own node
				// and prints as "(self)".
				foreach (var nodeBindings in clip.Bindings.GroupBy(b => b.Target.Path))
				{
					builder.AppendLine(
						$"    {(nodeBindings.Key.Length == 0 ? "(self)" : nodeBindings.Key)}: {string.Join(", ", nodeBindings.Select(b => b.Property).Distinct())}");
				}

				foreach (var unmapped in clip.Unmapped)
					builder.AppendLine($"    UNMAPPED {unmapped}");
			}
		}

		return builder.ToString();
	}

	public CanvasNode Find(ReadOnlySpan<char> path)
	{
		// An empty path names the root itself; any other path is resolved by the root's Find.
		return path.Length == 0 ? Root : Root.Find(path);
	}

	/// <summary>
	/// Returns false when no animator sits on that node or the state has no clip. normalizedTime
	/// scales the clip length: with StartTime 0, StopTime 2 and normalizedTime 0.5, Time becomes 1.
	/// The pose is applied at once, so the nodes are correct before the next Update.
	/// </summary>
	public bool Play(ReadOnlySpan<char> animatorPath, string state, float normalizedTime = 0)
	{
		var node = Find(animatorPath);
		var animator = animators.FirstOrDefault(a => a.Node == node);

		if (animator == null)
			return false;

		animator.Current = GetClip(animator, state);
		animator.Time = animator.Current == null
			? 0
			: normalizedTime * (animator.Current.Decoded.StopTime - animator.Current.Decoded.StartTime);

		if (animator.Current != null)
			Evaluate(animator.Current, Math.Min(animator.Time, animator.Current.Decoded.StopTime));

		return animator.Current != null;
	}

	public void Render(float width, float height)
	{
		// Layout runs first so World, RectMin, RectSize and PixelScale match this width and height
		// before anything is drawn.
		Layout(width, height);
		// Layer 0 is the root layer; Collect appends one more layer for each node with a sorting
		// order.
		layers.Clear();
		layers.Add((0, 0, new()));
		Collect(Root, 0, 1);
		// Lower sorting orders draw first. For example, a canvas overriding with order -1 sorts
		// before the root layer (0,0), and ties between equal orders fall back to collection
		// order.
		layers.Sort((a, b) => a.Layer != b.Layer ? a.Layer.CompareTo(b.Layer) : a.Order.CompareTo(b.Order));

		// Flushes geometry queued before Render, so it is drawn under the caller's matrices and
		// not the canvas projection.
		Rlgl.DrawRenderBatchActive();
		// Culling and both matrices are saved here and restored at the end, so the caller's Rlgl
		// state survives the canvas draw.
		var backfacesCulled = OpenGL.IsEnabled(OpenGL.CULL_FACE);
		var oldProjection = Rlgl.GetMatrixProjection();
		var oldModelview = Rlgl.GetMatrixModelview();
		lastProjection = GetProjection(width, height);
		lastWidth = width;
		lastHeight = height;

		// Rlgl keeps matrices transposed relative to System.Numerics
		Rlgl.SetMatrixProjection(Matrix4x4.Transpose(lastProjection));
		Rlgl.SetMatrixModelView(Matrix4x4.Identity);
		Rlgl.MatrixMode(MatrixMode.ModelView);
		// Quads must show whatever their winding, e.g. under a negative scale or the Y flip
		// applied for custom renderers.
		Rlgl.DisableBackfaceCulling();
		// Clearing to 0 makes depth 0 mean inside no mask; each push raises covered pixels by one.
		OpenGL.Clear(OpenGL.STENCIL_BUFFER_BIT);
		OpenGL.Enable(OpenGL.STENCIL_TEST);

		foreach (var (_, _, group) in layers)
		{
			// Each layer is tested against stencil 0 until one of its own masks raises it. Pushes
			// and pops are balanced within a layer, so the stencil is back at 0 when the next
			// layer starts.
			int depth = 0;

			SetStencil(depth, OpenGL.KEEP);

			foreach (var item in group)
			{
				switch (item.Item1)
				{
					case OP_DRAW:
						DrawNode(item.Item2);

						if (item.Item2.CustomRender != null)
						{
							// custom renderers may change GL state; restore stencil and colour writes
							OpenGL.Enable(OpenGL.STENCIL_TEST);
							OpenGL.ColorMask(true, true, true, true);
							SetStencil(depth, OpenGL.KEEP);
						}

						break;

					// The mask shape increments only pixels already equal to depth, that is,
					// inside every enclosing mask. A nested mask at depth 1 raises its overlap
					// from 1 to 2, and content after it must then match 2.
					case OP_PUSH_MASK:
						// raise the stencil inside the mask shape, drawing the mask graphic only if shown
						SetStencil(depth, OpenGL.INCR);

						if (!item.Item2.ShowMaskGraphic)
							OpenGL.ColorMask(false, false, false, false);

						// A stencil-only draw goes ahead even at zero alpha, and a node without an
						// Image still writes a plain rect.
						DrawNode(item.Item2, stencilOnly: true);
						// The batch is flushed before the colour mask changes back, otherwise the
						// queued mask quads would be drawn later with colour writes on.
						Rlgl.DrawRenderBatchActive();
						OpenGL.ColorMask(true, true, true, true);
						SetStencil(++depth, OpenGL.KEEP);
						break;

					case OP_POP_MASK:
						// lower the stencil again so later content is clipped by the parent's mask
						SetStencil(depth, OpenGL.DECR);
						OpenGL.ColorMask(false, false, false, false);
						DrawNode(item.Item2, stencilOnly: true, popping: true);
						Rlgl.DrawRenderBatchActive();
						OpenGL.ColorMask(true, true, true, true);
						SetStencil(--depth, OpenGL.KEEP);
						break;
				}
			}
		}

		// Flushes the last queued geometry while the canvas matrices and stencil test are still
		// active, then restores the caller's state.
		Rlgl.DrawRenderBatchActive();
		OpenGL.Disable(OpenGL.STENCIL_TEST);

		if (backfacesCulled)
			Rlgl.EnableBackfaceCulling();

		Rlgl.SetMatrixProjection(oldProjection);
		Rlgl.SetMatrixModelView(oldModelview);
	}

	/// <summary>
	/// Advances all state animators and DOTween auto-play tweens by <paramref name="deltaTime"/>.
	/// </summary>
	public void Update(float deltaTime)
	{
		// The clock advances before tweens read it. Clips are clamped at StopTime, so a finished
		// clip holds its last frame rather than looping.
		time += deltaTime;

		foreach (var animator in animators)
		{
			if (animator.Current != null)
			{
				animator.Time += deltaTime;
				Evaluate(animator.Current, Math.Min(animator.Time, animator.Current.Decoded.StopTime));
			}
		}

		// Tweens on inactive nodes and their subtrees do not run. A tween's StartTime is taken on
		// its first ApplyTween, so its delay counts from when its node first becomes active.
		UpdateTweens(Root);

		// Every registered particle node is visited; UpdateParticles drops the collection of a
		// node that is inactive.
		foreach (var node in particleNodes)
			UpdateParticles(node, deltaTime);
	}

	/// <summary>
	/// Passed to UnityParticleConverter so files it cannot find are recorded like any other; it
	/// returns false to the converter in every case.
	/// </summary>
	private bool AddMissingFile(string fileName)
	{
		missingFiles.Add(fileName);

		return false;
	}

	/// <summary>
	/// DG.Tweening easing by Ease value; 37 evaluates a custom animation curve.
	/// </summary>
	private static float Ease(int ease, float t, List<(float, float, float, float)> curve)
	{
		// t is clamped first, so every formula sees a value in 0..1 (t = 1.3 acts as 1). Case 37
		// evaluates the (time, value, inSlope, outSlope) keys ImportTween reads from easeCurve.
		// Any code without a case falls to linear.
		t = Math.Clamp(t, 0, 1);

		return ease switch
		{
			0 or 6 => 1 - (1 - t) * (1 - t), // easeOutQuad
			1 => t,
			2 => 1 - MathF.Cos(t * MathF.PI / 2), // inSine
			3 => MathF.Sin(t * MathF.PI / 2), // outSine
			4 => -(MathF.Cos(MathF.PI * t) - 1) / 2, // inOutSine
			5 => t * t,
			7 => t < 0.5f ? 2 * t * t : 1 - MathF.Pow(-2 * t + 2, 2) / 2,
			8 => t * t * t,
			9 => 1 - MathF.Pow(1 - t, 3),
			10 => t < 0.5f ? 4 * t * t * t : 1 - MathF.Pow(-2 * t + 2, 3) / 2,
			11 => t * t * t * t,
			12 => 1 - MathF.Pow(1 - t, 4),
			13 => t < 0.5f ? 8 * t * t * t * t : 1 - MathF.Pow(-2 * t + 2, 4) / 2,
			14 => t * t * t * t * t,
			15 => 1 - MathF.Pow(1 - t, 5),
			16 => t < 0.5f ? 16 * MathF.Pow(t, 5) : 1 - MathF.Pow(-2 * t + 2, 5) / 2,
			17 => t == 0 ? 0 : MathF.Pow(2, 10 * t - 10),
			18 => t == 1 ? 1 : 1 - MathF.Pow(2, -10 * t),
			19 => t == 0
				? 0
				: t == 1
					? 1
					: t < 0.5f
						? MathF.Pow(2, 20 * t - 10) / 2
						: (2 - MathF.Pow(2, -20 * t + 10)) / 2,
			20 => 1 - MathF.Sqrt(1 - t * t),
			21 => MathF.Sqrt(1 - (t - 1) * (t - 1)),
			22 => t < 0.5f ? (1 - MathF.Sqrt(1 - 4 * t * t)) / 2 : (MathF.Sqrt(1 - MathF.Pow(-2 * t + 2, 2)) + 1) / 2,
			23 => t is 0 or 1 ? t : -MathF.Pow(2, 10 * t - 10) * MathF.Sin((10 * t - 10.75f) * (MathF.Tau / 3)),
			24 => t is 0 or 1 ? t : MathF.Pow(2, -10 * t) * MathF.Sin((10 * t - 0.75f) * (MathF.Tau / 3)) + 1,
			25 => t is 0 or 1
				? t
				: t < 0.5f
					? -(MathF.Pow(2, 20 * t - 10) * MathF.Sin((20 * t - 11.125f) * (2 * MathF.PI / 4.5f))) / 2
					: MathF.Pow(2, -20 * t + 10) * MathF.Sin((20 * t - 11.125f) * (2 * MathF.PI / 4.5f)) / 2 + 1,
			26 => 2.70158f * t * t * t - 1.70158f * t * t,
			27 => 1 + 2.70158f * MathF.Pow(t - 1, 3) + 1.70158f * MathF.Pow(t - 1, 2),
			28 => t < 0.5f
				? MathF.Pow(2 * t, 2) * ((2.5949094f + 1) * 2 * t - 2.5949094f) / 2
				: (MathF.Pow(2 * t - 2, 2) * ((2.5949094f + 1) * (t * 2 - 2) + 2.5949094f) + 2) / 2,
			29 => 1 - OutBounce(1 - t),
			30 => OutBounce(t),
			31 => t < 0.5f ? (1 - OutBounce(1 - 2 * t)) / 2 : (1 + OutBounce(2 * t - 1)) / 2,
			36 => 1,
			37 => DecodedClip.Eval(curve, t), // custom animation curve
			_ => t, // unknown easing: linear
		};
	}

	/// <summary>
	/// The vector and colour getters have no fallback, unlike GetBool, GetFloat and GetInt. The key
	/// must hold a nested dictionary with the named entries.
	/// </summary>
	private static Vector2 GetVector2(OrderedDictionary data, string key)
	{
		var d = (OrderedDictionary)data[key];
		return new Vector2(Convert.ToSingle(d["x"]), Convert.ToSingle(d["y"]));
	}

	private static Vector3 GetVector3(OrderedDictionary data, string key)
	{
		var d = (OrderedDictionary)data[key];
		return new Vector3(Convert.ToSingle(d["x"]), Convert.ToSingle(d["y"]), Convert.ToSingle(d["z"]));
	}

	private static Vector4 GetColor(OrderedDictionary data, string key)
	{
		var d = (OrderedDictionary)data[key];
		return new Vector4(Convert.ToSingle(d["r"]), Convert.ToSingle(d["g"]), Convert.ToSingle(d["b"]), Convert.ToSingle(d["a"]));
	}

	private static bool GetBool(OrderedDictionary data, string key)
	{
		// Booleans are stored as integers; an absent key reads as false.
		return data.Contains(key) && Convert.ToInt32(data[key]) != 0;
	}

	private static float GetFloat(OrderedDictionary data, string key, float fallback = 0)
	{
		return data.Contains(key) ? Convert.ToSingle(data[key]) : fallback;
	}

	private static int GetInt(OrderedDictionary data, string key, int fallback = 0)
	{
		return data.Contains(key) ? Convert.ToInt32(data[key]) : fallback;
	}

	/// <summary>
	/// Resolves an owner GameObject (directly or through an attached Component) to its imported node.
	/// </summary>
	public CanvasNode FindNode(Object obj)
	{
		// A Component is first resolved to its owning GameObject through m_GameObject.
		var gameObject = obj as AssetStudio.GameObject;

		if (gameObject == null && obj is AssetStudio.Component component)
			component.m_GameObject.TryGet(out gameObject);

		// Null for objects outside this import and for a component whose GameObject pointer does
		// not resolve.
		if (gameObject == null || !nodesByGameObject.TryGetValue((gameObject.assetsFile.fileName, gameObject.m_PathID), out var node))
			return null;

		return node;
	}

	/// <summary>
	/// Applies a sprite's texture rect, border and texture (a stub texture registers its pending
	/// file through <see cref="missingFiles"/>).
	/// </summary>
	public void SetSprite(CanvasImage image, Sprite sprite)
	{
		// Public entry for behaviour handlers. An unresolved texture adds its file to MissingFiles
		// and leaves the image untextured.
		ImportSprite(image, sprite);
	}

	public bool TryResolve<T>(Object owner, OrderedDictionary pointer, out T result) where T : Object
	{
		// pointer is a serialized reference with m_FileID and m_PathID, read relative to the
		// owner's file.
		return TryResolve(owner.assetsFile, new PPtr<T>(Convert.ToInt32(pointer["m_FileID"]), Convert.ToInt64(pointer["m_PathID"]), owner.assetsFile), out result);
	}

	private bool TryResolve<T>(Object owner, OrderedDictionary data, string key, out T result) where T : Object
	{
		result = null;

		// A missing or non-dictionary value returns false without recording any file.
		if (data[key] is not OrderedDictionary pointer)
			return false;

		return TryResolve(owner.assetsFile, new PPtr<T>(Convert.ToInt32(pointer["m_FileID"]), Convert.ToInt64(pointer["m_PathID"]), owner.assetsFile), out result);
	}

	private bool TryResolve<T>(SerializedFile file, AssetStudio.PPtr<T> pptr, out T result) where T : Object
	{
		result = null;

		// A path ID of 0 is treated as an empty reference: false, and no file is recorded.
		if (pptr.m_PathID == 0)
			return false;

		if (pptr.TryGet(out result))
			return true;

		// m_FileID is a 1-based index into the owner's externals, so m_FileID 2 names
		// m_Externals[1]. Only the bare file name goes to missingFiles, and that is what the
		// host's loader receives.
		if (pptr.m_FileID > 0 && pptr.m_FileID <= file.m_Externals.Count)
			missingFiles.Add(Path.GetFileName(file.m_Externals[pptr.m_FileID - 1].fileName));

		return false;
	}

	public static string Describe(Object obj)
	{
		// Formats an object as fileName#pathID, the same file and path-ID pair used as the texture
		// and node keys.
		return $"{obj.assetsFile.fileName}#{obj.m_PathID}";
	}

	public static void SetFont(CanvasText text, Font font)
	{
		text.Font = RegisterFont(font);
		text.FontSource = Describe(font);
	}

	/// <summary>
	/// Writes one line per node, indented two spaces per depth, with optional fields only when they
	/// differ from their defaults. Component lines follow, then the children recursively.
	/// </summary>
	private static void DescribeNode(StringBuilder builder, CanvasNode node, int depth)
	{
		var indent = new string(' ', depth * 2);
		builder.Append($"{indent}{(node.Name.Length == 0 ? "(root)" : node.Name)} [{node.Source}] active={node.Active}");

		if (node.IsRect)
		{
			builder.Append(
				$" anchors=({node.AnchorMin.X:0.###},{node.AnchorMin.Y:0.###})-({node.AnchorMax.X:0.###},{node.AnchorMax.Y:0.###}) pos=({node.AnchoredPosition.X:0.##},{node.AnchoredPosition.Y:0.##}) size=({node.SizeDelta.X:0.##},{node.SizeDelta.Y:0.##}) pivot=({node.Pivot.X:0.###},{node.Pivot.Y:0.###})");
		}

		if (node.LocalZ != 0)
			builder.Append($" z={node.LocalZ:0.##}");

		if (node.Rotation != Quaternion.Identity)
			builder.Append($" rot=({node.Rotation.X:0.###},{node.Rotation.Y:0.###},{node.Rotation.Z:0.###},{node.Rotation.W:0.###})");

		if (node.Scale != Vector3.One)
			builder.Append($" scale=({node.Scale.X:0.###},{node.Scale.Y:0.###},{node.Scale.Z:0.###})");

		if (node.SortingOrder is { } sortingOrder)
			builder.Append($" sortingOrder={sortingOrder}");

		if (node.GroupAlpha != 1)
			builder.Append($" groupAlpha={node.GroupAlpha:0.###}");

		builder.AppendLine();

		if (node.Image is { } image)
		{
			builder.AppendLine(
				$"{indent}  image sprite={image.SpriteName ?? "none"} [{image.SpriteSource}] texture={image.TextureName} rect=({image.TextureRect.X},{image.TextureRect.Y},{image.TextureRect.Z},{image.TextureRect.W}) type={image.Type} border=({image.Border.X},{image.Border.Y},{image.Border.Z},{image.Border.W}) color={FormatColor(image.Color)} preserveAspect={image.PreserveAspect}");
		}

		if (node.Text is { } text)
		{
			builder.AppendLine($"{indent}  text \"{text.Text}\" font={text.Font} [{text.FontSource}] size={text.FontSize} emScale={EmScale(text.Font):0.###} alignment={text.Alignment} color={FormatColor(text.Color)} lineSpacing={text.LineSpacing}");
		}

		if (node.Outline is { } outline)
			builder.AppendLine($"{indent}  outline color={FormatColor(outline.Color)} distance=({outline.Distance.X},{outline.Distance.Y})");

		if (node.Mask)
			builder.AppendLine($"{indent}  mask showGraphic={node.ShowMaskGraphic}");

		if (node.HorizontalFit)
			builder.AppendLine($"{indent}  content size fitter: horizontal preferred");

		if (node.Button)
			builder.AppendLine($"{indent}  button");

		foreach (var tween in node.Tweens)
		{
			builder.AppendLine(
				$"{indent}  tween type={tween.AnimationType} target={tween.TargetType} delay={tween.Delay} duration={tween.Duration} ease={tween.Ease} loops={tween.Loops} loopType={tween.LoopType} from={tween.IsFrom} relative={tween.IsRelative} endFloat={tween.EndFloat} endV3=({tween.EndVector3.X},{tween.EndVector3.Y},{tween.EndVector3.Z}) endV2=({tween.EndVector2.X},{tween.EndVector2.Y}) endColor={FormatColor(tween.EndColor)} uniform={tween.OptionalBool}");
		}

		foreach (var note in node.Notes)
			builder.AppendLine($"{indent}  {note}");

		foreach (var unsupported in node.Unsupported)
			builder.AppendLine($"{indent}  ignored {unsupported}");

		foreach (var child in node.Children)
			DescribeNode(builder, child, depth + 1);
	}

	private static string FormatColor(Vector4 color)
	{
		return $"({color.X:0.###},{color.Y:0.###},{color.Z:0.###},{color.W:0.###})";
	}

	/// <summary>
	/// Four parabolas over t split at 1, 2 and 2.5 divided by 2.75. For t = 0.5 the second branch
	/// gives 0.5 − 0.5455 = −0.0455, and 7.5625 × 0.00207 + 0.75 ≈ 0.7656. For t = 1 the last
	/// branch gives exactly 1.
	/// </summary>
	private static float OutBounce(float t)
	{
		const float constant = 7.5625f;
		const float factor = 2.75f;

		if (t < 1 / factor)
			return constant * t * t;
		else if (t < 2 / factor)
		{
			t -= 1.5f / factor;

			return constant * t * t + 0.75f;
		}
		else if (t < 2.5f / factor)
		{
			t -= 2.25f / factor;

			return constant * t * t + 0.9375f;
		}
		else
		{
			t -= 2.625f / factor;

			return constant * t * t + 0.984375f;
		}
	}

	private void ApplyTween(CanvasNode node, CanvasTween tween)
	{
		// The first call fixes the start and end values. Relative tweens add the node's current
		// value to the target, and from-tweens swap the two ends. For a fade whose current alpha
		// is 1 with EndFloat 0, a from-tween runs 0 to 1.
		if (!tween.Started)
		{
			tween.Started = true;
			tween.StartTime = time;

			var value = ReadTweenValue(node, tween);
			var target = tween.AnimationType switch
			{
				5 => tween.OptionalBool ? new Vector4(tween.EndFloat, tween.EndFloat, tween.EndFloat, 0) : new(tween.EndVector3, 0),
				6 => tween.EndColor,
				7 => new Vector4(tween.EndFloat),
				21 => new Vector4(tween.EndVector2, 0, 0),
				_ => new Vector4(tween.EndVector3, 0),
			};

			if (tween.IsRelative)
				target += value;

			if (tween.IsFrom)
			{
				tween.From = target;
				tween.To = value;
			}
			else
			{
				tween.From = value;
				tween.To = target;
			}
		}

		float elapsed = (float)(time - tween.StartTime) - tween.Delay;

		// not started yet; a pending from-tween already sits at its start value
		if (elapsed < 0 && !tween.IsFrom)
			return;

		float progress = 0;

		if (elapsed > 0 && tween.Duration > 0)
		{
			// Example: Duration 2, elapsed 5 and Loops 2 give loop 2 and local 1. That passes the
			// last loop, so the clamp sets loop 1 and local 2, giving progress 1; yoyo on odd loop
			// 1 turns it into 0. A negative Loops skips the clamp and repeats forever.
			int loop = (int)(elapsed / tween.Duration);
			float local = elapsed - loop * tween.Duration;
			int loops = tween.Loops == 0 ? 1 : tween.Loops; // 0 loops = plays once

			if (loops > 0 && loop >= loops)
			{
				loop = loops - 1;
				local = tween.Duration;
			}

			progress = local / tween.Duration;

			if (tween.LoopType == 1 && loop % 2 == 1) // Yoyo
				progress = 1 - progress;
		}
		else if (elapsed > 0)
		{
			progress = 1;
		}

		// The value is written on every Update, even after the tween ends. Update evaluates clips
		// before tweens, so a tween's value overrides a clip writing the same property.
		WriteTweenValue(node, tween, Vector4.Lerp(tween.From, tween.To, Ease(tween.Ease, progress, tween.EaseCurve)));
	}

	/// <summary>
	/// Walks the tree within one depth-sorted layer; masked subtrees are clipped by the
	/// stencil ops rather than being reordered.
	/// </summary>
	private void Collect(CanvasNode node, int layer, float alpha)
	{
		// An inactive node drops its whole subtree from every layer.
		if (!node.Active)
			return;

		// The root always stays in layer 0. Any other node with a sorting order starts a new
		// layer, which then holds its subtree.
		if (node != Root && node.SortingOrder is { } sortingOrder)
		{
			layer = layers.Count;
			layers.Add((sortingOrder, layer, new()));
		}

		// Group alpha multiplies down the tree: a parent at 0.5 and a child at 0.5 give the child
		// a RenderAlpha of 0.25, which every draw call reads.
		alpha *= node.GroupAlpha;
		node.RenderAlpha = alpha;
		var group = layers[layer].Draws;
		// A mask takes a push in place of a plain draw; its graphic is drawn during the push, and
		// the pop follows its last descendant.
		group.Add((node.Mask ? OP_PUSH_MASK : OP_DRAW, node));

		foreach (var child in node.Children)
			Collect(child, layer, alpha);

		if (node.Mask)
			group.Add((OP_POP_MASK, node));
	}

	private void DrawImage(CanvasNode node, CanvasImage image, bool stencilOnly)
	{
		var color = image.Color;
		color.W *= node.RenderAlpha;

		// Only real draws skip invisible images; a stencil pass must still write the shape so an
		// invisible mask clips.
		if (!stencilOnly && color.W <= 0)
			return;

		var min = node.RectMin;
		var size = node.RectSize;

		if (stencilOnly)
		{
			// masks extend by their overflow area
			min -= node.MaskOverflow;
			size += node.MaskOverflow * 2;
		}

		var texture = image.Texture;
		// render textures are flipped when rendered into
		bool flipped = texture?.HasPublicFlags(PublicTextureFlags.Flipped) ?? false;
		float width = texture?.GetWidth() ?? 1, height = texture?.GetHeight() ?? 1;
		float U(float cv) => cv / width;
		// Unity texture rects count y from the bottom, so V inverts them unless the texture is
		// flagged flipped: with height 256, cv 0 gives 1.
		float V(float cv) => flipped ? cv / height : 1 - cv / height;

		// Only Simple images with a known sprite size get aspect fitting and trimming; sliced
		// images and untextured quads fill the whole rect.
		if (texture != null && image.Type == 0 /* Simple */ && image.SpriteSize.X > 0)
		{
			// PreserveAspect: fit the sprite's aspect inside the rect, otherwise stretched to it
			if (image.PreserveAspect)
			{
				// Example: a 200x100 rect with a 50x50 sprite has 2 > 1, so it fits to 100x100,
				// and pivot 0.5 moves min.X right by 50.
				float aspect = image.SpriteSize.X / image.SpriteSize.Y;
				var fit = size.X / size.Y > aspect
					? new Vector2(size.Y * aspect, size.Y)
					: new Vector2(size.X, size.X / aspect);
				min += (size - fit) * node.Pivot;
				size = fit;
			}

			// place the trimmed texture rect within the sprite's area
			var scale = size / image.SpriteSize;
			min += image.TrimOffset * scale;
			size = new Vector2(image.TextureRect.Z, image.TextureRect.W) * scale;
		}

		Rlgl.SetTexture(texture?.GetTextureHandle() ?? 0);
		Rlgl.Begin(DrawMode.Quads);
		Rlgl.Color4f(color.X, color.Y, color.Z, color.W);

		var rect = image.TextureRect;

		// Borders are used in canvas units unscaled. With min.X 0, width 100 and left and right
		// borders of 10, the columns are 0, 10, 90 and 100. Border X and Z act on x, and Y and W
		// act on y.
		if (texture != null && image.Type == 1 /* Sliced */ && image.Border != Vector4.Zero)
		{
			// nine-slice: corner borders keep their size, the middle stretches
			var x = new[] { min.X, min.X + image.Border.X, min.X + size.X - image.Border.Z, min.X + size.X };
			var y = new[] { min.Y, min.Y + image.Border.Y, min.Y + size.Y - image.Border.W, min.Y + size.Y };
			var tx = new[]
			{
				U(rect.X), U(rect.X + image.Border.X), U(rect.X + rect.Z - image.Border.Z),
				U(rect.X + rect.Z)
			};
			var ty = new[]
			{
				V(rect.Y), V(rect.Y + image.Border.Y), V(rect.Y + rect.W - image.Border.W),
				V(rect.Y + rect.W)
			};

			// Three rows by three columns of quads, four vertices each, with each edge sharing its
			// neighbours' coordinates.
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					Vertex(x[j], y[i], tx[j], ty[i]);
					Vertex(x[j + 1], y[i], tx[j + 1], ty[i]);
					Vertex(x[j + 1], y[i + 1], tx[j + 1], ty[i + 1]);
					Vertex(x[j], y[i + 1], tx[j], ty[i + 1]);
				}
			}
		}
		else
		{
			// Without a texture the quad spans UV 0..1 with texture handle 0, a flat coloured
			// rect.
			float u0 = texture == null ? 0 : U(rect.X), u1 = texture == null ? 1 : U(rect.X + rect.Z);
			float v0 = texture == null ? 0 : V(rect.Y), v1 = texture == null ? 1 : V(rect.Y + rect.W);
			Vertex(min.X, min.Y, u0, v0);
			Vertex(min.X + size.X, min.Y, u1, v0);
			Vertex(min.X + size.X, min.Y + size.Y, u1, v1);
			Vertex(min.X, min.Y + size.Y, u0, v1);
		}

		Rlgl.End();
		Rlgl.SetTexture(0);
	}

	private void DrawNode(CanvasNode node, bool stencilOnly = false, bool popping = false)
	{
		// Nodes with nothing to draw return before any matrix work, except on a stencil pass,
		// which needs the rect shape.
		if (node.Image == null && node.Text == null && node.CustomRender == null && node.ParticleCollection == null && !stencilOnly)
			return;

		Rlgl.PushMatrix();
		Rlgl.LoadIdentity();
		// Rlgl keeps matrices transposed relative to System.Numerics
		Rlgl.MultMatrixf(Matrix4x4.Transpose(node.World));

		if (node.Image != null)
			DrawImage(node, node.Image, stencilOnly);
		else if (stencilOnly)
			DrawImage(node, new(), stencilOnly: true); // plain mask shape

		Rlgl.PopMatrix();

		// Text is drawn on normal draws and on a mask's push, but not on its pop, so it is not
		// drawn twice.
		if (node.Text != null && !popping)
			DrawText(node, node.Text);

		if (node.CustomRender != null && !stencilOnly)
		{
			// Flushed before and after so the custom renderer's own draws do not merge with the
			// canvas batch.
			Rlgl.DrawRenderBatchActive();
			Rlgl.PushMatrix();
			Rlgl.LoadIdentity();
			Rlgl.MultMatrixf(Matrix4x4.Transpose(Matrix4x4.CreateScale(1, -1, 1) * node.World)); // Y-down to GL space
			node.CustomRender();
			Rlgl.DrawRenderBatchActive();
			Rlgl.PopMatrix();
		}

		// Particles are drawn in the frame from GetParticleFrame and rendered with an identity
		// matrix, because that frame is already on the Rlgl stack. They are skipped when the world
		// matrix cannot be decomposed.
		if (node.ParticleCollection != null && !stencilOnly && GetParticleFrame(node, out _, out var frame))
		{
			Rlgl.DrawRenderBatchActive();
			Rlgl.PushMatrix();
			Rlgl.LoadIdentity();
			Rlgl.MultMatrixf(Matrix4x4.Transpose(frame));
			var identity = Matrix4x4.Identity;
			node.ParticleCollection.Render(ref identity);
			Rlgl.PopMatrix();
		}
	}

	/// <summary>
	/// Splits a particle node's world transform into a control point (rotation, plus world scale
	/// in scaling mode 2) and a render frame (translation, scaled by world scale in mode 0 and by
	/// local scale in mode 1).
	/// </summary>
	private static bool GetParticleFrame(CanvasNode node, out Matrix4x4 controlPoint, out Matrix4x4 frame)
	{
		// Decompose fails, for instance, on a zero scale; no frame is produced and the particles
		// are neither drawn nor repositioned from it.
		if (!Matrix4x4.Decompose(node.World, out var scale, out var rotation, out var translation))
		{
			controlPoint = frame = Matrix4x4.Identity;

			return false;
		}

		var frameScale = node.ParticleScalingMode switch
		{
			0 => scale,
			1 => node.Scale,
			_ => Vector3.One,
		};
		// Example: world scale (2,2,2) in mode 0 scales the render frame by 2 and leaves the
		// control point unscaled; mode 2 does the opposite.
		var controlScale = node.ParticleScalingMode == 2 ? scale : Vector3.One;

		controlPoint = Matrix4x4.CreateScale(controlScale) * Matrix4x4.CreateFromQuaternion(rotation);
		frame = Matrix4x4.CreateScale(frameScale) * Matrix4x4.CreateTranslation(translation);

		return true;
	}

	/// <summary>
	/// Whether a window pixel lies inside the node's rect under its world transform and the
	/// canvas projection. Only rectangular quads take input in UGUI (Graphic.Raycast default).
	/// </summary>
	public bool HitTest(CanvasNode node, float x, float y)
	{
		// False for inactive nodes and before the first Render, because the window size is still
		// zero.
		if (!node.IsActiveInHierarchy() || lastWidth <= 0 || lastHeight <= 0)
			return false;

		// The same order as drawing: the node's World, then the projection, with row vectors as in
		// System.Numerics.
		var model = node.World * lastProjection;
		Span<Vector2> corners = stackalloc Vector2[4];
		var min = node.RectMin;
		var max = node.RectMin + node.RectSize;
		ReadOnlySpan<Vector2> rect = [min, new(max.X, min.Y), max, new(min.X, max.Y)];

		for (int i = 0; i < 4; i++)
		{
			var clip = Vector4.Transform(new Vector4(rect[i], 0, 1), model);

			// A corner behind the camera gives w ≤ 0; the quad is then treated as missed.
			if (clip.W <= 0)
				return false;

			// Normalized device coordinates become window pixels with Y flipped: x/w 0 on an
			// 800-wide window gives 400, and y/w 1 gives row 0.
			corners[i] = new((clip.X / clip.W + 1) / 2 * lastWidth, (1 - clip.Y / clip.W) / 2 * lastHeight);
		}

		// point inside the (possibly rotated convex) quad: same sign of every edge cross product
		bool? sign = null;

		for (int i = 0; i < 4; i++)
		{
			var a = corners[i];
			var b = corners[(i + 1) % 4];
			// On-edge points count as non-negative, so a click on a border line hits.
			bool s = (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X) >= 0;

			if (sign is { } v && v != s)
				return false;

			sign = s;
		}

		return true;
	}

	/// <summary>
	/// Text width in canvas units at the imported size, without rich-text tags.
	/// </summary>
	public static float MeasureTextWidth(CanvasText text)
	{
		// Uses the same sizing as a horizontal content size fitter in LayoutNode; a font without a
		// stored em scale uses 1.
		var plain = RichTextTags.Replace(text.Text, "");

		return Graphics2D.GetTextSize(plain.AsSpan(), text.Font.AsSpan(), text.FontSize * EmScale(text.Font)).X;
	}

	private void DrawText(CanvasNode node, CanvasText text)
	{
		var color = text.Color;
		color.W *= node.RenderAlpha;

		if (color.W <= 0 || text.Text.Length == 0)
			return;

		// The clamp keeps the 1/unit scale finite if PixelScale collapses towards zero.
		float unit = Math.Max(PixelScale, 0.01f);
		// pixel space, Y down from the rect's top-left corner
		var pixel = Matrix4x4.CreateScale(1 / unit, -1 / unit, 1) * Matrix4x4.CreateTranslation(node.RectMin.X, node.RectMin.Y + node.RectSize.Y, 0) * node.World;
		var size = node.RectSize * unit;
		// Alignment runs row by row in threes: the remainder picks the column and the quotient the
		// row, each cast to TextAlignment. For example, 5 gives horizontal 2 and vertical 1.
		var horizontal = (TextAlignment)(byte)(text.Alignment % 3);
		var vertical = (TextAlignment)(byte)(text.Alignment / 3);
		float x = horizontal switch
		{
			TextAlignment.Middle => size.X / 2,
			TextAlignment.Far => size.X,
			_ => 0,
		};
		float y = vertical switch
		{
			TextAlignment.Middle => size.Y / 2,
			TextAlignment.Far => size.Y,
			_ => 0,
		};
		var plain = RichTextTags.Replace(text.Text, ""); // rich-text tags are not rendered
		float pixels = text.FontSize * EmScale(text.Font) * unit; // em scale sizes glyphs to their bbox

		Rlgl.PushMatrix();
		Rlgl.LoadIdentity();
		Rlgl.MultMatrixf(Matrix4x4.Transpose(pixel));

		if (node.Outline is { } outline)
		{
			var outlineColor = outline.Color;
			// The outline fades with the text's alpha when UseGraphicAlpha is set, otherwise only
			// with the group alpha.
			outlineColor.W *= outline.UseGraphicAlpha ? color.W : node.RenderAlpha;
			SetDrawColor(outlineColor);
			// Outline distance is in canvas units, so it is scaled to pixels like the font; dy is
			// negated because pixel Y points down.
			var d = outline.Distance * unit;

			// four diagonal copies behind the text
			foreach (var (dx, dy) in new (int, int)[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
				Graphics2D.DrawText(x + d.X * dx, y - d.Y * dy, plain.AsSpan(), text.Font.AsSpan(), pixels, horizontal, vertical);
		}

		SetDrawColor(color);
		Graphics2D.DrawText(x, y, plain.AsSpan(), text.Font.AsSpan(), pixels, horizontal, vertical);
		// Flushed while the pixel matrix is still on the stack, so the queued glyphs use it.
		Rlgl.DrawRenderBatchActive();
		Rlgl.PopMatrix();
	}

	private void Evaluate(CanvasClip clip, float t)
	{
		foreach (var binding in clip.Bindings)
		{
			var node = binding.Target;
			var curve = clip.Decoded.Curves[binding.Curve].Keys;

			// Active flags are stepped, with no interpolation: a key value above 0.5 means active.
			if (binding.Property == "m_IsActive")
			{
				node.Active = DecodedClip.EvalStepped(curve, t) > 0.5f;

				continue;
			}

			float value = DecodedClip.Eval(curve, t);

			switch (binding.Property)
			{
				case "m_AnchoredPosition.x": node.AnchoredPosition.X = value; break;
				case "m_AnchoredPosition.y": node.AnchoredPosition.Y = value; break;
				case "m_SizeDelta.x": node.SizeDelta.X = value; break;
				case "m_SizeDelta.y": node.SizeDelta.Y = value; break;
				case "m_AnchorMin.x": node.AnchorMin.X = value; break;
				case "m_AnchorMin.y": node.AnchorMin.Y = value; break;
				case "m_AnchorMax.x": node.AnchorMax.X = value; break;
				case "m_AnchorMax.y": node.AnchorMax.Y = value; break;
				case "m_Pivot.x": node.Pivot.X = value; break;
				case "m_Pivot.y": node.Pivot.Y = value; break;
				case "m_LocalPosition.z": node.LocalZ = value; break;
				case "m_Alpha": node.GroupAlpha = value; break;
				case "m_FillAmount":
					if (node.Image != null) node.Image.FillAmount = value;
					break;
				case "m_Color.r": SetColor(node, 0, value); break;
				case "m_Color.g": SetColor(node, 1, value); break;
				case "m_Color.b": SetColor(node, 2, value); break;
				case "m_Color.a": SetColor(node, 3, value); break;
				// Once any position curve runs, LocalPositionOverride takes over from anchor-based
				// placement in LayoutNode. It starts from AnchoredPosition and LocalZ and is
				// filled one component at a time.
				case "position":
					// Transform positions override the rect layout
					var position = node.LocalPositionOverride ?? new Vector3(node.AnchoredPosition, node.LocalZ);
					position[binding.Component] = value;
					node.LocalPositionOverride = position;
					break;
				case "rotation":
					var quaternion = node.Rotation;

					switch (binding.Component)
					{
						case 0: quaternion.X = value; break;
						case 1: quaternion.Y = value; break;
						case 2: quaternion.Z = value; break;
						case 3: quaternion.W = value; break;
					}

					node.Rotation = quaternion;
					break;
				case "scale":
					var scale = node.Scale;
					scale[binding.Component] = value;
					node.Scale = scale;
					break;
				case "euler":
					// Euler components are gathered first and converted only after every binding
					// ran, so x, y and z all land before the quaternion is built.
					node.Euler[binding.Component] = value;
					node.EulerAnimated = true;
					break;
			}
		}

		foreach (var binding in clip.Bindings)
		{
			if (binding.Target.EulerAnimated)
			{
				// Degrees to radians, with Y as yaw, X as pitch and Z as roll. The flag is
				// cleared, so the next Evaluate rebuilds the rotation only if euler curves write
				// again.
				var euler = binding.Target.Euler * (MathF.PI / 180);
				binding.Target.Rotation = Quaternion.CreateFromYawPitchRoll(euler.Y, euler.X, euler.Z);
				binding.Target.EulerAnimated = false;
			}
		}
	}

	private CanvasClip GetClip(CanvasAnimator animator, string state)
	{
		// Decoded clips are cached per state; a state with no clip asset returns null again on
		// each call.
		if (animator.Decoded.TryGetValue(state, out var clip))
			return clip;

		if (!animator.States.TryGetValue(state, out var asset))
			return null;

		clip = new()
		{
			Decoded = DecodedClip.Decode(asset),
			Name = asset.m_Name
		};

		// nodes by the hash of their path below the animator
		var paths = new Dictionary<uint, CanvasNode>();
		// Paths are relative to the animator's node, whose own path is empty; curve paths are
		// matched by hash against this table.
		MapPaths(animator.Node, "", paths);

		// consecutive curves sharing a binding are its components ("position" x, y, z etc.)
		for (var i = 0; i < clip.Decoded.Curves.Length; i++)
		{
			var binding = clip.Decoded.Curves[i].Binding;
			int component = 0;

			// The component index counts directly preceding curves with the same binding: three
			// consecutive position curves get 0, 1 and 2.
			for (int j = i - 1; j >= 0 && clip.Decoded.Curves[j].Binding == binding; j--)
				component++;

			string property = null;

			if (binding.typeID == ClassIDType.Transform)
			{
				property = binding.attribute switch
				{
					1 => "position",
					2 => "rotation",
					3 => "scale",
					4 => "euler",
					_ => null,
				};
			}
			else if (binding.typeID != ClassIDType.AudioSource && binding.isPPtrCurve == 0
				&& PropertyHashes.TryGetValue(binding.attribute, out var scalarProperty))
			{
				property = scalarProperty;
			}

			if (property == null || !paths.TryGetValue(binding.path, out var node))
			{
				// One line per unmapped binding, written for its first component only. The path
				// hash is shown in hex, followed by the node path when the path itself matched.
				if (component == 0)
					clip.Unmapped.Add($"path=0x{binding.path:X8}{(paths.TryGetValue(binding.path, out var scalarNode) ? " (" + scalarNode.Path + ")" : "")} type={binding.typeID} attribute=0x{binding.attribute:X8} pptr={binding.isPPtrCurve}");

				continue;
			}

			clip.Bindings.Add(new()
			{
				Component = component,
				Curve = i,
				Property = property,
				Target = node
			});
		}

		// Cached before returning, so the bindings are resolved against the tree only once per
		// state.
		return animator.Decoded[state] = clip;
	}

	/// <summary>
	/// Mirrors Unity's projection so perspective canvases keep correct perspective;
	/// 2D canvases stay a flat orthographic frustum.
	/// </summary>
	private Matrix4x4 GetProjection(float width, float height)
	{
		// The orthographic branch maps x in ±Size.X/2 to ±1; for Size.X 1920, x = 960 gives 1. The
		// zero z row flattens all depth.
		if (!Settings.Perspective)
		{
			return new Matrix4x4(
				2 / Size.X, 0, 0, 0,
				0, 2 / Size.Y, 0, 0,
				0, 0, 0, 0,
				0, 0, 0, 1);
		}

		// cot = 1/tan(fov/2); a 60° field of view gives about 1.732. The 1 in the third row makes
		// w equal view z, and near and far are fixed.
		float cot = 1 / MathF.Tan(Settings.FieldOfView * MathF.PI / 360);
		const float near = 0.3f, far = 1000;
		const float a = (far + near) / (far - near), b = -2 * far * near / (far - near);

		return new Matrix4x4(
			cot * height / width, 0, 0, 0,
			0, cot, 0, 0,
			0, 0, a, 1,
			0, 0, b, 0);
	}

	private void ImportComponent(CanvasNode node, Object component)
	{
		// A plain Transform without a type tree is read from its parsed fields and marked as
		// non-rect, since ToType needs a type tree.
		if (component is Transform && component is not RectTransform && component.serializedType?.m_Type == null)
		{
			node.IsRect = false;
			node.LocalZ = ((Transform)component).m_LocalPosition.Z;
			node.AnchoredPosition = new(((Transform)component).m_LocalPosition.X, ((Transform)component).m_LocalPosition.Y);
			node.Rotation = new(((Transform)component).m_LocalRotation.X, ((Transform)component).m_LocalRotation.Y,
				((Transform)component).m_LocalRotation.Z, ((Transform)component).m_LocalRotation.W);
			node.Scale = new(((Transform)component).m_LocalScale.X, ((Transform)component).m_LocalScale.Y,
				((Transform)component).m_LocalScale.Z);

			return;
		}

		// Any other component without a type tree cannot be read and is only reported.
		if (component.serializedType?.m_Type == null)
		{
			node.Unsupported.Add($"{component.type} (no type tree) [{Describe(component)}]"); // type tree stripped

			return;
		}

		var data = component.ToType();
		var typeName = component.type.ToString();

		// MonoBehaviours switch on their script's class name, so UI scripts such as Image and Text
		// land on the cases below.
		if (component is MonoBehaviour { m_Script: var scriptPointer }
			&& scriptPointer.TryGet<MonoScript>(out var script))
		{
			typeName = script.m_ClassName;
		}

		switch (typeName)
		{
			case "RectTransform":
			case "Transform":
				node.IsRect = typeName == "RectTransform";

				var localPosition = GetVector3(data, "m_LocalPosition");
				var rotation = (OrderedDictionary)data["m_LocalRotation"];
				node.Rotation = new(Convert.ToSingle(rotation["x"]), Convert.ToSingle(rotation["y"]),
					Convert.ToSingle(rotation["z"]), Convert.ToSingle(rotation["w"]));
				node.Scale = GetVector3(data, "m_LocalScale");
				node.LocalZ = localPosition.Z;

				if (node.IsRect)
				{
					node.AnchorMin = GetVector2(data, "m_AnchorMin");
					node.AnchorMax = GetVector2(data, "m_AnchorMax");
					node.AnchoredPosition = GetVector2(data, "m_AnchoredPosition");
					node.SizeDelta = GetVector2(data, "m_SizeDelta");
					node.Pivot = GetVector2(data, "m_Pivot");
				}
				else
				{
					node.AnchoredPosition = new(localPosition.X, localPosition.Y);

					// plain Transforms are centered on their parent
					node.AnchorMin = node.AnchorMax = new(0.5f, 0.5f);
				}

				break;

			case "Image":
				var image = new CanvasImage
				{
					Color = GetColor(data, "m_Color"),
					FillAmount = GetFloat(data, "m_FillAmount", 1),
					PreserveAspect = GetBool(data, "m_PreserveAspect"),
					Type = GetInt(data, "m_Type"),
				};

				// An image whose sprite does not resolve still imports and draws as an untextured
				// coloured quad.
				if (TryResolve<Sprite>(component, data, "m_Sprite", out var sprite))
					ImportSprite(image, sprite);

				node.Image = image;
				break;

			case "Text":
				var fontData = (OrderedDictionary)data["m_FontData"];
				var text = new CanvasText
				{
					Alignment = GetInt(fontData, "m_Alignment"),
					Color = GetColor(data, "m_Color"),
					FontSize = GetInt(fontData, "m_FontSize"),
					LineSpacing = GetFloat(fontData, "m_LineSpacing", 1),
					Text = data["m_Text"] as string ?? "",
				};

				// Without a resolved font the text keeps CanvasText's default Font, and EmScale
				// falls back to 1 for it.
				if (TryResolve<Font>(component, fontData, "m_Font", out var font))
				{
					text.Font = RegisterFont(font);
					text.FontSource = Describe(font);
				}

				node.Text = text;
				break;

			case "Mask":
				node.Mask = true;
				node.ShowMaskGraphic = GetBool(data, "m_ShowMaskGraphic");
				break;

			case "Outline":
				node.Outline = new CanvasOutline
				{
					Color = GetColor(data, "m_EffectColor"),
					Distance = GetVector2(data, "m_EffectDistance"),
					UseGraphicAlpha = GetBool(data, "m_UseGraphicAlpha"),
				};

				break;

			case "Canvas":
				// A nested Canvas starts its own draw layer only when it overrides sorting.
				if (GetBool(data, "m_OverrideSorting"))
					node.SortingOrder = GetInt(data, "m_SortingOrder");

				break;

			case "CanvasGroup":
				node.GroupAlpha = GetFloat(data, "m_Alpha", 1);
				break;

			case "ContentSizeFitter":
				node.HorizontalFit = GetInt(data, "m_HorizontalFit") == 2; // PreferredSize
				break;

			case "Button":
			case "Toggle":
				node.Button = true; // interaction not simulated; appearance is imported as-is
				break;

			case "Animator":
				ImportAnimator(node, component, data);
				break;

			case "DOTweenAnimation":
				ImportTween(node, data);
				break;

			case "ParticleSystem":
				if (component is AssetStudio.Component componentObject && componentObject.m_GameObject.TryGet(out var particleObject))
				{
					// The converter receives LoadTexture, so particle textures share this import's
					// cache; the node joins the list Update simulates.
					node.ParticleDefinition = UnityParticleConverter.ConvertSystem(particleObject, LoadTexture, AddMissingFile);
					node.ParticleScalingMode = GetInt(data, "scalingMode");
					particleNodes.Add(node);
				}

				break;

			case "ParticleSystemRenderer":
				// A renderer always sets a sorting order, even 0, so its node always starts its
				// own layer in Collect.
				node.SortingOrder = GetInt(data, "m_SortingOrder");
				break;

			case "GraphicRaycaster":
			// Accepted silently; neither affects what is drawn.
			case "CanvasRenderer":
				break;

			default:
				// MonoBehaviours wait for the host handler in Import; other components are
				// reported as unsupported right away.
				if (component is MonoBehaviour monoBehaviour)
					behaviours.Add((node, monoBehaviour, typeName, data));
				else
					node.Unsupported.Add(typeName + " [" + Describe(component) + "]");

				break;
		}
	}

	private void ImportAnimator(CanvasNode node, Object component, OrderedDictionary data)
	{
		// Without a controller that resolves to an AnimatorController, no animator is added for
		// the node.
		if (!TryResolve(component, data, "m_Controller", out Object controller)
			|| controller is not AnimatorController animatorController)
			return;

		var animator = new CanvasAnimator
		{
			ControllerName = animatorController.m_Name,
			Node = node
		};

		// m_TOS maps name hashes to strings; a state whose name ID is missing here is skipped.
		var names = animatorController.m_TOS.ToDictionary(pair => pair.Key, pair => pair.Value);

		foreach (var machine in animatorController.m_ControllerConstant.m_StateMachineArray)
		{
			for (int i = 0; i < machine.m_StateConstantArray.Length; i++)
			{
				var state = machine.m_StateConstantArray[i];

				if (!names.TryGetValue(state.m_NameID, out var name))
					continue;

				// Only the first node of the first blend tree supplies a state's clip; states
				// without one are skipped.
				if (state.m_BlendTreeConstantArray.Length == 0 || state.m_BlendTreeConstantArray[0].m_NodeArray.Length == 0)
					continue;

				// The default state keeps the first matching name found across state machines.
				if (i == (int)machine.m_DefaultState)
					animator.DefaultState ??= name;

				var clipIndex = state.m_BlendTreeConstantArray[0].m_NodeArray[0].m_ClipID;

				// A clip index past the controller's clip list, or a clip that does not resolve,
				// leaves the state without an entry.
				if (clipIndex < animatorController.m_AnimationClips.Count
					&& animatorController.m_AnimationClips[(int)clipIndex].TryGet<AssetStudio.AnimationClip>(out var clip))
				{
					animator.States[name] = clip;
				}
			}
		}

		animators.Add(animator);
	}

	/// <summary>
	/// Imports a Unity scene hierarchy rooted at <paramref name="gameObject"/>; every node, component
	/// and referenced asset already exists in the file and is discovered through its owner pointers.
	/// </summary>
	private void ImportNode(AssetStudio.GameObject gameObject, CanvasNode node, string path)
	{
		node.Name = gameObject.m_Name;
		node.Active = gameObject.m_IsActive;
		node.Path = path;
		node.Source = Describe(gameObject);
		// Registered before the components are imported, so each node can be found through
		// FindNode.
		nodesByGameObject[(gameObject.assetsFile.fileName, gameObject.m_PathID)] = node;

		AssetStudio.Transform transform = null;

		foreach (var componentPointer in gameObject.m_Components)
		{
			// Component pointers that do not resolve are skipped without a report.
			if (!componentPointer.TryGet<Object>(out var component))
				continue;

			// The Transform found last among the components is the one whose children are walked.
			if (component is AssetStudio.Transform componentTransform)
				transform = componentTransform;

			ImportComponent(node, component);
		}

		if (transform == null)
			return;

		foreach (var childTransform in transform.GetChildren())
		{
			var childObject = childTransform.GetGameObject();

			if (childObject == null)
				continue;

			var child = new CanvasNode
			{
				Parent = node
			};

			node.Children.Add(child);
			// Child paths are joined with '/' from the root's children, the same form MapPaths
			// hashes for clip bindings.
			ImportNode(childObject, child, path.Length == 0 ? childObject.m_Name : path + "/" + childObject.m_Name);
		}
	}

	private void ImportSprite(CanvasImage image, Sprite sprite)
	{
		image.SpriteName = sprite.m_Name;
		image.SpriteSource = Describe(sprite);
		// full sprite size before trimming
		image.SpriteSize = new(sprite.m_Rect.width, sprite.m_Rect.height);
		image.Border = new(sprite.m_Border.X, sprite.m_Border.Y, sprite.m_Border.Z, sprite.m_Border.W);

		var uv = sprite.m_RD.textureRect;
		image.TextureRect = new(uv.x, uv.y, uv.width, uv.height);
		image.TrimOffset = new(sprite.m_RD.textureRectOffset.X, sprite.m_RD.textureRectOffset.Y);

		// If the sprite's own texture lookup gives null, the texture pointer is resolved
		// explicitly so a missing external file is recorded.
		var textureAsset = sprite.m_RD.GetTexture();

		if (textureAsset == null && !TryResolve(sprite.assetsFile, sprite.m_RD.texture, out textureAsset))
			return;

		image.TextureName = textureAsset.m_Name + " [" + Describe(textureAsset) + "]";
		image.Texture = LoadTexture(textureAsset);
	}

	/// <summary>
	/// Reads a DOTweenAnimation component into a tween description.
	/// </summary>
	private void ImportTween(CanvasNode node, OrderedDictionary data)
	{
		var tween = new CanvasTween
		{
			AnimationType = GetInt(data, "animationType"),
			AutoPlay = GetBool(data, "autoPlay"),
			Delay = GetFloat(data, "delay"),
			Duration = GetFloat(data, "duration"),
			Ease = GetInt(data, "easeType"),
			EndColor = GetColor(data, "endValueColor"),
			EndFloat = GetFloat(data, "endValueFloat"),
			EndVector2 = GetVector2(data, "endValueV2"),
			EndVector3 = GetVector3(data, "endValueV3"),
			IsFrom = GetBool(data, "isFrom"),
			IsRelative = GetBool(data, "isRelative"),
			Loops = GetInt(data, "loops"),
			LoopType = GetInt(data, "loopType"),
			OptionalBool = GetBool(data, "optionalBool0"),
			TargetType = GetInt(data, "targetType"),
		};

		// Keys are read as (time, value, inSlope, outSlope) tuples, the form Ease hands to
		// DecodedClip.Eval for the custom-curve case.
		if (data["easeCurve"] is OrderedDictionary { } curve
			&& curve["m_Curve"] is IList keys)
		{
			foreach (OrderedDictionary key in keys)
				tween.EaseCurve.Add((GetFloat(key, "time"), GetFloat(key, "value"), GetFloat(key, "inSlope"), GetFloat(key, "outSlope")));
		}

		node.Tweens.Add(tween);
	}

	/// <summary>
	/// Decodes and uploads a texture lazily, once per asset entry.
	/// </summary>
	private ITexture LoadTexture(Texture2D texture)
	{
		var key = (texture.assetsFile.fileName, texture.m_PathID);
		if (!textures.TryGetValue(key, out var result))
		{
			// Cached by file name and path ID and shared across import passes, so a re-run after
			// loading missing files does not upload textures again. Conversion runs on the main
			// thread, where GPU uploads happen.
			textures[key] = result = MainThread.Invoke(() => UnityAssetUtils.ConvertTexture(EngineCore.Level, texture));

		}

		return result;
	}

	/// <summary>
	/// CanvasScaler.ScaleWithScreenSize: canvas units map to a fixed pixel size log-blended
	/// between width and height.
	/// </summary>
	private void Layout(float width, float height)
	{
		var reference = Settings.ReferenceResolution;
		// Example: a 1920x1080 reference on a 1280x720 window with match 0 gives PixelScale 2/3
		// and Size 1920x1080. A 1920x1200 window with match 1 gives PixelScale 1200/1080 ≈ 1.11
		// and Size 1728x1080.
		float log = MathF.Log2(width / reference.X), logHeight = MathF.Log2(height / reference.Y);

		PixelScale = MathF.Pow(2, log + (logHeight - log) * Settings.MatchWidthOrHeight);
		Size = new Vector2(width / PixelScale, height / PixelScale);

		var rootWorld = Matrix4x4.Identity;

		if (Settings.Perspective)
		{
			// scale the canvas so its height spans the camera frustum at PlaneDistance
			rootWorld = Matrix4x4.CreateScale(2 * Settings.PlaneDistance * MathF.Tan(Settings.FieldOfView * MathF.PI / 360) / Size.Y)
				* Matrix4x4.CreateTranslation(0, 0, Settings.PlaneDistance);
		}

		// The root rect is centred on the origin: min is -Size/2.
		LayoutNode(Root, -Size / 2, Size, rootWorld);
	}

	private void LayoutNode(CanvasNode node, Vector2 parentMin, Vector2 parentSize, Matrix4x4 parentWorld)
	{
		// Example: a 400-wide parent with anchors 0 and 1 and SizeDelta.X -20 gives width 380;
		// with equal anchors the width is SizeDelta alone.
		var size = (node.AnchorMax - node.AnchorMin) * parentSize + node.SizeDelta;

		// A horizontal fitter replaces the width with the measured text width, sized as in
		// MeasureTextWidth.
		if (node.HorizontalFit && node.Text != null)
		{
			var plain = RichTextTags.Replace(node.Text.Text, "");
			size.X = Graphics2D.GetTextSize(plain.AsSpan(), node.Text.Font.AsSpan(),
				node.Text.FontSize * EmScale(node.Text.Font)).X;
		}

		// Example: parentMin (-200,-100), parentSize (400,200), anchors both 0.5 and pivot 0.5
		// give anchor (0,0), which AnchoredPosition then offsets.
		var anchor = parentMin + (node.AnchorMin + (node.AnchorMax - node.AnchorMin) * node.Pivot) * parentSize;
		var localPosition = node.LocalPositionOverride
			?? new Vector3(anchor + node.AnchoredPosition, node.LocalZ);

		// Non-rect nodes place themselves from AnchoredPosition and LocalZ alone, without the
		// anchor or LocalPositionOverride.
		if (!node.IsRect)
			localPosition = new Vector3(node.AnchoredPosition, node.LocalZ);

		// scale, rotate, translate, then the parent's transform
		node.World = Matrix4x4.CreateScale(node.Scale)
			* Matrix4x4.CreateFromQuaternion(node.Rotation)
			* Matrix4x4.CreateTranslation(localPosition)
			* parentWorld;
		node.RectSize = size;
		// RectMin is relative to the node's pivot origin: pivot (0.5,0.5) and size 100x50 give
		// (-50,-25). Children use it as their parentMin.
		node.RectMin = -node.Pivot * size;

		foreach (var child in node.Children)
			LayoutNode(child, node.RectMin, size, node.World);
	}

	/// <summary>
	/// Maps the CRC32 hash of each '/'-joined node path to its node.
	/// </summary>
	private void MapPaths(CanvasNode node, string path, Dictionary<uint, CanvasNode> paths)
	{
		// TryAdd keeps the first node for a repeated path, e.g. two siblings with the same name.
		paths.TryAdd(UnityCRC32.Hash(path), node);

		foreach (var child in node.Children)
			MapPaths(child, path.Length == 0 ? child.Name : path + "/" + child.Name, paths);
	}

	private Vector4 ReadTweenValue(CanvasNode node, CanvasTween tween)
	{
		switch (tween.AnimationType)
		{
			case 1: // DOAnchorPos
			case 2: // DOAnchorPos3D
				return new(node.AnchoredPosition, node.LocalZ, 0);
			case 3: // euler
			case 4: // localEuler
				return Vector4.Zero; // relative rotation tracked from zero
			case 5: // DOScale
				return new(node.Scale, 0);
			case 6: // DOColor
				// Colour tweens start from the image colour, else the text colour, else opaque
				// white.
				return node.Image?.Color ?? node.Text?.Color ?? Vector4.One;
			case 7: // DOFade
				// TargetType 2 fades the group alpha; otherwise the graphic's alpha is used. The
				// single value fills all four lanes, and the writer reads only X.
				return new(tween.TargetType == 2 ? node.GroupAlpha : node.Image?.Color.W ?? node.Text?.Color.W ?? 1);
			case 21: // DOSizeDelta
				return new(node.SizeDelta, 0, 0);
			default:
				return Vector4.Zero;
		}
	}

	private void SetColor(CanvasNode node, int component, float value)
	{
		// Colour channels go to both the image and the text when a node has both.
		if (node.Image != null)
		{
			var color = node.Image.Color;
			color[component] = value;
			node.Image.Color = color;
		}

		if (node.Text != null)
		{
			var color = node.Text.Color;
			color[component] = value;
			node.Text.Color = color;
		}
	}

	private static void SetDrawColor(Vector4 color)
	{
		// Channels are clamped to 0..1 and truncated to 0..255, so 0.5 becomes 127 and 1.2 becomes
		// 255.
		Graphics2D.SetDrawColor((int)(Math.Clamp(color.X, 0, 1) * 255), (int)(Math.Clamp(color.Y, 0, 1) * 255),
			(int)(Math.Clamp(color.Z, 0, 1) * 255), (int)(Math.Clamp(color.W, 0, 1) * 255));
	}

	private static float EmScale(string font)
	{
		return fontEmScales.TryGetValue(font, out float scale) ? scale : 1;
	}

	/// <summary>
	/// hhea ascender minus descender over the head table's units per em.
	/// </summary>
	private static float ReadEmScale(byte[] data)
	{
		// Font tables are big-endian; Read16 sign-extends, so unsigned fields are cast back to
		// ushort where they are read.
		static int Read16(byte[] b, int offset) => (short)(b[offset] << 8 | b[offset + 1]);
		static int Read32(byte[] b, int offset) =>
			b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3];

		// Data shorter than the 12-byte header yields a neutral scale of 1.
		if (data.Length < 12)
			return 1;

		int unitsPerEm = 0, ascent = 0, descent = 0;
		int tables = (ushort)Read16(data, 4);

		// Directory entries are 16 bytes from offset 12, with the tag in their first four bytes
		// and the table offset at +8. The loop stops early if an entry would pass the end of the
		// data.
		for (int i = 0; i < tables && 12 + i * 16 + 16 <= data.Length; i++)
		{
			int entry = 12 + i * 16;
			int offset = Read32(data, entry + 8);

			switch (Encoding.ASCII.GetString(data, entry, 4))
			{
				case "head":
					if (offset + 20 <= data.Length)
						unitsPerEm = (ushort)Read16(data, offset + 18);
					break;
				case "hhea":
					if (offset + 8 <= data.Length)
					{
						ascent = Read16(data, offset + 4);
						descent = Read16(data, offset + 6);
					}
					break;
			}
		}

		// Example: ascender 1900, descender -500 and 2048 units per em give 2400 / 2048 ≈ 1.17. A
		// missing table or a non-positive span gives 1.
		return unitsPerEm > 0 && ascent - descent > 0 ? (float)(ascent - descent) / unitsPerEm : 1;
	}

	/// <summary>
	/// Registers the font's data with the font manager on the main thread.
	/// </summary>
	private static string RegisterFont(Font font)
	{
		// Blocks until the main thread has registered the font, then returns the name Graphics2D
		// uses for it.
		return MainThread.Invoke(() => RegisterFontOnGameThread(font));
	}

	private static string RegisterFontOnGameThread(Font font)
	{
		// Includes the file name and path ID, so fonts with equal names from different assets do
		// not collide.
		string name = $"{font.m_Name}_{font.assetsFile.fileName}_{font.m_PathID}";

		if (!fontEmScales.ContainsKey(name) && font.m_FontData != null)
			fontEmScales[name] = ReadEmScale(font.m_FontData);

		ulong hash = HashingUtils.Hash(name.AsSpan(), false);

		// A font already registered under this name hash is reused without writing its bytes
		// again.
		if (Graphics2D.FontManager.FontNameToFilepath.ContainsKey(hash))
			return name;

		if (fontSearchPath == null)
		{
			fontSearchPath = new();
			CommonDependencies.filesystem.AddSearchPath("fonts".AsSpan(), fontSearchPath, SearchPathAdd.ToTail);
		}

		// The font bytes become an in-memory file in the "fonts" search path, and the font manager
		// maps the name hash to that file.
		using (var stream = fontSearchPath.Open(name, FileAccess.Write, FileMode.Create))
			stream.Write(font.m_FontData);

		Graphics2D.FontManager.FontNameToFilepath[hash] = new(name, "fonts");

		return name;
	}

	/// <summary>
	/// Draws only where the stencil equals <paramref name="reference"/>, applying
	/// <paramref name="pass"/> to the stencil where a draw passes.
	/// </summary>
	private static void SetStencil(int reference, int pass)
	{
		// flush pending Rlgl geometry before changing GL state
		Rlgl.DrawRenderBatchActive();
		// All eight stencil bits are compared. Failing pixels and depth failures keep their value;
		// only passing draws apply pass.
		OpenGL.StencilFunc(OpenGL.EQUAL, reference, 0xFF);
		OpenGL.StencilOp(OpenGL.KEEP, OpenGL.KEEP, pass);
	}

	private static void Vertex(float x, float y, float u, float v)
	{
		Rlgl.TexCoord2f(u, v);
		// Every canvas vertex lies at z 0 in its node's local plane; depth comes from the world
		// matrix.
		Rlgl.Vertex3f(x, y, 0);
	}

	private void UpdateParticles(CanvasNode node, float deltaTime)
	{
		// Dropping the collection means a node that becomes active again starts a fresh simulation
		// with a new seed.
		if (node.ParticleDefinition == null || !node.IsActiveInHierarchy())
		{
			node.ParticleCollection = null;

			return;
		}

		GetParticleFrame(node, out var controlPoint, out _);

		if (node.ParticleCollection == null)
			node.ParticleCollection = new(node.ParticleDefinition, ref controlPoint, nextRandomSeed += 7919, 0);
		else
			node.ParticleCollection.SetControlPoint(0, ref controlPoint);

		node.ParticleCollection.Simulate(deltaTime);
	}

	private void UpdateTweens(CanvasNode node)
	{
		// Inactive nodes stop the walk, so their subtree's tweens pause with them.
		if (!node.Active)
			return;

		foreach (var tween in node.Tweens)
		{
			if (tween.AutoPlay)
				ApplyTween(node, tween);
		}

		foreach (var child in node.Children)
			UpdateTweens(child);
	}

	/// <summary>
	/// Euler rotation tweens are accumulated around a zero start (DOTween relative rotation).
	/// </summary>
	private void WriteTweenValue(CanvasNode node, CanvasTween tween, Vector4 value)
	{
		switch (tween.AnimationType)
		{
			case 1: // DOAnchorPos
			case 2: // DOAnchorPos3D
				node.AnchoredPosition = new(value.X, value.Y);
				node.LocalZ = value.Z;
				break;
			case 3: // euler
			case 4: // localEuler
				// Degrees to radians, with the same yaw, pitch and roll order as euler clip curves
				// in Evaluate.
				var euler = new Vector3(value.X, value.Y, value.Z) * (MathF.PI / 180);
				node.Rotation = Quaternion.CreateFromYawPitchRoll(euler.Y, euler.X, euler.Z);
				break;
			case 5: // DOScale
				node.Scale = new(value.X, value.Y, value.Z);
				break;
			case 6: // DOColor
				// A colour tween writes the whole colour, alpha included, to both the image and
				// the text when both exist.
				if (node.Image != null) node.Image.Color = value;
				if (node.Text != null) node.Text.Color = value;
				break;
			case 7: // DOFade
				if (tween.TargetType == 2) node.GroupAlpha = value.X;
				else SetColor(node, 3, value.X);
				break;
			case 21: // DOSizeDelta
				node.SizeDelta = new(value.X, value.Y);
				break;
		}
	}
}

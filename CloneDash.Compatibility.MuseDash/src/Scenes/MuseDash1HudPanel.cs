/*
 * Draws a HUD panel built from a flat array of nodes and animates it with a clip of per-node
 * property curves. Each node can name an earlier node as its parent. On every Render call, each
 * node's Values are reset from its layout, the clip overwrites the animated properties at the
 * current Time, and positions, scales and visibility are composed down the parent chain. Visible
 * nodes are then drawn as textured strips sized against a 1920-wide reference. Initialize loads
 * the textures before anything can be drawn, and Play, Think and Stop move Time.
 */
using Nucleus.Common.Graphics;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Particles;
using Nucleus.Types;
using System;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;

namespace CloneDash.Scenes;

/// <summary>
/// Fixed layout for one HUD element, plus Values, a scratch array indexed by MuseDash1HudProperty
/// that holds the element's animated state for the current frame.
/// </summary>
public sealed class MuseDash1HudNode
{
	public readonly float Border;
	public readonly int Parent;
	public readonly Vector2F Pivot;
	public readonly Vector2F Position;
	public readonly float Scale;
	public readonly Vector2F Size;
	public readonly string Sprite;
	public readonly bool StartsActive;
	public ITexture Texture;

	/// <summary>
	/// Seven slots, matching the seven properties that ResetValues writes; a property whose index
	/// is 7 or more would throw.
	/// </summary>
	internal readonly float[] Values;

	public MuseDash1HudNode(int parent, string sprite, Vector2F position, Vector2F size, Vector2F pivot, float scale = 1f, bool active = true, float border = 0f)
	{
		Border = border;
		Parent = parent;
		Pivot = pivot;
		Position = position;
		Scale = scale;
		Size = size;
		Sprite = sprite;
		StartsActive = active;
		Values = new float[7];
	}

	/// <summary>
	/// Restores the layout values before a clip is sampled, so any property the clip doesn't
	/// animate shows its layout value and not last frame's. Only the X of anchor and pivot can be
	/// animated; the Y values are read straight from Position and Pivot.
	/// </summary>
	internal void ResetValues()
	{
		Values[(int)MuseDash1HudProperty.Active] = StartsActive ? 1 : 0;
		Values[(int)MuseDash1HudProperty.Alpha] = 1f;
		Values[(int)MuseDash1HudProperty.AnchorX] = Position.X;
		Values[(int)MuseDash1HudProperty.PivotX] = Pivot.X;
		Values[(int)MuseDash1HudProperty.ScaleX] = Scale;
		Values[(int)MuseDash1HudProperty.ScaleY] = Scale;
		Values[(int)MuseDash1HudProperty.Width] = Size.W;
	}

	internal float Value(MuseDash1HudProperty property) => Values[(int)property];
}

public sealed class MuseDash1HudClip
{
	private readonly (int Node, MuseDash1HudProperty Property, ParticleCurve Curve)[] curves;
	public readonly float Length;

	/// <summary>
	/// Each (node index, property, keyframes) tuple becomes a curve once, at construction.
	/// </summary>
	public MuseDash1HudClip(float length, params (int, MuseDash1HudProperty, ParticleKeyframe[])[] curves)
	{
		this.curves = curves.Select(curve => (curve.Item1, curve.Item2, new ParticleCurve(curve.Item3))).ToArray();
		Length = length;
	}

	public void Sample(float time, MuseDash1HudNode[] nodes)
	{
		// Clamping holds the last key's values past Length, which is what a holding panel shows;
		// Render returns before sampling at negative times.
		time = Math.Clamp(time, 0f, Length);

		// A later tuple for the same node and property overwrites an earlier one. Node indexes are
		// not checked here, so an out-of-range index throws.
		foreach ((int Node, MuseDash1HudProperty Property, ParticleCurve Curve) in curves)
			nodes[Node].Values[(int)Property] = Curve.Evaluate(time);
	}
}

public sealed class MuseDash1HudPanel
{
	private Vector2F position;
	private float scale;
	/// <summary>
	/// When true, the panel keeps drawing after Time passes the clip's Length, frozen at the clip's
	/// end.
	/// </summary>
	private bool hold;
	private MuseDash1HudClip clip;
	private MuseDash1HudNode[] nodes;
	private const float REFERENCE_WIDTH = 1920f;
	/// <summary>
	/// One entry per node, reused every frame, so a child can read the position, scale and
	/// visibility already computed for its parent.
	/// </summary>
	private readonly Vector2F[] positions;
	private readonly Vector2F[] scales;
	private readonly bool[] visible;

	public MuseDash1HudPanel(Vector2F position, float scale, bool hold, MuseDash1HudClip clip, params MuseDash1HudNode[] nodes)
	{
		this.position = position;
		this.scale = scale;
		this.hold = hold;
		this.clip = clip;
		this.nodes = nodes;
		positions = new Vector2F[this.nodes.Length];
		scales = new Vector2F[this.nodes.Length];
		visible = new bool[this.nodes.Length];
	}

	public bool Playing { get; private set; }
	public float Time { get; set; }

	public void Initialize(Func<string, ITexture> loadTexture)
	{
		foreach (MuseDash1HudNode node in nodes)
			if (node.Sprite != null)
				node.Texture = loadTexture(node.Sprite);
	}

	public void Play()
	{
		Playing = true;
		Time = 0f;
	}

	public void Render(float width, float height)
	{
		// Nothing is drawn before Play, at a negative Time, or past the clip's end unless hold is
		// set.
		if (!Playing || Time < 0f || !hold && Time > clip.Length)
		{
			return;
		}

		foreach (MuseDash1HudNode node in nodes)
			node.ResetValues();

		clip.Sample(Time, nodes);

		// Converts reference pixels to screen pixels; at a width of 1280, unit is 1280 / 1920 ≈
		// 0.667.
		float unit = width / REFERENCE_WIDTH;
		Vector2F center = new Vector2F(width / 2f, height / 2f);

		for (int i = 0; i < nodes.Length; i++)
		{
			MuseDash1HudNode node = nodes[i];
			Vector2F anchor = new Vector2F(node.Value(MuseDash1HudProperty.AnchorX), node.Position.Y);
			Vector2F nodeScale = new Vector2F(node.Value(MuseDash1HudProperty.ScaleX), node.Value(MuseDash1HudProperty.ScaleY));
			// Active is stored and animated as a float, so 0.5 is the cutoff.
			bool active = node.Value(MuseDash1HudProperty.Active) >= 0.5f;
			// A parent must come earlier in nodes, because positions, scales and visible for a
			// later index still hold the previous frame's values at this point.
			Vector2F parentPosition = node.Parent < 0 ? position : positions[node.Parent];
			Vector2F parentScale = node.Parent < 0 ? new Vector2F(scale, scale) : scales[node.Parent];
			visible[i] = active && (node.Parent < 0 || visible[node.Parent]);
			// The child's anchor is scaled by the parent's scale and then offset; a parent at
			// (100, 0) with scale 0.5 and an anchor of (40, 20) gives (120, 10).
			positions[i] = new Vector2F(parentPosition.X + anchor.X * parentScale.X, parentPosition.Y + anchor.Y * parentScale.Y);
			scales[i] = new Vector2F(parentScale.X * nodeScale.X, parentScale.Y * nodeScale.Y);
			if (visible[i])
				MuseDash1HudPanel.Draw(node, positions[i], scales[i], center, unit);
		}
	}

	public void Stop()
	{
		Playing = false;
		Time = 0f;
	}

	public void Think(float dt)
	{
		if (Playing)
			Time += dt;
	}

	/// <summary>
	/// Positions are offsets from the screen center with Y pointing up, which is why the Y values
	/// are subtracted from center.Y.
	/// </summary>
	private static void Draw(MuseDash1HudNode node, Vector2F position, Vector2F scale, Vector2F center, float unit)
	{
		ITexture texture = node.Texture;
		float alpha = node.Value(MuseDash1HudProperty.Alpha);
		float width = node.Value(MuseDash1HudProperty.Width);
		float height = node.Size.H;
		if (texture == null || alpha <= 0f || scale.X <= 0f || scale.Y <= 0f || width <= 0f)
			return;

		// The strip's start relative to the node's position; PivotX 0.5 with width 200 gives -100.
		float left = -node.Value(MuseDash1HudProperty.PivotX) * width;
		// The vertical pivot comes from the node's fixed Pivot.Y, since only the X pivot is
		// animated.
		float top = center.Y - (position.Y + scale.Y * (1f - node.Pivot.Y) * height) * unit;
		float screenHeight = scale.Y * height * unit;

		void DrawRegion(float x, float w, float sU, float eU)
		{
			if (w > 0f)
				Graphics2D.DrawTexturedRectangle(new Vector2F(center.X + (position.X + scale.X * x) * unit, top), new Vector2F(scale.X * w * unit, screenHeight), 0f, default(Vector2F), sU, 0f, eU, 1f, false, false);
		}

		Graphics2D.SetTexture(texture);
		Graphics2D.SetDrawColor(255, 255, 255, (int)(Math.Clamp(alpha, 0f, 1f) * 255f));
		if (node.Border <= 0f)
		{
			DrawRegion(left, width, 0f, 1f);
		}
		else
		{
			// With a border, the texture is cut into three horizontal strips so the end caps keep
			// their width while the middle stretches. With a border of 10, a width of 100 and a
			// 40-texel texture, the caps are 10 wide using U 0–0.25 and 0.75–1, and the middle is
			// 80 wide. The cap width is limited to half the width, so the middle can shrink to 0
			// and DrawRegion then skips it.
			float borderWidth = Math.Min(node.Border, width / 2f);
			float borderU = node.Border / texture.GetWidth();
			DrawRegion(left, borderWidth, 0f, borderU);
			DrawRegion(left + borderWidth, width - borderWidth * 2f, borderU, 1f - borderU);
			DrawRegion(left + width - borderWidth, borderWidth, 1f - borderU, 1f);
		}
	}
}

/*
 * Turns the attachment's vertices into a sampled cubic Bezier polyline in world space, which both
 * render passes and the hover test read. Vertices come in triples of incoming handle, anchor and
 * outgoing handle. BuildCurve refills the shared worldVertices and curvePoints buffers, so each
 * render pass rebuilds them before drawing, while HoverTest rebuilds only when they are empty.
 * Closed, ConstantSpeed and Color are edited through the file's SetProperty, and path constraints
 * read cumulative lengths and flat world coordinates through IPathSource.
 */
using System;
using System.Collections.Generic;
using Nucleus;
using Nucleus.Common;
using Nucleus.Common.Input;
using Nucleus.Common.Types;
using Nucleus.Extensions;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

namespace Nucleus.ModelEditor;

/// <summary>
/// A path (spline) attachment; a cubic Bezier curve through the shape's vertices.
/// </summary>
public class EditorPathAttachment : EditorVertexAttachment, IPathSource
{
	public bool Closed { get; set; }

	public bool ConstantSpeed { get; set; } = true;

	public List<float> Lengths { get; set; } = [];

	const int SAMPLES_PER_CURVE = 24;

	Vector2F[] worldVertices = [];

	readonly List<Vector2F> curvePoints = [];

	float[] computedLengths = [];

	/// <summary>
	/// A valid shape needs at least two whole triples, so 9 vertices give 3 anchors.
	/// </summary>
	public bool HasValidShape { get => ShapeEdges.Count >= 6 && ShapeEdges.Count % 3 == 0; }

	/// <summary>
	/// An open path of n triples has n-1 segments, and closing it adds one that wraps back to the
	/// first anchor; 9 vertices give 2 segments open and 3 closed.
	/// </summary>
	int curveCount { get => ShapeEdges.Count / 3 - (Closed ? 0 : 1); }

	void BuildCurve()
	{
		curvePoints.Clear();
		if (!HasValidShape) { worldVertices = []; return; }
		SetupWorldTransform();
		var local = WorldTransform;
		var count = ShapeEdges.Count;
		// The buffer is reallocated only when the vertex count changes, so it is reused from frame
		// to frame.
		if (worldVertices.Length != count) worldVertices = new Vector2F[count];
		for (var i = 0; i < count; i++) worldVertices[i] = CalculateVertexWorldPosition(local, ShapeEdges[i]);
		for (var curve = 0; curve < curveCount; curve++)
		{
			// Segment k runs from anchor 3k+1 through its outgoing handle 3k+2 and the next
			// incoming handle 3k+3 to anchor 3k+4. With 9 vertices closed, segment 2 uses 7, 8, 0
			// and 1 through the modulo.
			var start = curve * 3 + 1;
			var p0 = worldVertices[start];
			var c1 = worldVertices[start + 1];
			var c2 = worldVertices[(start + 2) % count];
			var p1 = worldVertices[(start + 3) % count];
			// The first anchor is added once, and each segment then adds samples from t=1/24 to
			// t=1. Shared endpoints are therefore not duplicated, and the polyline holds 1 + 24 ×
			// curveCount points.
			if (curve == 0) curvePoints.Add(p0);
			for (var s = 1; s <= SAMPLES_PER_CURVE; s++) curvePoints.Add(Bezier(p0, c1, c2, p1, s / (float)SAMPLES_PER_CURVE));
		}
	}

	static Vector2F Bezier(Vector2F p0, Vector2F c1, Vector2F c2, Vector2F p1, float t)
	{
		var u = 1 - t;
		// Bernstein form of the cubic: at t=0 it returns p0 and at t=1 it returns p1.
		return p0 * (u * u * u) + c1 * (3 * u * u * t) + c2 * (3 * u * t * t) + p1 * (t * t * t);
	}

	public override void Render()
	{
		if (Hidden) return;
		if (!ModelEditor.Active.Editor.ViewportOptions.Visible[2]) return;
		BuildCurve();
		// The curve is still rebuilt before this return, so the overlay and the hover test see
		// current points while the overlay does the drawing.
		if (Selected || Hovered) return;
		var line = Color;
		line.A = 170;
		for (var i = 1; i < curvePoints.Count; i++)
			ViewportDraw.Line(curvePoints[i - 1], curvePoints[i], 1.5f, line);
		for (var i = 1; i < worldVertices.Length; i += 3)
			ViewportDraw.Square(worldVertices[i], 2f, line);
	}

	public override void RenderOverlay()
	{
		if (Hidden) return;
		BuildCurve();
		if (curvePoints.Count == 0) return;
		var color = Hovered && !Selected ? Color.Adjust(0, -0.2f, 0.25f, true) : Color;
		for (var i = 1; i < curvePoints.Count; i++)
			ViewportDraw.Line(curvePoints[i - 1], curvePoints[i], 2.5f, color);

		if (Selected)
		{
			var count = worldVertices.Length;
			if (!Closed)
			{
				var g0 = worldVertices[1];
				var g3 = worldVertices[count - 2];
				var a0 = g0;
				// The guide points from the outgoing handle through the first anchor and beyond
				// it. Dividing by zoom keeps it 60 units long on screen.
				var a1 = g0 + Direction(worldVertices[2], g0) * (60f / ModelEditor.Active.Editor.CameraZoom);
				ViewportDraw.Dashed(a0, a1, 1.5f, color with { A = 160 }, 6, 4);
				var b0 = g3;
				var b1 = g3 + Direction(worldVertices[count - 3], g3) * (60f / ModelEditor.Active.Editor.CameraZoom);
				ViewportDraw.Dashed(b0, b1, 1.5f, color with { A = 160 }, 6, 4);
			}
			var handleColor = new Color(200, 205, 215, 220);
			for (var i = 1; i < count; i += 3)
			{
				var p = worldVertices[i];
				var prev = worldVertices[i - 1];
				var next = worldVertices[(i + 1) % count];

				// On an open path the first anchor has no incoming handle and the last anchor, at
				// count-2, has no outgoing handle.
				var hasPrev = Closed || i > 1;
				var hasNext = Closed || i < count - 2;
				if (hasPrev)
				{
					ViewportDraw.Line(p, prev, 1f, handleColor);
					ViewportDraw.Dot(prev, 3.5f, Nucleus.Common.Types.Color.Black);
					ViewportDraw.Dot(prev, 2.5f, handleColor);
				}
				if (hasNext)
				{
					ViewportDraw.Line(p, next, 1f, handleColor);
					ViewportDraw.Dot(next, 3.5f, Nucleus.Common.Types.Color.Black);
					ViewportDraw.Dot(next, 2.5f, handleColor);
				}
				ViewportDraw.Square(p, 4f, Nucleus.Common.Types.Color.Black);
				ViewportDraw.Square(p, 3f, color);
			}
		}

		foreach (var constraint in GetModel().PathConstraints)
			if (constraint.Target == Slot) constraint.RenderPositionHandle();
	}

	static Vector2F Direction(Vector2F from, Vector2F to)
	{
		var d = to - from;
		var len = d.Length;
		// A handle lying on its anchor gives a zero direction, so its guide collapses to a point.
		return len < 0.0001f ? Vector2F.Zero : d / len;
	}

	public override bool HoverTest(Vector2F gridPos)
	{
		// This uses the points left by the last render and rebuilds only if fewer than two exist.
		if (curvePoints.Count < 2) BuildCurve();
		var threshold = 6f / ModelEditor.Active.Editor.CameraZoom;
		for (var i = 1; i < curvePoints.Count; i++)
			if (DistanceToSegment(gridPos, curvePoints[i - 1], curvePoints[i]) < threshold) return true;
		return false;
	}

	static float DistanceToSegment(Vector2F p, Vector2F a, Vector2F b)
	{
		var ab = b - a;
		var lenSq = ab.X * ab.X + ab.Y * ab.Y;
		// The point is projected onto the segment and clamped to its ends; a zero-length segment
		// measures to a.
		var t = lenSq <= 0 ? 0 : Math.Clamp(Vector2F.Dot(p - a, ab) / lenSq, 0, 1);
		var closest = a + ab * t;
		return p.Distance(closest);
	}

	public override void BuildProperties(Panel props, PreUIDeterminations determinations)
	{
		base.BuildProperties(props, determinations);
		var file = ModelEditor.Active.File;

		var pathRow = PropertiesPanel.NewRow(props, "Path", "models/path.png");
		PropertiesPanel.AddLabeledCheckbox(pathRow, "Closed", Closed).OnCheckedChanged += s =>
			file.SetProperty(this, "closed", s.Checked, () => Closed, v => Closed = v);
		PropertiesPanel.AddLabeledCheckbox(pathRow, "Constant speed", ConstantSpeed).OnCheckedChanged += s =>
			file.SetProperty(this, "constant speed", s.Checked, () => ConstantSpeed, v => ConstantSpeed = v);
		// The path checkboxes stop taking mouse input while the editor is in animation mode.
		pathRow.Thinking += _ => pathRow.SetMouseInputEnabled(!ModelEditor.Active.AnimationMode);

		var lengthRow = PropertiesPanel.AddInternalPropPanel(PropertiesPanel.NewRow(props, "Length", "models/bonelength.png"));
		var lengthLabel = new Label(lengthRow) { Dock = Dock.Right };
		lengthLabel.SetTextAlignment(Anchor.MiddleRight);
		lengthLabel.TextSize = 18;
		lengthLabel.Thinking += _ =>
		{
			var lengths = CurveLengths();
			// The last entry is the cumulative length of the whole path.
			lengthLabel.Text = (lengths.Length == 0 ? "-" : $"{lengths[^1]:0.00}");
		};

		var colorSelector = PropertiesPanel.AddColorSelector(PropertiesPanel.NewRow(props, "Color", "models/colorwheel.png"), Color);
		colorSelector.SelectedColor = Color;
		colorSelector.OnColorChanged += (Nucleus.UI.Elements.ColorSelector a, ref Nucleus.Common.Types.Color newColor)
			=> file.SetProperty(this, "color", newColor, () => Color, v => Color = v);
	}

	public override void BuildOperators(Panel buttons, PreUIDeterminations determinations)
	{
		PropertiesPanel.ButtonIcon(buttons, "Freeze", "models/path.png",
			(e, _) => ModelEditor.Active.File.FreezeVertexAttachment(this));
		PropertiesPanel.ButtonIcon(buttons, "Reverse", "models/path.png",
			(e, _) => ModelEditor.Active.File.ReversePath(this));
		base.BuildOperators(buttons, determinations);
	}

	float[] CurveLengths()
	{
		var count = HasValidShape ? curveCount : 0;
		if (count <= 0) return [];

		// Stored lengths are returned unchanged when there is exactly one per segment; any other
		// count falls through to sampling.
		if (Lengths.Count == count)
		{
			if (computedLengths.Length != count) computedLengths = new float[count];
			for (var i = 0; i < count; i++) computedLengths[i] = Lengths[i];
			return computedLengths;
		}

		if (computedLengths.Length != count) computedLengths = new float[count];
		// Only the attachment's own Position, Rotation and Scale are applied here, not the
		// WorldTransform used for drawing.
		var local = Transformation.CalculateWorldTransformation(Position, Rotation, Scale, Vector2F.Zero, TransformMode.Normal);
		var shapeCount = ShapeEdges.Count;
		var total = 0f;
		for (var curve = 0; curve < count; curve++)
		{
			var start = curve * 3 + 1;
			var p0 = Vertex(start, local, shapeCount);
			var c1 = Vertex(start + 1, local, shapeCount);
			var c2 = Vertex(start + 2, local, shapeCount);
			var p1 = Vertex(start + 3, local, shapeCount);
			var prev = p0;
			// Each segment is measured with 32 chords. The running total is never reset, so
			// entries are cumulative: segments of 10 and 20 give [10, 30].
			for (var s = 1; s <= 32; s++)
			{
				var sample = Bezier(p0, c1, c2, p1, s / 32f);
				total += prev.Distance(sample);
				prev = sample;
			}
			computedLengths[curve] = total;
		}
		return computedLengths;
	}

	Vector2F Vertex(int i, Transformation local, int count)
	{
		// The modulo lets the closing segment read vertex 0 as its last handle and vertex 1 as its
		// end anchor.
		var edge = ShapeEdges[i % count];
		return local.LocalToWorld(edge.X, edge.Y);
	}

	float[] IPathSource.Lengths { get => CurveLengths(); }

	/// <summary>
	/// Counted in floats, with an X and a Y for each vertex.
	/// </summary>
	int IPathSource.WorldVerticesLength { get => ShapeEdges.Count * 2; }

	void IPathSource.ComputeWorldVertices(int start, int count, float[] world, int offset)
	{
		SetupWorldTransform();
		var local = WorldTransform;
		// The start and count arrive in float units and are halved into vertex indices, so start 6
		// and count 12 write vertices 3 to 8 into world[offset] through world[offset+11].
		var start2 = start / 2;
		count /= 2;
		for (var i = 0; i < count; i++)
		{
			var pos = CalculateVertexWorldPosition(local, ShapeEdges[start2 + i]);
			world[offset + i * 2] = pos.X;
			world[offset + i * 2 + 1] = pos.Y;
		}
	}

	public override string SingleName { get => "path"; }

	public override string PluralName { get => "paths"; }

	public override string EditorIcon { get => "models/path.png"; }
}

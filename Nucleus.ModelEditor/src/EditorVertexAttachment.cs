/*
 * Attachments shaped by vertices (meshes, paths): their outline vertices, optional weights that
 * bind vertices to bones, and the vertices selected for editing. Also a mesh (an image on
 * triangles, with inner points) and one vertex and one bone's weights.
 */
using Newtonsoft.Json;
using Nucleus.UI;
using Raylib_cs;
using Color = Nucleus.Common.Types.Color;

namespace Nucleus.ModelEditor;

public abstract class EditorVertexAttachment : EditorAttachment
{
	public List<EditorVertex> ShapeEdges { get; set; } = [];
	public List<EditorVertex>? SourceTriangles { get; set; }
	public List<EditorWeights> Weights { get; set; } = [];

	[JsonIgnore] public HashSet<EditorVertex> SelectedVertices { get; } = [];

	public virtual IEnumerable<EditorVertex> GetVertices() => ShapeEdges;

	/// <summary>The attachment whose vertices this one's setup geometry is.</summary>
	[JsonIgnore] public virtual EditorVertexAttachment GeometrySource => this;
	public EditorVertex? VertexAt(int index) => index < 0 ? null : GetVertices().ElementAtOrDefault(index);
	public int IndexOfVertex(EditorVertex vertex) => GetVertices().ToList().IndexOf(vertex);

	/// <summary>The attachment whose deform keys move this one's vertices.</summary>
	[JsonIgnore] public virtual EditorVertexAttachment DeformAttachment => this;

	/// <summary>Drops what is derived from the vertices: the triangles, both computed and imported.</summary>
	public virtual void Invalidate()
	{
		triangles = null;
		SourceTriangles = null;
	}

	[JsonIgnore] private List<EditorVertex>? triangles;
	/// <summary>The mesh's triangles as vertex triples: the imported ones, else the hull's triangulation.</summary>
	[JsonIgnore] public IList<EditorVertex> Triangles => SourceTriangles ?? (triangles ??= MeshTriangulation.Triangulate(ShapeEdges, GetVertices()));
	public void RefreshDelaunator() => triangles = null;

	/// <summary>The colour a bone's weights are drawn in: hues spread by the bone's place in the list.</summary>
	public Color WeightColor(EditorWeights weights) => new Color(230, 70, 70).Adjust(Weights.IndexOf(weights) * 137.5f % 360);

	/// <summary>The bones' shares of a vertex that the Weights tool shows: with weights_selected,
	/// only a selected vertex's, and only the selected bones'.</summary>
	public IEnumerable<(EditorWeights Weights, float Share)> ShownWeights(EditorVertex vertex)
	{
		bool selectedOnly = WeightsPanel.weights_selected.GetBool();
		if (selectedOnly && !SelectedVertices.Contains(vertex)) yield break;
		foreach (EditorWeights weights in Weights)
			if (weights.TryGetVertexWeight(vertex) is > 0 and float share
				&& (!selectedOnly || ModelEditor.Active.Weights.SelectedBones.Any(b => b.Bone == weights.Bone)))
				yield return (weights, share);
	}

	/// <summary>The Weights tool's overlay: each triangle filled with its vertices' bone colours,
	/// mixed by their shares; the image shows through.</summary>
	public void RenderWeights()
	{
		if (Weights.Count == 0 || !EngineCore.WindowOpen) return;
		Rlgl.SetTexture(Rlgl.GetTextureIdDefault());
		Rlgl.Begin(DrawMode.Triangles);
		foreach (EditorVertex vertex in Triangles)
		{
			float r = 0, g = 0, b = 0, total = 0;
			foreach (var (weights, share) in ShownWeights(vertex))
			{
				Color color = WeightColor(weights);
				r += color.R * share; g += color.G * share; b += color.B * share; total += share;
			}
			total = MathF.Max(total, 1e-6f);
			Rlgl.Color4ub((byte)(r / total), (byte)(g / total), (byte)(b / total), (byte)(170 * MathF.Min(total, 1)));
			Vector2F at = WorldOf(vertex);
			Rlgl.Vertex2f(at.X, at.Y);
		}
		Rlgl.End();
		Rlgl.SetTexture(0);
	}

	/// <summary>A vertex in the world as last placed: see <see cref="CalculateVertexWorldPosition"/>.</summary>
	public Vector2F WorldOf(EditorVertex vertex) => CalculateVertexWorldPosition(WorldTransform, vertex);

	/// <summary>Offsets an animation's deform keys add to unweighted vertices, and to weighted ones per bone.</summary>
	[JsonIgnore] public Dictionary<EditorVertex, Vector2F>? CurrentDeform { get; set; }
	[JsonIgnore] public Dictionary<(EditorVertex, EditorBone), Vector2F>? CurrentBoneDeform { get; set; }

	/// <summary>A vertex in the world: through the attachment's transform, or, when weighted, as the
	/// weighted sum of its bound position on each bone; deform offsets included.</summary>
	public Vector2F CalculateVertexWorldPosition(Transformation transform, EditorVertex vertex)
	{
		Vector2F world = Vector2F.Zero;
		bool weighted = false;
		foreach (EditorWeights weights in Weights)
		{
			int index = weights.Vertices.IndexOf(vertex);
			if (index < 0) continue;
			weighted = true;
			Vector2F local = weights.Positions[index];
			if (CurrentBoneDeform?.TryGetValue((vertex, weights.Bone), out Vector2F offset) == true) local += offset;
			world += weights.Bone.WorldTransform.LocalToWorld(local) * weights.Weights[index];
		}
		if (weighted) return world;
		Vector2F own = new(vertex.X, vertex.Y);
		if (CurrentDeform?.TryGetValue(vertex, out Vector2F deform) == true) own += deform;
		return transform.LocalToWorld(own);
	}
}

public class EditorMeshAttachment : EditorVertexAttachment
{
	public string? Path { get; set; }
	public List<EditorVertex> SteinerPoints { get; set; } = [];
	/// <summary>The mesh this one shares its geometry with, if linked.</summary>
	public EditorMeshAttachment? LinkedParent { get; set; }
	public bool InheritDeform { get; set; } = true;
	[JsonIgnore] public override EditorVertexAttachment DeformAttachment => LinkedParent != null && InheritDeform ? LinkedParent : this;
	[JsonIgnore] public override EditorVertexAttachment GeometrySource => LinkedParent ?? this;
	public override string SingleName => "mesh";
	public override string PluralName => "meshes";
	public override IEnumerable<EditorVertex> GetVertices() => ShapeEdges.Concat(SteinerPoints);

	public override void Render()
	{
		if (!ModelEditor.Active.Editor.ViewportOptions.Visible[1]) return;
		SetupWorldTransform();
		IList<EditorVertex> triangles = Triangles;
		DrawTriangles(Path, [.. triangles.Select(WorldOf)], [.. triangles.Select(v => new Vector2F(v.U, v.V))]);
	}

	public override void RenderOverlay()
	{
		if (!Selected && !Hovered) return;
		SetupWorldTransform();
		Color color = Selected ? new(120, 190, 255) : Color.White;
		IList<EditorVertex> triangles = Triangles;
		for (int i = 0; i + 2 < triangles.Count; i += 3)
			DrawOutline([WorldOf(triangles[i]), WorldOf(triangles[i + 1]), WorldOf(triangles[i + 2])], 1, color with { A = 90 });
		DrawOutline([.. ShapeEdges.Select(WorldOf)], Selected ? 2 : 1, color);
	}

	public override bool HoverTest(Vector2F gridPos)
	{
		SetupWorldTransform();
		return Inside([.. ShapeEdges.Select(WorldOf)], gridPos);
	}

	public override void BuildProperties(Panel props, PreUIDeterminations determinations) => BuildImageProperties(props, Path);
}

public class EditorVertex : IEditorType
{
	public EditorVertexAttachment Attachment { get; set; } = null!;
	public float X { get; set; }
	public float Y { get; set; }
	public float U { get; set; }
	public float V { get; set; }
	/// <summary>The vertices this one shares a fixed edge with.</summary>
	public HashSet<EditorVertex> ConstrainedHashSet { get; set; } = [];
	[JsonIgnore] public bool HasConstrainedEdges => ConstrainedHashSet.Count > 0;
	[JsonIgnore] public IEnumerable<EditorVertex> ConstrainedVertices => ConstrainedHashSet;

	[JsonIgnore] public bool Hovered { get; set; }
	[JsonIgnore] public bool Selected { get; set; }
	[JsonIgnore] public bool Hidden { get; set; }

	public string SingleName => "vertex";
	public string PluralName => "vertices";
	public string GetName() => $"{Attachment.Name} vertex {Attachment.GetVertices().ToList().IndexOf(this)}";
	public EditorModel GetModel() => Attachment.GetModel();
	public bool CanHide() => false;
	public bool CanRename() => false;
	public bool IsNameTaken(string name) => false;
	public EditorResult Rename(string newName) => EditorResult.NotApplicable;
	public void BuildOperators(Panel buttons, PreUIDeterminations determinations) { }
}

public class EditorWeights
{
	public EditorBone Bone { get; set; } = null!;
	public List<EditorVertex> Vertices { get; set; } = [];
	public List<float> Weights { get; set; } = [];
	public List<Vector2F> Positions { get; set; } = [];
	public bool Locked { get; set; }

	/// <summary>The vertex's weight on this bone, 0 if it has none.</summary>
	public float TryGetVertexWeight(EditorVertex vertex)
	{
		int index = Vertices.IndexOf(vertex);
		return index < 0 ? 0 : Weights[index];
	}

	public bool TryGetVertexPosition(EditorVertex vertex, out Vector2F position) => TryGetVertexInfo(vertex, out _, out position);

	public bool TryGetVertexInfo(EditorVertex vertex, out float weight, out Vector2F position)
	{
		int index = Vertices.IndexOf(vertex);
		weight = index < 0 ? 0 : Weights[index];
		position = index < 0 ? Vector2F.Zero : Positions[index];
		return index >= 0;
	}

	public void SetVertexWeight(EditorVertex vertex, float weight) => Weights[Entry(vertex)] = weight;
	public void SetVertexPos(EditorVertex vertex, Vector2F position) => Positions[Entry(vertex)] = position;

	/// <summary>The vertex's index, adding it with no weight at the origin if missing.</summary>
	private int Entry(EditorVertex vertex)
	{
		int index = Vertices.IndexOf(vertex);
		if (index >= 0) return index;
		Vertices.Add(vertex);
		Weights.Add(0);
		Positions.Add(Vector2F.Zero);
		return Vertices.Count - 1;
	}
}

/// <summary>A clipping polygon: the slots from its own up to the end slot are drawn clipped by it.</summary>
public class EditorClippingAttachment : EditorVertexAttachment
{
	public EditorSlot? EndSlot { get; set; }
	public override string SingleName => "clipping";
	public override string PluralName => "clippings";

	public override void Render()
	{
		if (!ModelEditor.Active.Editor.ViewportOptions.Visible[2]) return;
		SetupWorldTransform();
		DrawOutline([.. ShapeEdges.Select(WorldOf)], Selected ? 2.5f : Hovered ? 2 : 1.5f, Selected ? new(120, 190, 255) : Color);
	}

	public override bool HoverTest(Vector2F gridPos)
	{
		SetupWorldTransform();
		return Inside([.. ShapeEdges.Select(WorldOf)], gridPos);
	}

	public override void BuildProperties(Panel props, PreUIDeterminations determinations)
	{
		var end = PropertiesPanel.NewRow(props, "End slot");
		PropertiesPanel.AddComboBox(end, EndSlot, GetModel().Slots, s => s?.Name ?? "(last)", s =>
			ModelEditor.Active.File.SetProperty(this, "end slot", s, () => EndSlot, x => EndSlot = x));
	}
}

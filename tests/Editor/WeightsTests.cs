/*
 * Mesh weights in the editor, headless: binding a mesh through the Weights view's operator and
 * undoing it, and the mesh triangulation keeping a constrained edge.
 */
using Nucleus;
using Nucleus.Core;
using Nucleus.ModelEditor;
using Nucleus.Types;

namespace Tests.Editor;

public class WeightsTests
{
	private readonly ModelEditor editor = new();

	public WeightsTests()
	{
		EngineCore.RunStaticConstructors();
		EditorTests.DefaultLayouts();
		EngineCore.LoadLevel(editor);
	}

	/// <summary>
	/// Each point becomes one hull vertex owned by the mesh. The mesh is not given a slot here; the
	/// caller attaches it when it needs one.
	/// </summary>
	private static EditorMeshAttachment Mesh(params (float X, float Y)[] hull)
	{
		var mesh = new EditorMeshAttachment { Name = "mesh" };
		foreach (var (x, y) in hull) mesh.ShapeEdges.Add(new EditorVertex { Attachment = mesh, X = x, Y = y });
		return mesh;
	}

	[Fact]
	public void BindingAMeshToABoneWeightsEveryVertexAndUndoes()
	{
		EditorFile file = editor.File;
		EditorBone bone = file.AddBone(file.Models[0], file.Models[0].Root).ResultOrThrow;
		EditorSlot slot = file.AddSlot(file.Models[0], bone).ResultOrThrow;
		EditorMeshAttachment mesh = Mesh((0, 0), (10, 0), (10, 10), (0, 10));
		mesh.Slot = slot;
		slot.Attachments.Add(mesh);
		editor.Actions.Flush();
		editor.Host.Open("weights");
		editor.SelectObject(mesh);
		// One frame runs with the weights view open and the mesh selected before the operator is
		// started on it.
		editor.Frame(new FrameState { WindowWidth = 1600, WindowHeight = 900 }, 0);

		PropertiesPanel.StartOperator(new BindOperator());
		// Selecting the bone binds the mesh to it, so each of the four vertices gets weight 1
		// toward that single bone. Undo leaves Weights empty.
		file.ActiveOperator!.Selected(editor, bone);
		editor.Actions.Flush();
		Assert.All(mesh.ShapeEdges, v => Assert.Equal(1f, mesh.Weights.Single().TryGetVertexWeight(v)));

		editor.Actions.Undo();
		Assert.Empty(mesh.Weights);
	}

	[Fact]
	public void AConstrainedEdgeIsKeptWhereDelaunayWouldCutTheOtherWay()
	{
		// A flat rhombus: Delaunay joins the short diagonal (top-bottom); the long one is constrained.
		EditorMeshAttachment mesh = Mesh((-10, 0), (0, -1), (10, 0), (0, 1));
		var (left, bottom, right, top) = (mesh.ShapeEdges[0], mesh.ShapeEdges[1], mesh.ShapeEdges[2], mesh.ShapeEdges[3]);
		// Triangles holds three vertex entries per triangle. Splitting the rhombus along
		// top-bottom puts top in both triangles.
		Assert.Equal(2, mesh.Triangles.Count(v => v == top));

		left.ConstrainedHashSet.Add(right);
		// The constraint is recorded only in left's set. After the rebuild there are two
		// triangles, left-bottom-right and left-right-top, so top appears once and left appears
		// twice.
		mesh.RefreshDelaunator();
		Assert.Equal(6, mesh.Triangles.Count);
		Assert.Equal(1, mesh.Triangles.Count(v => v == top));
		Assert.Equal(2, mesh.Triangles.Count(v => v == left));
	}
}

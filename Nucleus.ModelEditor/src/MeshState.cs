/*
 * Snapshots a vertex attachment's mesh data so an undo or redo step can compare and restore it.
 * The data covers hull edge order, steiner points when it is an EditorMeshAttachment, each
 * vertex's position, UV and constrained set, every weights entry's lists, and the source
 * triangles. Capture builds the snapshot. Matches compares references, sequences and exact float
 * values against the live attachment. Restore writes everything back onto the same vertex and
 * weights objects, calls Invalidate, then drops selected vertices that are neither hull nor
 * steiner points.
 */
namespace Nucleus.ModelEditor;

using System.Collections.Generic;
using System.Linq;
using Nucleus.Types;

public class MeshState
{
    public EditorVertexAttachment Attachment { get; }
    private readonly EditorVertex[] hull;
    /// <summary>
    /// Null when the attachment is not an EditorMeshAttachment, which makes Matches and Restore
    /// skip steiner handling.
    /// </summary>
    private readonly EditorVertex[]? steiner;
    /// <summary>
    /// Vertex references are kept alongside copied values, so Restore mutates the same vertex
    /// objects rather than replacing them.
    /// </summary>
    private readonly ( EditorVertex Vertex, float X, float Y, float U, float V, EditorVertex[] Constrained )[] vertices;
    private readonly ( EditorWeights Weights, EditorVertex[] Vertices, float[] Values, Vector2F[] Positions )[] weights;
    private readonly EditorVertex[]? source;
    private MeshState( EditorVertexAttachment attachment )
    {
        this.Attachment = attachment;
        this.hull = attachment.ShapeEdges.ToArray();
        this.steiner = attachment is EditorMeshAttachment mesh ? mesh.SteinerPoints.ToArray() : null;

        var vertices = new List<(EditorVertex, float, float, float, float, EditorVertex[])>();
        foreach( var vertex in attachment.GetVertices() )
        {
            vertices.Add( (vertex, vertex.X, vertex.Y, vertex.U, vertex.V, vertex.ConstrainedHashSet.ToArray()) );
        }
        this.vertices = vertices.ToArray();

        var weights = new List<(EditorWeights, EditorVertex[], float[], Vector2F[])>();
        foreach( var weight in attachment.Weights )
        {
            weights.Add( (weight, weight.Vertices.ToArray(), weight.Weights.ToArray(), weight.Positions.ToArray()) );
        }
        this.weights = weights.ToArray();

        // A null SourceTriangles stays null here, so Matches can tell a missing list from an empty
        // one.
        this.source = attachment.SourceTriangles?.ToArray();
    }

    public static MeshState Capture( EditorVertexAttachment attachment )
        => new MeshState( attachment );

    /// <summary>
    /// True if the attachment hasn't been changed this undo step/this redo step.
    /// </summary>
    public bool Matches( EditorVertexAttachment now )
    {
        if( now != Attachment
            || !now.ShapeEdges.SequenceEqual( hull ) ) 
                return false;

        // The cast relies on the earlier reference check, since steiner is only non-null when the
        // captured attachment was a mesh.
        if( steiner != null
            && !((EditorMeshAttachment) now).SteinerPoints.SequenceEqual( steiner ) )
                return false;

        foreach( var v in vertices )
        {
            var t = v.Vertex;
            // Exact float comparison, so any movement of a captured vertex counts as a change.
            if( t.X != v.X || t.Y != v.Y || t.U != v.U || t.V != v.V || !t.ConstrainedHashSet.SetEquals( v.Constrained ) )
                return false;
        }

        // The count is checked first so the indexed loop can't run past the live list.
        if( now.Weights.Count != weights.Length )
            return false;
        for( var i = 0; i < weights.Length; i++ )
        {
            var (w, vs, ws, ps) = weights[ i ];
            var n = now.Weights[ i ];
            if( n != w || !n.Vertices.SequenceEqual( vs ) || !n.Weights.SequenceEqual( ws )
                    || !n.Positions.SequenceEqual( ps ) )
                return false;
        }

        // Null and non-null never match; e.g. a snapshot of null against a live empty list returns
        // false.
        return source == null
            ? now.SourceTriangles == null
            : now.SourceTriangles != null && now.SourceTriangles.SequenceEqual( source );
    }

    /// <summary>
    /// Restore the captured shape, vertices, weights and triangles, and drop any selected
    /// vertices that are no longer part of the mesh.
    /// </summary>
    public void Restore()
    {
        var att = this.Attachment;

        att.ShapeEdges.Clear();
        att.ShapeEdges.AddRange( this.hull );
        if( this.steiner != null && att is EditorMeshAttachment mesh )
        {
            mesh.SteinerPoints.Clear();
            mesh.SteinerPoints.AddRange( this.steiner );
        }

        foreach( var (vertex, x, y, u, v, constrained) in this.vertices )
        {
            vertex.X = x;
            vertex.Y = y;
            vertex.U = u;
            vertex.V = v;
            vertex.ConstrainedHashSet.Clear();
            vertex.ConstrainedHashSet.UnionWith( constrained );
        }

        // The same EditorWeights objects are re-added, each given new lists copied from the
        // snapshot so later edits can't reach the stored arrays.
        att.Weights.Clear();
        foreach( var (weights, vertices, values, positions) in this.weights )
        {
            weights.Vertices = vertices.ToList();
            weights.Weights = values.ToList();
            weights.Positions = positions.ToList();
            att.Weights.Add( weights );
        }

        // SourceTriangles is assigned after Invalidate.
        att.Invalidate();
        att.SourceTriangles = this.source == null ? null : this.source.ToList();

        // Hull and steiner vertices make up the set of vertices a selection may still contain
        // after restoring.
        var legitimate = new HashSet<EditorVertex>();
        foreach( var vertex in hull )
        {
            legitimate.Add( vertex );
        }
        if( steiner != null )
        {
            legitimate.UnionWith( steiner );
        }

        // Removals are collected first so SelectedVertices isn't modified while it is being
        // enumerated.
        var remove = new List<EditorVertex>();
        foreach( var vertex in att.SelectedVertices )
        {
            if( !legitimate.Contains( vertex ) )
            {
                remove.Add( vertex );
            }
        }
        foreach( var vertex in remove )
        {
            att.SelectedVertices.Remove( vertex );
            // The vertex always leaves the attachment's set, and is also unselected through the
            // editor if it still reports Selected.
            if( vertex.Selected )
            {
                ModelEditor.Active.UnselectObject( vertex );
            }
        }
    }
}

/*
 * A mesh's triangles from its outline: the hull ring cut into ears, the inner (Steiner) points
 * added by splitting the triangles that hold them, then edges flipped towards Delaunay, keeping
 * hull edges and forcing the vertices' constrained edges.
 */
namespace Nucleus.ModelEditor;

public static class MeshTriangulation
{
	const float EPSILON = 1e-6f;

	/// <summary>Vertex triples, counter-clockwise; points outside the hull are left out.</summary>
	public static List<EditorVertex> Triangulate(IList<EditorVertex> hull, IEnumerable<EditorVertex> vertices)
	{
		var tris = new List<EditorVertex[]>();
		if (hull.Count < 3) return [];
		var ring = hull.Distinct().ToList();
		if (Area(ring) < 0) ring.Reverse();
		ClipEars(ring, tris);

		foreach (var point in vertices.Distinct().Where(v => !ring.Contains(v)))
		{
			var holders = tris.Where(t => Contains(t, point)).ToList();
			foreach (var t in holders)
			{
				tris.Remove(t);
				for (int i = 0; i < 3; i++)
				{
					var split = new[] { t[i], t[(i + 1) % 3], point };
					if (Cross(split[0], split[1], split[2]) > EPSILON) tris.Add(split);
				}
			}
		}

		var fixedEdges = new HashSet<(EditorVertex, EditorVertex)>();
		void Fix(EditorVertex a, EditorVertex b) { fixedEdges.Add((a, b)); fixedEdges.Add((b, a)); }
		for (int i = 0; i < ring.Count; i++) Fix(ring[i], ring[(i + 1) % ring.Count]);
		foreach (var v in ring.Concat(vertices))
			foreach (var other in v.ConstrainedHashSet) Fix(v, other);

		// Constrained edges missing from the triangulation are made by flipping the edges that cross them.
		foreach (var (a, b) in fixedEdges)
			for (int guard = 0; guard < 4 * tris.Count && !HasEdge(tris, a, b); guard++)
				if (!FlipOne(tris, (p, q) => !fixedEdges.Contains((p, q)) && Crosses(p, q, a, b), (_, _, _, _) => true)) break;

		// Lawson flips: an edge whose opposite point lies in the other triangle's circumcircle is turned.
		for (int guard = 0; guard < 16 * tris.Count * tris.Count; guard++)
			if (!FlipOne(tris, (p, q) => !fixedEdges.Contains((p, q)), InCircle)) break;

		return tris.SelectMany(t => t).ToList();
	}

	static void ClipEars(List<EditorVertex> polygon, List<EditorVertex[]> tris)
	{
		var left = polygon.ToList();
		while (left.Count > 3)
		{
			int ear = -1;
			for (int i = 0; i < left.Count && ear < 0; i++)
			{
				var (a, b, c) = (left[(i + left.Count - 1) % left.Count], left[i], left[(i + 1) % left.Count]);
				if (Cross(a, b, c) > EPSILON && !left.Any(p => p != a && p != b && p != c && Contains([a, b, c], p)))
					ear = i;
			}
			// A degenerate ring with no ear still loses a corner, so the loop ends.
			if (ear < 0) ear = 0;
			var tri = new[] { left[(ear + left.Count - 1) % left.Count], left[ear], left[(ear + 1) % left.Count] };
			if (Cross(tri[0], tri[1], tri[2]) > EPSILON) tris.Add(tri);
			left.RemoveAt(ear);
		}
		if (Cross(left[0], left[1], left[2]) > EPSILON) tris.Add([.. left]);
	}

	/// <summary>Flips the first shared edge that passes the filter and whose quad is convex and wants it.</summary>
	static bool FlipOne(List<EditorVertex[]> tris, Func<EditorVertex, EditorVertex, bool> edgeFilter,
		Func<EditorVertex, EditorVertex, EditorVertex, EditorVertex, bool> wants)
	{
		for (int i = 0; i < tris.Count; i++)
			for (int e = 0; e < 3; e++)
			{
				var (a, b, c) = (tris[i][e], tris[i][(e + 1) % 3], tris[i][(e + 2) % 3]);
				if (!edgeFilter(a, b)) continue;
				int j = tris.FindIndex(t => t != tris[i] && Array.IndexOf(t, a) >= 0 && Array.IndexOf(t, b) >= 0);
				if (j < 0) continue;
				var d = tris[j].First(v => v != a && v != b);
				if (Cross(c, a, d) <= EPSILON || Cross(d, b, c) <= EPSILON || !wants(a, b, c, d)) continue;
				tris[i] = [c, a, d];
				tris[j] = [d, b, c];
				return true;
			}
		return false;
	}

	/// <summary>Whether d lies inside the circumcircle of the counter-clockwise triangle a, b, c.</summary>
	static bool InCircle(EditorVertex a, EditorVertex b, EditorVertex c, EditorVertex d)
	{
		double ax = a.X - d.X, ay = a.Y - d.Y, bx = b.X - d.X, by = b.Y - d.Y, cx = c.X - d.X, cy = c.Y - d.Y;
		return (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay)
			+ (cx * cx + cy * cy) * (ax * by - bx * ay) > EPSILON;
	}

	static bool Crosses(EditorVertex p, EditorVertex q, EditorVertex a, EditorVertex b)
		=> p != a && p != b && q != a && q != b
			&& Math.Sign(Cross(a, b, p)) * Math.Sign(Cross(a, b, q)) < 0
			&& Math.Sign(Cross(p, q, a)) * Math.Sign(Cross(p, q, b)) < 0;

	static bool HasEdge(List<EditorVertex[]> tris, EditorVertex a, EditorVertex b)
		=> tris.Any(t => Array.IndexOf(t, a) >= 0 && Array.IndexOf(t, b) >= 0);

	static bool Contains(EditorVertex[] t, EditorVertex p)
		=> Cross(t[0], t[1], p) >= -EPSILON && Cross(t[1], t[2], p) >= -EPSILON && Cross(t[2], t[0], p) >= -EPSILON;

	static float Cross(EditorVertex a, EditorVertex b, EditorVertex c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

	static float Area(List<EditorVertex> ring)
	{
		float sum = 0;
		for (int i = 0; i < ring.Count; i++)
			sum += ring[i].X * ring[(i + 1) % ring.Count].Y - ring[(i + 1) % ring.Count].X * ring[i].Y;
		return sum / 2;
	}
}

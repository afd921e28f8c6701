/*
 * Maintains per-bone vertex weights on a mesh attachment: binding and unbinding bones, hand edits,
 * normalization, automatic weighting, smoothing and pruning. Most operations first compute each
 * vertex's world position from the attachment's world transform, then store that position on each
 * bone's weights in the bone's local space, either for every vertex or only for vertices that lack
 * one. Weights at a vertex are kept summing to one where possible. Locked bones keep their value,
 * and unlocked bones share the remaining budget of one minus the locked total. Bind hands off to
 * automatic weighting when it created every weights entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nucleus.Types;

namespace Nucleus.ModelEditor
{
  public static class MeshWeights
  {
    /// <summary>
    /// Exponent of the inverse-power falloff in Auto, where distances under 1 count as 1; a
    /// distance of 2 gives an influence of 1/16.
    /// </summary>
    const float FALLOFF = 4f;
    /// <summary>
    /// Normalized influences below this fraction are zeroed in Auto before the rest are rescaled.
    /// </summary>
    const float PRUNE = 0.01f;

    /// <summary>
    /// Returns a map from each vertex to its world position under the attachment's current world
    /// transform.
    /// </summary>
    static Dictionary<EditorVertex, Vector2F> WorldPositions(EditorVertexAttachment attachment)
    {
      // Must run first so that WorldTransform reflects the current pose when the positions are
      // read.
      attachment.SetupWorldTransform();
      var world = new Dictionary<EditorVertex, Vector2F>();
      foreach (var vertex in attachment.GetVertices())
      {
        world[vertex] = attachment.CalculateVertexWorldPosition(attachment.WorldTransform, vertex);
      }
      return world;
    }

    /// <summary>
    /// Records each vertex's world position on the weights, converted into the weights' bone's
    /// local space; with onlyMissing, positions already stored are kept as they are.
    /// </summary>
    static void SetPositions(EditorWeights weights, Dictionary<EditorVertex, Vector2F> world, bool onlyMissing)
    {
      foreach (var (vertex, position) in world)
      {
        if (onlyMissing && weights.TryGetVertexPosition(vertex, out _)) continue;
        // A foreach variable cannot be passed by ref, so WorldToLocal gets a local copy.
        var point = position;
        weights.SetVertexPos(vertex, weights.Bone.WorldTransform.WorldToLocal(ref point));
      }
    }

    /// <summary>
    /// Adds a weights entry for each bone that is not yet bound and returns only the entries
    /// created here.
    /// </summary>
    public static List<EditorWeights> Bind(EditorVertexAttachment attachment, IEnumerable<EditorBone> bones)
    {
      var world = WorldPositions(attachment);
      var created = new List<EditorWeights>();
      foreach (var bone in bones)
      {
        // A bone that already has weights on this attachment is skipped, so duplicates in bones
        // add nothing.
        if (attachment.Weights.Any(x => x.Bone == bone)) continue;
        var weights = new EditorWeights { Bone = bone };
        SetPositions(weights, world, false);
        attachment.Weights.Add(weights);
        created.Add(weights);
      }
      // Older entries only get positions for vertices they lack, so their existing bind positions
      // stay.
      foreach (var weights in attachment.Weights)
      {
        SetPositions(weights, world, true);
      }
      // Equal counts mean the attachment had no weights before this call; when bones are added to
      // an already weighted mesh, the weights are left for the user to edit.
      if (created.Count > 0 && created.Count == attachment.Weights.Count)
      {
        // First binding of an unbound mesh: weight it from where the bones are.
        Auto(attachment, null, null, world);
      }
      return created;
    }

    /// <summary>
    /// World positions are captured before the removal so they can be used to rebuild vertex
    /// coordinates or normalize afterwards.
    /// </summary>
    public static void Remove(EditorVertexAttachment attachment, IEnumerable<EditorWeights> remove)
    {
      var world = WorldPositions(attachment);
      var removed = remove.ToHashSet();
      // RemoveAll returning zero means none of the given weights belonged to the attachment, so
      // nothing changes.
      if (attachment.Weights.RemoveAll(removed.Contains) == 0) return;

      if (attachment.Weights.Count == 0)
      {
        // With no bones left, each vertex's own X and Y are rewritten as the captured world
        // position in attachment-local space, so the mesh keeps the shape it showed before the
        // removal.
        foreach (var (vertex, position) in world)
        {
          var point = position;
          var local = attachment.WorldTransform.WorldToLocal(ref point);
          vertex.X = local.X;
          vertex.Y = local.Y;
        }
        // Called after the vertex coordinates are written directly.
        attachment.Invalidate();
        return;
      }

      // Re-normalize every vertex now that weight has been lost.
      foreach (var weights in attachment.Weights)
      {
        SetPositions(weights, world, true);
      }
      foreach (var (vertex, position) in world)
      {
        // The world position feeds Normalize's closest-bone fallback for vertices that lost every
        // weight.
        Normalize(attachment, vertex, position);
      }
    }

    /// <summary>
    /// Rebinds to the current pose: every weights entry's stored bone-local positions and every
    /// vertex's own coordinates are overwritten from the current world positions. Attachments
    /// without weights are left untouched.
    /// </summary>
    public static void UpdateBindings(EditorVertexAttachment attachment)
    {
      if (attachment.Weights.Count == 0) return;
      var world = WorldPositions(attachment);
      foreach (var weights in attachment.Weights)
      {
        SetPositions(weights, world, false);
      }
      foreach (var (vertex, position) in world)
      {
        var point = position;
        var local = attachment.WorldTransform.WorldToLocal(ref point);
        vertex.X = local.X;
        vertex.Y = local.Y;
      }
    }

    /// <summary>
    /// Fills in only the missing bone-local positions. Swap and Smooth call it first so that any
    /// bone that gains weight at a vertex has a position there.
    /// </summary>
    public static void EnsurePositions(EditorVertexAttachment attachment)
    {
      var world = WorldPositions(attachment);
      foreach (var weights in attachment.Weights)
      {
        SetPositions(weights, world, true);
      }
    }

    /// <summary>Sets the weight every target bone has for the vertex, scaling the
    /// rest so the vertex stays normalized and locked bones keep their weight.</summary>
    public static void Adjust(EditorVertexAttachment attachment, EditorVertex vertex, IReadOnlyDictionary<EditorWeights, float> targets)
    {
      // Locked weights use up budget, and unlocked weights outside targets ("others") absorb
      // whatever the targets leave over.
      float lockedTotal = 0f, otherTotal = 0f;
      foreach (var weights in attachment.Weights)
      {
        if (weights.Locked) lockedTotal += weights.TryGetVertexWeight(vertex);
        else if (!targets.ContainsKey(weights)) otherTotal += weights.TryGetVertexWeight(vertex);
      }
      float budget = MathF.Max(0f, 1f - lockedTotal);

      float currentTargets = 0f, requested = 0f;
      foreach (var (weights, value) in targets)
      {
        // Locked targets are ignored and keep their weight.
        if (weights.Locked) continue;
        currentTargets += weights.TryGetVertexWeight(vertex);
        requested += Math.Clamp(value, 0f, 1f);
      }
      // With no other weight to take up the freed share, lowering the targets would leave the
      // vertex below its budget, so the edit is refused.
      if (otherTotal <= 0f && requested < currentTargets) return;

      // Requests larger than the budget shrink proportionally; with a budget of 0.8 and requests
      // of 0.6 and 0.4, the scale is 0.8, giving 0.48 and 0.32.
      float scale = requested > budget ? budget / requested : 1f;
      float given = 0f;
      foreach (var (weights, value) in targets)
      {
        if (weights.Locked) continue;
        float amount = Math.Clamp(value, 0f, 1f) * scale;
        weights.SetVertexWeight(vertex, amount);
        given += amount;
      }

      float remainder = budget - given;
      // Others share the remainder in proportion to their current weights; others of 0.2 and 0.6
      // with a remainder of 0.4 become 0.1 and 0.3.
      if (otherTotal > 0f)
      {
        foreach (var weights in attachment.Weights)
        {
          if (weights.Locked || targets.ContainsKey(weights)) continue;
          weights.SetVertexWeight(vertex, weights.TryGetVertexWeight(vertex) / otherTotal * remainder);
        }
      }
      else if (given > 0f && remainder > 0f)
      {
        foreach (var weights in targets.Keys)
        {
          if (weights.Locked) continue;
          weights.SetVertexWeight(vertex, weights.TryGetVertexWeight(vertex) * budget / given);
        }
      }
    }

    /// <summary>
    /// Exchanges two bones' weights on the listed vertices. The vertex totals do not change, so no
    /// normalization follows.
    /// </summary>
    public static void Swap(EditorVertexAttachment attachment, EditorWeights first, EditorWeights second, IEnumerable<EditorVertex> vertices)
    {
      EnsurePositions(attachment);
      foreach (var vertex in vertices)
      {
        float firstWeight = first.TryGetVertexWeight(vertex);
        float secondWeight = second.TryGetVertexWeight(vertex);
        first.SetVertexWeight(vertex, secondWeight);
        second.SetVertexWeight(vertex, firstWeight);
      }
    }

    /// <summary>
    /// Rescales one vertex's weights to sum to one, with three cases depending on what weight
    /// remains.
    /// </summary>
    public static void Normalize(EditorVertexAttachment attachment, EditorVertex vertex, Vector2F world)
    {
      float lockedTotal = 0f, otherTotal = 0f;
      foreach (var weights in attachment.Weights)
      {
        float weight = weights.TryGetVertexWeight(vertex);
        if (weights.Locked) lockedTotal += weight;
        else otherTotal += weight;
      }

      // Unlocked weights are scaled to fill one minus the locked total; locked 0.3 and unlocked
      // 0.35 gives a scale of 2, so the unlocked weights sum to 0.7.
      if (otherTotal > 0f && lockedTotal < 1f)
      {
        float scale = (1f - lockedTotal) / otherTotal;
        foreach (var weights in attachment.Weights)
        {
          if (weights.Locked) continue;
          weights.SetVertexWeight(vertex, weights.TryGetVertexWeight(vertex) * scale);
        }
      }
      else if (lockedTotal + otherTotal > 0f)
      {
        float scale = 1f / (lockedTotal + otherTotal);
        foreach (var weights in attachment.Weights)
        {
          weights.SetVertexWeight(vertex, weights.TryGetVertexWeight(vertex) * scale);
        }
      }
      else
      {
        // All weights lost: hand the vertex to its closest bone.
        var closest = attachment.Weights.MinBy(w => DistanceToBone(w.Bone, world));
        foreach (var weights in attachment.Weights)
        {
          weights.SetVertexWeight(vertex, weights == closest ? 1 : 0);
        }
      }
    }

    /// <summary>A vertex takes weight straight from a bone it can see without
    /// crossing the shape's outline; otherwise the influence travels along the
    /// mesh edges. Influence falls off with the distance travelled.</summary>
    public static void Auto(EditorVertexAttachment attachment, IReadOnlyCollection<EditorVertex> only = null, IReadOnlyCollection<EditorWeights> onlyBones = null)
    {
      // Computes fresh world positions; Bind uses the other overload to reuse the ones it already
      // has.
      Auto(attachment, only, onlyBones, WorldPositions(attachment));
    }

    /// <summary>
    /// only limits which vertices get new weights; onlyBones limits which unlocked bones take part,
    /// and null or empty means all of them.
    /// </summary>
    static void Auto(EditorVertexAttachment attachment, IReadOnlyCollection<EditorVertex> only, IReadOnlyCollection<EditorWeights> onlyBones, Dictionary<EditorVertex, Vector2F> world)
    {
      foreach (var weights in attachment.Weights)
      {
        SetPositions(weights, world, true);
      }

      var activeBones = new List<EditorWeights>();
      foreach (var weights in attachment.Weights)
      {
        if (weights.Locked) continue;
        // Bones left out here keep their weights and count toward the fixed budget at each vertex.
        if (onlyBones != null && onlyBones.Count > 0 && !onlyBones.Contains(weights)) continue;
        activeBones.Add(weights);
      }
      if (activeBones.Count == 0) return;

      var vertices = attachment.GetVertices().ToList();
      int count = vertices.Count;
      var positions = new Vector2F[count];
      for (int i = 0; i < count; i++)
      {
        positions[i] = world[vertices[i]];
      }

      // Maps each vertex to its slot in the per-vertex arrays.
      var index = new Dictionary<EditorVertex, int>();
      for (int i = 0; i < count; i++) index[vertices[i]] = i;

      // Refreshes the triangulation before Triangles is read.
      attachment.RefreshDelaunator();
      var triangles = attachment.Triangles;
      var adjacency = new List<int>[count];
      for (int i = 0; i < count; i++) adjacency[i] = new List<int>();
      // Each triangle side becomes an undirected edge. Entries that are not vertices of this
      // attachment are skipped, and the Contains checks prevent duplicate neighbours.
      for (int i = 0; i + 2 < triangles.Count; i += 3)
      {
        for (int side = 0; side < 3; side++)
        {
          if (!index.TryGetValue(triangles[i + side], out int a)) continue;
          if (!index.TryGetValue(triangles[i + (side + 1) % 3], out int b)) continue;
          if (!adjacency[a].Contains(b)) adjacency[a].Add(b);
          if (!adjacency[b].Contains(a)) adjacency[b].Add(a);
        }
      }

      // The outline polygon in world space; the last point wraps back to the first in
      // InsideStraight.
      var hull = new Vector2F[attachment.ShapeEdges.Count];
      for (int i = 0; i < hull.Length; i++)
      {
        hull[i] = world[attachment.ShapeEdges[i]];
      }

      int boneCount = activeBones.Count;

      // How far each vertex is from each bone: straight where the path is
      // unblocked, otherwise along the mesh edges. Computed once.
      var distances = new float[boneCount][];
      var queue = new PriorityQueue<int, float>();
      for (int bone = 0; bone < boneCount; bone++)
      {
        var (from, to) = BoneSegment(activeBones[bone].Bone);
        var dists = distances[bone] = new float[count];

        bool anyBound = false;
        for (int i = 0; i < count; i++)
        {
          var point = ClosestOnSegment(from, to, positions[i]);
          // The direct distance to the bone counts only if the segment to its closest point
          // crosses no outline edge; otherwise the vertex starts at infinity and must be reached
          // along mesh edges.
          dists[i] = InsideStraight(positions[i], point, hull) ? (positions[i] - point).Length : float.PositiveInfinity;
          anyBound |= !float.IsInfinity(dists[i]);
        }

        // If no vertex can see the bone directly, straight distances are used everywhere so the
        // bone still has influence.
        if (!anyBound)
        {
          for (int i = 0; i < count; i++)
          {
            dists[i] = (positions[i] - ClosestOnSegment(from, to, positions[i])).Length;
          }
        }

        // Dijkstra's search seeded with every finite distance relaxes along mesh edges; a direct
        // distance can also be lowered by a shorter edge path. Vertices not connected to any seed
        // stay at infinity.
        queue.Clear();
        for (int i = 0; i < count; i++)
        {
          if (!float.IsInfinity(dists[i])) queue.Enqueue(i, dists[i]);
        }
        while (queue.TryDequeue(out int from2, out var distance))
        {
          // Stale queue entries, superseded by a shorter distance, are skipped.
          if (distance > dists[from2]) continue;
          foreach (var next in adjacency[from2])
          {
            float step = distance + (positions[from2] - positions[next]).Length;
            if (step < dists[next])
            {
              dists[next] = step;
              queue.Enqueue(next, step);
            }
          }
        }
      }

      // Each bone's influence at every vertex.
      var influences = new float[activeBones.Count];
      for (int i = 0; i < count; i++)
      {
        var vertex = vertices[i];
        if (only != null && !only.Contains(vertex)) continue;

        float lockedTotal = 0f;
        foreach (var weights in attachment.Weights)
        {
          // Every bone that is not active counts as fixed weight, including bones excluded by
          // onlyBones.
          if (!activeBones.Contains(weights)) lockedTotal += weights.TryGetVertexWeight(vertex);
        }
        float budget = MathF.Max(0f, 1f - lockedTotal);
        if (budget <= 0f) continue;

        float total = 0f;
        for (int bone = 0; bone < boneCount; bone++)
        {
          float distance = distances[bone][i];
          // With distances of 1 and 2, the influences are 1 and 1/16.
          influences[bone] = float.IsInfinity(distance) ? 0f : 1f / MathF.Pow(MathF.Max(distance, 1f), FALLOFF);
          total += influences[bone];
        }
        // If every distance is infinite, the whole budget goes to the bone nearest in a straight
        // line.
        if (total <= 0f)
        {
          int nearest = 0;
          for (int bone = 1; bone < boneCount; bone++)
          {
            if (DistanceToBone(activeBones[bone].Bone, positions[i]) < DistanceToBone(activeBones[nearest].Bone, positions[i])) nearest = bone;
          }
          influences[nearest] = total = 1f;
        }

        float kept = 0f;
        for (int bone = 0; bone < boneCount; bone++)
        {
          // Continuing the example, a total of 1.0625 gives normalized influences of about 0.941
          // and 0.059, both above PRUNE.
          influences[bone] /= total;
          if (influences[bone] < PRUNE) influences[bone] = 0f;
          kept += influences[bone];
        }

        for (int bone = 0; bone < boneCount; bone++)
        {
          // Dividing by kept restores a sum of one after pruning, then the result is scaled to the
          // budget; with a budget of 0.5 the weights become about 0.47 and 0.03.
          activeBones[bone].SetVertexWeight(vertex, influences[bone] / kept * budget);
        }
      }
    }

    /// <summary>
    /// An empty outline blocks nothing. Touching or running along an edge does not block the path,
    /// because Crosses needs strictly opposite sides.
    /// </summary>
    static bool InsideStraight(Vector2F from, Vector2F to, Vector2F[] hull)
    {
      for (int i = 0; i < hull.Length; i++)
      {
        if (Crosses(from, to, hull[i], hull[(i + 1) % hull.Length])) return false;
      }
      return true;
    }

    /// <summary>
    /// The bone runs from its local origin along local X for its length, mapped to world space.
    /// </summary>
    static (Vector2F From, Vector2F To) BoneSegment(EditorBone bone)
    {
      return (
        bone.WorldTransform.LocalToWorld(0f, 0f),
        bone.WorldTransform.LocalToWorld(bone.Length, 0f));
    }

    /// <summary>
    /// Projects p onto the segment and clamps the result to it; for a=(0,0), b=(2,0), p=(3,1),
    /// t=1.5 clamps to 1, giving (2,0). A zero-length segment returns a.
    /// </summary>
    static Vector2F ClosestOnSegment(Vector2F a, Vector2F b, Vector2F p)
    {
      var ab = b - a;
      float sq = ab.X * ab.X + ab.Y * ab.Y;
      if (sq <= 0f) return a;
      float t = Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / sq, 0f, 1f);
      return a + ab * t;
    }

    static float DistanceToBone(EditorBone bone, Vector2F point)
    {
      var (from, to) = BoneSegment(bone);
      return (point - ClosestOnSegment(from, to, point)).Length;
    }

    /// <summary>
    /// The z component of the cross product of a-o and b-o; its sign tells which side of line o→a
    /// point b lies on.
    /// </summary>
    static float Cross(Vector2F o, Vector2F a, Vector2F b)
    {
      return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }

    /// <summary>
    /// True only for a proper crossing, with each segment's endpoints strictly on opposite sides of
    /// the other; an endpoint lying on the other line gives zero and does not count.
    /// </summary>
    static bool Crosses(Vector2F p1, Vector2F p2, Vector2F q1, Vector2F q2)
    {
      float d1 = Cross(q1, q2, p1);
      float d2 = Cross(q1, q2, p2);
      float d3 = Cross(p1, p2, q1);
      float d4 = Cross(p1, p2, q2);
      return ((d1 > 0f && d2 < 0f) || (d1 < 0f && d2 > 0f)) && ((d3 > 0f && d4 < 0f) || (d3 < 0f && d4 > 0f));
    }

    /// <summary>Blends each vertex's weights with its silhouette neighbours', so
    /// the influence stops at the shape's corners instead of leaking across
    /// concave ones. Constrained vertex edges are treated as shape edges.</summary>
    public static void Smooth(EditorVertexAttachment attachment, IReadOnlyCollection<EditorVertex> only = null)
    {
      if (attachment.Weights.Count == 0) return;
      EnsurePositions(attachment);

      // Neighbours are consecutive outline vertices, wrapping from last to first and skipping
      // repeats, plus both ends of every constrained edge.
      var edges = attachment.ShapeEdges;
      var neighbors = new Dictionary<EditorVertex, HashSet<EditorVertex>>();
      for (int i = 0; i < edges.Count; i++)
      {
        var a = edges[i];
        var b = edges[(i + 1) % edges.Count];
        if (a == b) continue;
        Of(a, neighbors).Add(b);
        Of(b, neighbors).Add(a);
      }
      foreach (var vertex in attachment.GetVertices())
      {
        if (!vertex.HasConstrainedEdges) continue;
        foreach (var other in vertex.ConstrainedVertices)
        {
          Of(vertex, neighbors).Add(other);
          Of(other, neighbors).Add(vertex);
        }
      }

      // Averages read from this copy, so the result does not depend on the order in which vertices
      // are updated.
      var snapshot = new Dictionary<EditorVertex, float[]>();
      foreach (var vertex in attachment.GetVertices())
      {
        var weights = new float[attachment.Weights.Count];
        for (int i = 0; i < attachment.Weights.Count; i++)
        {
          weights[i] = attachment.Weights[i].TryGetVertexWeight(vertex);
        }
        snapshot.Add(vertex, weights);
      }

      // Only vertices on the outline or on a constrained edge are smoothed; other vertices keep
      // their weights.
      foreach (var (vertex, others) in neighbors)
      {
        if (only != null && only.Count > 0 && !only.Contains(vertex)) continue;
        if (!snapshot.ContainsKey(vertex)) continue;

        float lockedTotal = 0f, totalWeight = 0f;
        var average = new float[attachment.Weights.Count];
        for (int i = 0; i < attachment.Weights.Count; i++)
        {
          if (attachment.Weights[i].Locked)
          {
            lockedTotal += snapshot[vertex][i];
            continue;
          }
          float sum = snapshot[vertex][i];
          foreach (var other in others)
          {
            if (snapshot.TryGetValue(other, out var otherWeights)) sum += otherWeights[i];
          }
          // The vertex counts with its neighbours; an own weight of 1 and neighbours of 0 and 0.5
          // average to 0.5.
          average[i] = sum / (others.Count + 1);
          totalWeight += average[i];
        }
        // If the unlocked averages are all zero, the vertex is left unchanged.
        if (totalWeight <= 0f) continue;

        float budget = MathF.Max(0f, 1f - lockedTotal);
        for (int i = 0; i < attachment.Weights.Count; i++)
        {
          if (attachment.Weights[i].Locked) continue;
          // The averages are rescaled to fill the budget left by locked bones at this vertex.
          attachment.Weights[i].SetVertexWeight(vertex, average[i] / totalWeight * budget);
        }
      }
    }

    /// <summary>
    /// Returns the vertex's neighbour set, creating an empty one on first use.
    /// </summary>
    static HashSet<EditorVertex> Of(EditorVertex vertex, Dictionary<EditorVertex, HashSet<EditorVertex>> neighbors)
    {
      return neighbors.TryGetValue(vertex, out var set) ? set : neighbors[vertex] = new HashSet<EditorVertex>();
    }

    /// <summary>
    /// Zeroes weak or excess bone weights per vertex, gives their share to the remaining unlocked
    /// bones, and returns how many vertex-bone weights were zeroed.
    /// </summary>
    public static int Prune(EditorVertexAttachment attachment, int maxBones, float threshold)
    {
      int removed = 0;
      foreach (var vertex in attachment.GetVertices())
      {
        // Owners include locked bones, so locked bones count toward maxBones.
        var owners = attachment.Weights.Where(w => w.TryGetVertexWeight(vertex) > 0f).ToList();

        // Locked bones are the user's call and never considered for removal.
        var free = new List<EditorWeights>();
        // Insertion keeps free sorted by ascending weight, with ties kept in their original order.
        foreach (var weights in owners)
        {
          if (weights.Locked) continue;
          float weight = weights.TryGetVertexWeight(vertex);
          int index = free.Count;
          while (index > 0 && free[index - 1].TryGetVertexWeight(vertex) > weight) index--;
          free.Insert(index, weights);
        }
        if (free.Count == 0) continue;

        var drop = new HashSet<EditorWeights>(free.Where(w => w.TryGetVertexWeight(vertex) < threshold));
        // With 5 owners, 1 below threshold and maxBones 2, overflow is 2, so the two lightest
        // remaining free bones are also dropped. A maxBones below 1 counts as 1.
        int overflow = owners.Count - drop.Count - Math.Max(1, maxBones);
        foreach (var weights in free)
        {
          if (overflow <= 0) break;
          // Add returns false for bones already dropped, so those do not reduce overflow.
          if (drop.Add(weights)) overflow--;
        }
        // The heaviest free bone is always kept, so the dropped weight has somewhere to go.
        if (drop.Count == free.Count) drop.Remove(free[free.Count - 1]);
        if (drop.Count == 0) continue;

        float dropped = drop.Sum(w => w.TryGetVertexWeight(vertex));
        var keep = new List<EditorWeights>();
        foreach (var weights in free)
        {
          if (!drop.Contains(weights)) keep.Add(weights);
        }
        float keptTotal = keep.Sum(w => w.TryGetVertexWeight(vertex));

        foreach (var weights in drop)
        {
          weights.SetVertexWeight(vertex, 0f);
        }
        foreach (var weights in keep)
        {
          // Each kept bone gains the dropped weight in proportion to its own; kept 0.6 and 0.2
          // with 0.2 dropped become 0.75 and 0.25.
          weights.SetVertexWeight(vertex, weights.TryGetVertexWeight(vertex) + dropped * weights.TryGetVertexWeight(vertex) / keptTotal);
        }
        removed += drop.Count;
      }
      return removed;
    }
  }
}

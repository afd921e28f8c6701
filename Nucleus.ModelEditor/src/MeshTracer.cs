using System;
using System.Collections.Generic;
using System.Numerics;
using Nucleus.Common.Images;
using Image = Nucleus.Common.Images.Image;
using Nucleus.Types;

namespace Nucleus.ModelEditor;

/// <summary>
/// Traces the opaque region of an image as a single outline polygon.
/// 
/// The alpha mask is rasterised onto a coarse grid, optionally padded outward, and the corners
/// of the filled cells on its boundary are collected. Their convex hull is reduced toward a
/// target corner count, then indentations are dug into it and the result reduced again; the
/// attempt with the smallest area is kept.
/// </summary>
public static class MeshTracer
{
   // The coarse grid is capped so an enormous image cannot stall the inspector.
   private const int MAX_GRID = 200;

   /// <summary>
   /// The opaque region of an image as a polygon in normalised UV space (0..1, origin
   /// bottom-left — the same space an image's texture is sampled in).
   ///
   /// Null when the image has nothing opaque to trace.
   /// </summary>
   public static unsafe List<Vector2F> Trace(Image image, float detail,
      float concavity, float refinement, float alphaThreshold,
      float padding, Random random)
   {
      int w = image.Width, h = image.Height;
      if(w <= 0 || h <= 0)
      {
         return null;
      }

      // The coarse grid — every measurement below happens in cells; the polygon is scaled
      // back up to pixels at the very end.
      int cell = Math.Max(1, (int)MathF.Ceiling(Math.Max(w, h) / (float)MAX_GRID));
      // Ceiling division, so a partial cell at the right or top edge still gets a column or row.
      // For example, with w = 1000 and h = 300, cell = 5, which gives a 200 × 60 grid.
      int gridWidth = (w + cell - 1) / cell;
      int gridHeight = (h + cell - 1) / cell;

      // A grid cell is filled when any of its pixels is more opaque than the threshold.
      bool[] filled = new bool[gridWidth * gridHeight];
      bool any = false;

      Vector4* pixels = Image.LoadImageDataNormalized(image);
      try
      {
         // The alpha values arrive normalised to 0..1, so a threshold given on a 0..255 scale is
         // brought into the same range before comparing.
         float cut = alphaThreshold / 255f;
         for(int y = 0; y < h; y++)
         {
            for(int x = 0; x < w; x++)
            {
               if(pixels[y * w + x].W > cut)
               {
                  // Integer division maps each pixel to the cell that contains it. Several pixels
                  // share one cell, and any one of them fills it.
                  filled[(y / cell) * gridWidth + (x / cell)] = true;
                  any = true;
               }
            }
         }
      }
      finally
      {
         // Freed in the finally block so the pixel buffer is released even when the scan throws.
         System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)pixels);
      }

      if(!any)
      {
         return null;
      }

      // The outline is built from the boundary corners of the filled cells, grown outward by
      // the padding (converted from pixels to grid cells).
      List<Vector2> points = BoundaryCorners(Pad(filled, gridWidth, gridHeight, padding / cell), gridWidth, gridHeight);

      // The hull the refinement starts from.
      List<Vector2> hull = ConvexHull(points);
      if(hull.Count < 3)
      {
         return null;
      }

      // The number of corners worth keeping, scaled by the detail setting.
      int target = 4 + (int)MathF.Round(Math.Clamp(detail, 0f, 100f) / 100f * 44f);

      // Concavity: 0 keeps the outline convex, 100 lets it dig as many indentations as
      // the budget allows.
      float basin = Math.Clamp(concavity, 0f, 100f) / 100f;

      // With reflexToo false, only merge steps run on the convex hull, so the reflex weight has no
      // effect here.
      Reduce(hull, target, 1f, gridWidth, gridHeight, () => 1f, false);

      // Boundary corners lying on the hull's edges are put back in, so the indentations can
      // start from them.
      SplitCollinear(hull, points);

      // The reduction is re-run as often as the refinement setting asks, each time with its
      // own random jitter, keeping the outline with the smallest area.
      List<Vector2> best = null;
      float bestMiss = float.MaxValue;
      // The range is 1..12 passes. For example, refinement 50 gives 1 + round(5.5) = 7 passes.
      int passes = 1 + (int)MathF.Round(Math.Clamp(refinement, 0f, 100f) / 100f * 11f);
      for(int pass = 0; pass < passes; pass++)
      {
         List<Vector2> candidate = Attempt(hull, points, target,
            concavity: basin,
            gridWidth: gridWidth, gridHeight: gridHeight, random: random);

         // The outline always encloses the artwork, so the smallest one follows it most closely.
         float miss = MathF.Abs(SignedArea(candidate));
         // A candidate with fewer than three corners has no area worth comparing, so it is
         // rejected whatever its area.
         if(candidate.Count >= 3 && miss < bestMiss)
         {
            bestMiss = miss;
            best = candidate;
         }
      }

      if(best == null)
      {
         return null;
      }

      // Back to normalised UV space — the space an image's texture is sampled in — with the
      // origin at the image's bottom-left.
      var result = new List<Vector2F>(best.Count);
      foreach(Vector2 point in best)
      {
         // The last row or column of cells can reach past the image edge, and padding can too, so
         // coordinates are clamped to stay within 0..1.
         float x = Math.Min(point.X * cell, w);
         float y = Math.Min(point.Y * cell, h);
         // The grid's y grows downward with the pixel rows, so it is flipped to put the origin at
         // the bottom-left.
         result.Add(new Vector2F(x / w, 1f - y / h));
      }

      return result;
   }

   private static bool[] Pad(bool[] solid, int gridWidth, int gridHeight, float radius)
   {
      if(radius <= 0f)
      {
         return solid;
      }

      // Two-pass distance transform: the distance, in grid cells, from each cell to the
      // nearest filled one. radius is given in grid cells.
      const float diagonal = 1.41421356f;
      float[] dist = new float[gridWidth * gridHeight];
      for(int i = 0; i < dist.Length; i++)
      {
         // Empty cells start at float.MaxValue. Adding 1 or √2 to it rounds back to MaxValue, so
         // an unreached cell stays "infinitely" far.
         dist[i] = solid[i] ? 0f : float.MaxValue;
      }

      // The forward pass carries distances from the left and above. The backward pass below
      // carries them from the right and below. The two together approximate Euclidean distance
      // using steps of 1 and √2.
      for(int y = 0; y < gridHeight; y++)
      {
         for(int x = 0; x < gridWidth; x++)
         {
            float d = dist[y * gridWidth + x];
            d = MathF.Min(d, At(x - 1, y, gridWidth, gridHeight, dist) + 1f);
            d = MathF.Min(d, At(x, y - 1, gridWidth, gridHeight, dist) + 1f);
            d = MathF.Min(d, At(x - 1, y - 1, gridWidth, gridHeight, dist) + diagonal);
            d = MathF.Min(d, At(x + 1, y - 1, gridWidth, gridHeight, dist) + diagonal);
            dist[y * gridWidth + x] = d;
         }
      }

      for(int y = gridHeight - 1; y >= 0; y--)
      {
         for(int x = gridWidth - 1; x >= 0; x--)
         {
            float d = dist[y * gridWidth + x];
            d = MathF.Min(d, At(x + 1, y, gridWidth, gridHeight, dist) + 1f);
            d = MathF.Min(d, At(x, y + 1, gridWidth, gridHeight, dist) + 1f);
            d = MathF.Min(d, At(x + 1, y + 1, gridWidth, gridHeight, dist) + diagonal);
            d = MathF.Min(d, At(x - 1, y + 1, gridWidth, gridHeight, dist) + diagonal);
            dist[y * gridWidth + x] = d;
         }
      }

      var padded = new bool[gridWidth * gridHeight];
      for(int i = 0; i < padded.Length; i++)
      {
         // A cell is filled when it lies within radius of a filled cell. Cells already filled have
         // distance 0 and are always kept.
         padded[i] = dist[i] <= radius;
      }

      return padded;
   }

   private static float At(int x, int y, int gridWidth, int gridHeight, float[] dist)
   {
      // Casting to uint turns a negative index into a huge one, so a single comparison rejects
      // both sides. Positions outside the grid count as unreachable.
      return (uint)x < (uint)gridWidth && (uint)y < (uint)gridHeight
         ? dist[y * gridWidth + x]
         : float.MaxValue;
   }

   /// <summary>
   /// Every grid corner of a filled cell that lies on the boundary of the filled set. Corner
   /// (x, y) covers cells (x-1..x, y-1..y), so the grid has one more corner in each direction
   /// than it has cells.
   /// </summary>
   private static List<Vector2> BoundaryCorners(bool[] filled, int gridWidth, int gridHeight)
   {
      var seen = new bool[(gridWidth + 1) * (gridHeight + 1)];
      var points = new List<Vector2>();

      for(int y = 0; y < gridHeight; y++)
      {
         for(int x = 0; x < gridWidth; x++)
         {
            if(!Get(x, y, filled, gridWidth, gridHeight))
            {
               continue;
            }

            // A solid cell whose neighbour is empty lies on the opaque boundary — its four
            // corners all belong to the outline. Fully-interior cells contribute nothing.
            if(Get(x - 1, y, filled, gridWidth, gridHeight)
               && Get(x + 1, y, filled, gridWidth, gridHeight)
               && Get(x, y - 1, filled, gridWidth, gridHeight)
               && Get(x, y + 1, filled, gridWidth, gridHeight))
            {
               continue;
            }

            // Adjacent boundary cells share corners. The seen table keeps each corner in the list
            // only once.
            Add(x, y, gridWidth, seen, points);
            Add(x + 1, y, gridWidth, seen, points);
            Add(x, y + 1, gridWidth, seen, points);
            Add(x + 1, y + 1, gridWidth, seen, points);
         }
      }

      return points;
   }

   private static void Add(int x, int y, int gridWidth, bool[] seen, List<Vector2> points)
   {
      // Corners form a (gridWidth + 1)-wide lattice, so the key uses gridWidth + 1, not gridWidth.
      int key = y * (gridWidth + 1) + x;
      if(seen[key])
      {
         return;
      }
      seen[key] = true;
      points.Add(new Vector2(x, y));
   }

   private static bool Get(int x, int y, bool[] filled, int gridWidth, int gridHeight)
   {
      return (uint)x < (uint)gridWidth && (uint)y < (uint)gridHeight
         && filled[y * gridWidth + x];
   }

   /// <summary>
   /// The 2D cross product: positive when b turns counter-clockwise from a.
   /// </summary>
   private static float Cross(Vector2 a, Vector2 b)
   {
      return a.X * b.Y - a.Y * b.X;
   }

   private static float SignedArea(List<Vector2> poly)
   {
      float area = 0f;
      // The shoelace formula, with j trailing i so the closing edge from the last point to the
      // first is included. The result is positive for a counter-clockwise polygon.
      for(int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
      {
         area += Cross(poly[j], poly[i]);
      }

      return area / 2f;
   }

   /// <summary>
   /// The convex hull of the points, counter-clockwise, via Andrew's monotone chain.
   /// </summary>
   private static List<Vector2> ConvexHull(List<Vector2> points)
   {
      // Sorted by x, then y, through indices, with the index as the final tiebreak so equal
      // points keep a stable order.
      var order = new int[points.Count];
      for(int i = 0; i < order.Length; i++)
      {
         order[i] = i;
      }
      // Array.Sort is not stable, which is why the comparison ends on the index.
      Array.Sort(order, (i, j) =>
      {
         int c = points[i].X.CompareTo(points[j].X);
         if(c != 0)
         {
            return c;
         }

         c = points[i].Y.CompareTo(points[j].Y);
         if(c != 0)
         {
            return c;
         }

         return i.CompareTo(j);
      });

      var sorted = new List<Vector2>(points.Count);
      foreach(int index in order)
      {
         sorted.Add(points[index]);
      }
      points = sorted;

      if(points.Count < 3)
      {
         return points;
      }

      var hull = new List<Vector2>();

      for(int pass = 0; pass < 2; pass++)
      {
         int from = hull.Count;
         foreach(Vector2 point in points)
         {
            // A cross product ≤ 0 pops both right turns and collinear points, so the hull keeps
            // only strict corners.
            while(hull.Count >= from + 2
               && Cross(hull[hull.Count - 1] - hull[hull.Count - 2],
                        point - hull[hull.Count - 2]) <= 0f)
            {
               hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(point);
         }

         // The last point of each chain is the first point of the other, so it is dropped to avoid
         // a duplicate.
         hull.RemoveAt(hull.Count - 1);
         points.Reverse();
      }

      return hull;
   }

   /// <summary>True when segments a-b and c-d cross or touch.</summary>
   private static bool SegmentsTouch(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
   {
      int d1 = Side(a, b, c);
      int d2 = Side(a, b, d);
      int d3 = Side(c, d, a);
      int d4 = Side(c, d, b);

      if(d1 != d2 && d3 != d4)
      {
         return true;
      }

      // Collinear overlaps.
      if(d1 == 0 && On(a, c, b))
      {
         return true;
      }

      if(d2 == 0 && On(a, d, b))
      {
         return true;
      }

      if(d3 == 0 && On(c, a, d))
      {
         return true;
      }

      if(d4 == 0 && On(c, b, d))
      {
         return true;
      }

      return false;
   }

   /// <summary>True when q lies within the bounding box of segment p-r.</summary>
   private static bool On(Vector2 p, Vector2 q, Vector2 r)
   {
      return MathF.Min(p.X, r.X) <= q.X && q.X <= MathF.Max(p.X, r.X)
         && MathF.Min(p.Y, r.Y) <= q.Y && q.Y <= MathF.Max(p.Y, r.Y);
   }

   private static int Side(Vector2 p, Vector2 q, Vector2 r)
   {
      float cross = Cross(q - p, r - p);
      // A tolerance of 1e-6 treats nearly collinear triples as collinear, which lets the overlap
      // checks below handle them.
      return cross > 1e-6f ? 1 : (cross < -1e-6f ? -1 : 0);
   }

   /// <summary>
   /// True when segment a-b crosses or touches any edge of the polygon other than the
   /// <paramref name="skipCount"/> edges starting at <paramref name="skipFrom"/>, which are
   /// the edges being made or destroyed and are expected to touch a and b.
   /// </summary>
   private static bool Hits(List<Vector2> poly, Vector2 a, Vector2 b,
      int skipFrom, int skipCount)
   {
      int count = poly.Count;

      for(int i = 0; i < count; i++)
      {
         // The edge offset from skipFrom is taken modulo count, so the skipped run can wrap. For
         // example, with count = 6, skipFrom = 5 and skipCount = 3, edges 5, 0 and 1 are skipped.
         if(((i - skipFrom) % count + count) % count < skipCount)
         {
            continue;
         }

         if(SegmentsTouch(a, b, poly[i], poly[(i + 1) % count]))
         {
            return true;
         }
      }

      return false;
   }

   private static int Wrap(int i, int n)
   {
      return ((i % n) + n) % n;
   }

   /// <summary>
   /// One attempt: starting from the hull, digs up to a concavity-scaled number of
   /// indentations into it, largest gain first, then reduces the polygon to
   /// <paramref name="target"/> corners and drops collinear corners.
   /// </summary>
   private static List<Vector2> Attempt(List<Vector2> hull, List<Vector2> points,
      int target, float concavity, int gridWidth, int gridHeight, Random random)
   {
      var poly = new List<Vector2>(hull);

      // A corner's cost is jittered by a random factor near one each run, which breaks the
      // ties the grid's equal steps produce and lets each pass find a different outline.
      float Jitter()
      {
         // The factor lies in 0.6..1.4.
         return 0.6f + (float)random.NextDouble() * 0.8f;
      }

      // The number of indentations this attempt may dig.
      int socket = (int)MathF.Round(target * 2 * concavity);

      if(socket > 0)
      {
         // One candidate indentation per edge; only the entries around a new corner are
         // recomputed after each cut.
         var candidates = new List<(bool valid, Vector2 point, float gain)>();
         for(int i = 0; i < poly.Count; i++)
         {
            candidates.Add(Dig(i, points, poly, Jitter));
         }

         while(socket > 0)
         {
            // The largest gain wins.
            int pick = -1;
            for(int i = 0; i < candidates.Count; i++)
            {
               // Requiring a gain above 1 means an indentation must remove more than one cell of
               // area.
               if(candidates[i].valid && candidates[i].gain > 1f
                  && (pick < 0 || candidates[i].gain > candidates[pick].gain))
               {
                  pick = i;
               }
            }

            if(pick < 0)
            {
               break;
            }

            // An indentation whose new edges would cross the polygon is dropped.
            int n = poly.Count;
            Vector2 inward = candidates[pick].point;
            // The three edges skipped (pick-1, pick and pick+1) share endpoints with the new edges
            // and would always register as touching.
            if(Hits(poly, poly[pick], inward, Wrap(pick - 1, n), 3)
               || Hits(poly, inward, poly[(pick + 1) % n], Wrap(pick - 1, n), 3))
            {
               candidates[pick] = (false, default, 0f);
               continue;
            }

            // The new corner lands between pick and its neighbour, splitting that edge in two.
            poly.Insert(pick + 1, inward);
            socket--;
            // After the insert, edge pick runs to the new corner and edge pick+1 leaves it. Both
            // are re-dug and the candidate list stays aligned with the edges.
            candidates[pick] = Dig(pick, points, poly, Jitter);
            candidates.Insert(pick + 1, Dig(pick + 1, points, poly, Jitter));
         }
      }

      // The reflex weight ranges over 0.25..4. Higher concavity makes folding out a dug corner
      // more expensive, so more indentations survive.
      Reduce(poly, target, 0.25f + concavity * 3.75f, gridWidth, gridHeight, Jitter, reflexToo: true);

      // A collinear corner adds no shape, so it is dropped; removing one never changes the
      // polygon's area or shape.
      for(int i = poly.Count - 1; i >= 0 && poly.Count > 3; i--)
      {
         int n = poly.Count;
         if(MathF.Abs(Cross(poly[i] - poly[Wrap(i - 1, n)], poly[(i + 1) % n] - poly[i])) <= 1e-6f)
         {
            poly.RemoveAt(i);
         }
      }

      return poly;
   }

   private static (bool valid, Vector2 point, float gain) Dig(int i, List<Vector2> points,
      List<Vector2> poly, Func<float> jitter)
   {
      // The Hits check inside DigPoint rejects crossings at the time of digging. Attempt repeats
      // the check before inserting, since earlier cuts may have changed the polygon.
      if(!DigPoint(poly, points, i, out Vector2 fallback, out float gain))
      {
         return (false, default(Vector2), 0f);
      }

      return (true, fallback, gain * jitter());
   }

   /// <summary>
   /// Inserts every point that lies on one of the polygon's edges, strictly between the
   /// edge's endpoints, in order along that edge.
   /// </summary>
   private static void SplitCollinear(List<Vector2> poly, List<Vector2> points)
   {
      var found = new List<(float along, Vector2 point)>();

      // Edges are walked from the end backwards, so points inserted after edge i never shift the
      // indices of edges still to be visited.
      for(int i = poly.Count - 1; i >= 0; i--)
      {
         Vector2 a = poly[i];
         Vector2 direction = poly[(i + 1) % poly.Count] - a;
         float length = direction.Length();
         if(length < 1e-6f)
         {
            continue;
         }

         found.Clear();

         foreach(Vector2 point in points)
         {
            if(MathF.Abs(Cross(direction, point - a) / length) > 1e-4f)
            {
               continue;
            }

            float along = Vector2.Dot(point - a, direction) / (length * length);
            if(along <= 1e-6f || along >= 1f - 1e-6f)
            {
               continue;
            }

            found.Add((along, point));
         }

         // Inserted from the far end inwards, so each insertion lands between the corners
         // already in place.
         found.Sort((x, y) => x.along.CompareTo(y.along));
         // Every insert goes at i + 1. Inserting the farthest point first leaves the points in
         // ascending order along the edge.
         for(int j = found.Count - 1; j >= 0; j--)
         {
            poly.Insert(i + 1, found[j].point);
         }
      }
   }

   /// <summary>
   /// The point to dig into edge i: the point nearest the edge on its inner side, whose foot
   /// falls on the edge. Fails when a point lies on the edge, when the nearest one is no
   /// more than half a cell in, or when the new edges would cross the polygon.
   /// </summary>
   private static bool DigPoint(List<Vector2> poly, List<Vector2> points, int i,
      out Vector2 best, out float gain)
   {
      int n = poly.Count;
      Vector2 a = poly[i];
      Vector2 b = poly[(i + 1) % n];
      Vector2 direction = b - a;
      float length = direction.Length();
      best = default;
      gain = 0f;

      // Edges shorter than one cell are never dug.
      if(length < 1f)
      {
         return false;
      }

      // The nearest point to the edge carves least area.
      float height = float.MaxValue;

      foreach(Vector2 point in points)
      {
         float distance = Cross(direction, point - a) / length;
         // The polygon is counter-clockwise, so a positive cross product puts the point on the
         // left, which is the inner side. Points more than the tolerance outside are skipped.
         if(distance < -1e-4f || distance >= height)
         {
            continue;
         }

         // The foot of the perpendicular must fall *on* the edge, so a corner never folds back
         // through itself.
         float along = Vector2.Dot(point - a, direction) / (length * length);
         if(along <= 0f || along >= 1f)
         {
            continue;
         }

         // A point on the edge itself means there is nothing to dig here.
         if(distance <= 1e-4f)
         {
            return false;
         }

         height = distance;
         best = point;
      }

      // The indentation must be deeper than half a cell to be worth a corner.
      if(height <= 0.5f || height == float.MaxValue)
      {
         return false;
      }

      if(Hits(poly, a, best, Wrap(i - 1, n), 3) || Hits(poly, best, b, Wrap(i - 1, n), 3))
      {
         return false;
      }

      // The gain is the area of the triangle cut out: base length times height, halved.
      gain = length * height / 2f;

      return true;
   }

   /// <summary>
   /// Reduces the polygon to <paramref name="target"/> corners, one cheapest step at a time.
   /// A step either merges two corners into the point where their outer neighbouring edges
   /// meet, costing the triangle of area it adds, or — when <paramref name="reflexToo"/> is
   /// set — folds out a concave or collinear corner, costing its triangle weighted by
   /// <paramref name="reflexWeight"/>. Steps that would make the outline cross itself are
   /// skipped.
   /// </summary>
   private static void Reduce(List<Vector2> poly, int target, float reflexWeight,
      int gridWidth, int gridHeight, Func<float> jitter, bool reflexToo)
   {
      while(poly.Count > target && poly.Count > 3)
      {
         int n = poly.Count;
         int kind = 0;
         int bestIndex = -1;
         Vector2 bestPoint = default;
         float bestCost = float.MaxValue;

         for(int i = 0; i < n; i++)
         {
            Vector2 prev = poly[Wrap(i - 1, n)];
            Vector2 curr = poly[i];
            Vector2 next = poly[(i + 1) % n];
            Vector2 far = poly[(i + 2) % n];

            // A concave or collinear corner can be folded out by joining its neighbours,
            // provided the new edge crosses nothing.
            if(reflexToo && Cross(curr - prev, next - curr) <= 1e-6f)
            {
               float foldCost = MathF.Abs(Cross(curr - prev, next - prev))
                  / 2f * reflexWeight * jitter();

               if(foldCost < bestCost && !Hits(poly, prev, next, Wrap(i - 2, n), 4))
               {
                  bestCost = foldCost;
                  bestIndex = i;
                  kind = 1;
               }
            }

            // A merge needs four distinct corners (prev, curr, next, far), so it is not tried on a
            // triangle.
            if (n < 4)
               continue;

            Vector2 e1 = curr - prev, e2 = next - far;
            float meet = Cross(e1, e2);
            if(MathF.Abs(meet) < 1e-6f)
            {
               continue; // Parallel edges never meet.
            }

            // along and beyond are the parameters at which the lines prev→curr and far→next meet.
            // Values above 1 put the meeting point past curr and past next, so both edges are
            // extended rather than shortened.
            float along = Cross(far - prev, e2) / meet;
            float beyond = Cross(far - prev, e1) / meet;
            if(along <= 1f || beyond <= 1f)
            {
               continue; // would introduce backtracking at an endpoint.
            }

            Vector2 projected = prev + e1 * along;

            // The meeting point must stay within the grid, up to a small tolerance.
            const float outset = 0.01f;
            if(projected.X < -outset || projected.Y < -outset
               || projected.X > gridWidth + outset || projected.Y > gridHeight + outset)
            {
               continue;
            }

            // Projecting must *enlarge* the polygon: the meeting point has to lie outside
            // the edge curr-next.
            if(Cross(next - curr, projected - curr) >= 0)
            {
               continue;
            }

            // The cost is the area of the triangle curr, next and the meeting point, which is the
            // area the merge adds.
            float cost = MathF.Abs(Cross(projected - curr, next - curr)) / 2f * jitter();
            if(cost < bestCost
               && (!reflexToo
                  || !Hits(poly, prev, projected, Wrap(i - 2, n), 5)
                     && !Hits(poly, projected, far, Wrap(i - 2, n), 5)))
            {
               bestCost = cost;
               bestIndex = i;
               bestPoint = projected;
               kind = 2;
            }
         }

         if(bestIndex < 0)
         {
            return; // Every remaining corner would force a crossing — nothing provably safe.
         }

         if(kind == 1)
         {
            poly.RemoveAt(bestIndex);
         }
         else
         {
            // curr moves to the meeting point and next is removed. When bestIndex is the last
            // corner, the removed corner is index 0, and the corner already moved is unaffected.
            int victim = (bestIndex + 1) % n;
            poly[bestIndex] = bestPoint;
            poly.RemoveAt(victim);
         }
      }
   }
}

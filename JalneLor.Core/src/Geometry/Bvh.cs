namespace JalneLor.Core.Geometry;

/// <summary>
/// bounding volume hierarchy over a mesh's triangles. screen-space tools — select
/// within radius, cut along a line, rub through a brush, measure over a path
/// (Technical_Stack.md §8.2) — and the downstream pipeline all need "which
/// triangles lie in/near/against this region", and asking every triangle of the
/// <see cref="Mesh"/> each time is exactly what this exists to avoid.
/// </summary>
/// <remarks>
/// One concrete structure for every query: <see cref="Query"/> against an axis box,
/// <see cref="QueryPlane"/> against a plane, <see cref="RayAll"/> for a ray, and
/// <see cref="Closest"/> / <see cref="Nearest(Vec3, double)"/> for a point.
/// </remarks>
public sealed class Bvh
{
    private struct Node
    {
        public Bounds Box;
        /// <summary>Child node indices, or -1 on a leaf.</summary>
        public int Left, Right;
        /// <summary>First entry in the triangle-index permutation, and how many.</summary>
        public int Start, Count;
    }

    private readonly List<Node> _nodes = [];
    private readonly Mesh _mesh;
    /// <summary>
    /// This is a permutation of the triangle indices. Each leaf owns the contiguous slice [Start,
    /// Start + Count).
    /// </summary>
    private readonly int[] _tris;

    public Mesh Mesh => _mesh;
    /// <summary>
    /// The root is always node 0. A mesh with no triangles has no nodes and reports Bounds.Empty.
    /// </summary>
    public Bounds Bounds => _nodes.Count > 0 ? _nodes[0].Box : Bounds.Empty;

    public Bvh(Mesh mesh)
    {
        _mesh = mesh;
        int n = mesh.TriangleCount;
        _tris = new int[n];

        var boxes = new Bounds[n];
        var cent = new Vec3[n];
        for (int i = 0; i < n; i++)
        {
            _tris[i] = i;
            var (a, b, c) = mesh.Triangle(i);
            var box = Bounds.Empty;
            box.Include(a); box.Include(b); box.Include(c);
            boxes[i] = box;
            cent[i] = (a + b + c) / 3.0;
        }
        if (n > 0)
        {
            Build(0, n, boxes, cent, _nodes, 0);
        }
    }

    /// <summary>Median split on the longest axis of the centroid extent.</summary>
    /// <remarks>
    /// Large subtrees near the top build their two halves in parallel. Each half
    /// builds into its own list, because parent and child would otherwise race on
    /// one list, and is then spliced on.
    /// </remarks>
    private int Build(int start, int count, Bounds[] boxes, Vec3[] cent,
                      List<Node> nodes, int depth)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        double cMinX = double.MaxValue, cMinY = double.MaxValue, cMinZ = double.MaxValue;
        double cMaxX = double.MinValue, cMaxY = double.MinValue, cMaxZ = double.MinValue;
        for (int i = start; i < start + count; i++)
        {
            int t = _tris[i];
            ref var bb = ref boxes[t];
            if (bb.Min.X < minX) minX = bb.Min.X; if (bb.Min.Y < minY) minY = bb.Min.Y; if (bb.Min.Z < minZ) minZ = bb.Min.Z;
            if (bb.Max.X > maxX) maxX = bb.Max.X; if (bb.Max.Y > maxY) maxY = bb.Max.Y; if (bb.Max.Z > maxZ) maxZ = bb.Max.Z;
            Vec3 c = cent[t];
            if (c.X < cMinX) cMinX = c.X; if (c.Y < cMinY) cMinY = c.Y; if (c.Z < cMinZ) cMinZ = c.Z;
            if (c.X > cMaxX) cMaxX = c.X; if (c.Y > cMaxY) cMaxY = c.Y; if (c.Z > cMaxZ) cMaxZ = c.Z;
        }

        var box = count > 0 ? new Bounds(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ)) : Bounds.Empty;
        int id = nodes.Count;
        nodes.Add(new Node { Box = box, Left = -1, Right = -1, Start = start, Count = count });

        // Six or fewer triangles always form a leaf.
        if (count <= 6) return id;

        // The longest centroid extent, and none at all means these triangles are centred
        // on one point, which cannot split, so they stay a leaf rather than recursing forever.
        double ex = cMaxX - cMinX, ey = cMaxY - cMinY, ez = cMaxZ - cMinZ;
        int axis = ex > ey ? (ex > ez ? 0 : 2) : (ey > ez ? 1 : 2);
        double extent = axis == 0 ? ex : axis == 1 ? ey : ez;
        if (extent <= 0) return id;

        // count is at least 7 here, so both halves are non-empty; for example, count 7 splits into
        // 3 on the left and 4 on the right.
        int mid = start + count / 2;
        // After this, every entry before mid has a key no greater than any entry from mid on,
        // which is all the split needs; neither side is sorted.
        SelectMedian(start, start + count - 1, mid, cent, axis);

        // Parallel only above 60000 triangles and at depths 0 to 3, so at most 16 subtrees are
        // ever built concurrently; smaller ranges recurse on the caller's list.
        if (count > 60000 && depth < 4)
        {
            var left = new List<Node>();
            var right = new List<Node>();
            // The two halves permute disjoint ranges of _tris, [start, mid) and [mid, start +
            // count), and only read boxes and cent, so the parallel builds never write the same
            // element.
            Parallel.Invoke(
                () => Build(start, mid - start, boxes, cent, left, depth + 1),
                () => Build(mid, start + count - mid, boxes, cent, right, depth + 1));
            // The left subtree is appended before the right, so rBase is taken after the left
            // nodes are in place. These bases are the indices the parent must point at.
            int lBase = Append(nodes, left), rBase = Append(nodes, right);
            // Node is a struct and the list indexer returns a copy, so the links are set on the
            // copy and then written back; assigning through nodes[id] directly would not compile.
            var node = nodes[id];
            node.Left = lBase;
            node.Right = rBase;
            nodes[id] = node;
        }
        else
        {
            // On the shared list the left child always lands at id + 1, giving a preorder layout.
            int l = Build(start, mid - start, boxes, cent, nodes, depth + 1);
            int r = Build(mid, start + count - mid, boxes, cent, nodes, depth + 1);
            var node = nodes[id];
            node.Left = l;
            node.Right = r;
            nodes[id] = node;
        }
        return id;
    }

    /// <summary>
    /// Append a subtree built elsewhere, offsetting its child indices — the root
    /// lands at <paramref name="into"/>'s count on entry, and that count is what
    /// the caller wrote into the node that points here.
    /// </summary>
    /// <remarks>
    /// Relies on every child link in <paramref name="sub"/> being an index into
    /// <paramref name="sub"/> itself, which holds here by construction.
    /// </remarks>
    private static int Append(List<Node> into, List<Node> sub)
    {
        int at = into.Count;
        into.EnsureCapacity(at + sub.Count);
        foreach (var n0 in sub)
        {
            var n = n0;
            // Leaves keep -1 in both links, and an internal node always has both, so one test
            // covers Left and Right.
            if (n.Left >= 0) { n.Left += at; n.Right += at; }
            into.Add(n);
        }
        return at;
    }

    /// <summary>Median-of-three quickselect of the half-count split along <paramref name="axis"/>.</summary>
    private void SelectMedian(int lo, int hi, int k, Vec3[] cent, int axis)
    {
        // Keys are read through _tris, so partitioning moves triangle indices and never the
        // centroid array.
        double Key(int n) { Vec3 c = cent[_tris[n]]; return axis == 0 ? c.X : axis == 1 ? c.Y : c.Z; }
        while (hi > lo)
        {
            int m = lo + (hi - lo) / 2;
            // This is the median of Key(lo), Key(m) and Key(hi).
            double pivot = Math.Max(Math.Min(Key(lo), Key(m)), Math.Min(Math.Max(Key(lo), Key(m)), Key(hi)));
            int i = lo, j = hi;
            while (i <= j)
            {
                while (Key(i) < pivot) i++;
                while (Key(j) > pivot) j--;
                if (i <= j)
                {
                    (_tris[i], _tris[j]) = (_tris[j], _tris[i]);
                    i++; j--;
                }
            }
            // When j < k < i, the entries between j and i all equal the pivot, so k is already in
            // place.
            if (k <= j) hi = j;
            else if (k >= i) lo = i;
            else break;
        }
    }

    /// <summary>Triangle indices whose box overlaps <paramref name="query"/> — the sphere brush's candidate set.</summary>
    public List<int> Query(Bounds query)
    {
        var result = new List<int>();
        if (_nodes.Count == 0) return result;
        var stack = new Stack<int>();
        stack.Push(0);
        while (stack.Count > 0)
        {
            var node = _nodes[stack.Pop()];
            // A node whose box misses the query is skipped together with its entire subtree.
            if (!node.Box.Intersects(in query)) continue;
            if (node.Left < 0)
            {
                // Test each triangle's own box, not just the leaf box.
                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    var (a, b, c) = _mesh.Triangle(_tris[i]);
                    var tb = Bounds.Empty;
                    tb.Include(a); tb.Include(b); tb.Include(c);
                    if (tb.Intersects(in query)) result.Add(_tris[i]);
                }
            }
            else { stack.Push(node.Left); stack.Push(node.Right); }
        }
        return result;
    }

    /// <summary>Triangle indices in leaves whose box a plane cuts.</summary>
    public List<int> QueryPlane(Plane plane)
    {
        var result = new List<int>();
        if (_nodes.Count == 0) return result;
        var stack = new Stack<int>();
        stack.Push(0);
        while (stack.Count > 0)
        {
            var node = _nodes[stack.Pop()];
            // Separated-by-plane-of-half-extent test: the box lies wholly on one side.
            var c = node.Box.Center;
            var e = node.Box.Size * 0.5;
            // This is the box's half-extent projected onto the plane normal. A centre farther than
            // this from the plane puts the whole box on one side.
            double r = Math.Abs(plane.N.X) * e.X + Math.Abs(plane.N.Y) * e.Y + Math.Abs(plane.N.Z) * e.Z;
            // The 1e-9 margin keeps boxes that only touch the plane, including flat boxes whose r
            // is 0.
            if (Math.Abs(plane.Distance(c)) > r + 1e-9) continue;
            if (node.Left < 0)
            {
                for (int i = node.Start; i < node.Start + node.Count; i++) result.Add(_tris[i]);
            }
            else { stack.Push(node.Left); stack.Push(node.Right); }
        }
        return result;
    }

    /// <summary>Every triangle hit along a ray, near to far.</summary>
    public List<Hit> RayAll(Vec3 origin, Vec3 dir, double tMin = 0, double tMax = double.MaxValue)
    {
        var hits = new List<Hit>();
        if (_nodes.Count == 0) return hits;
        // Components smaller than 1e-300 in magnitude, including negative ones, are replaced by
        // +1e-300. This keeps each reciprocal finite, so the slab products cannot become infinity
        // times zero.
        var inv = new Vec3(1 / NonZero(dir.X), 1 / NonZero(dir.Y), 1 / NonZero(dir.Z));

        var stack = new Stack<int>();
        stack.Push(0);
        while (stack.Count > 0)
        {
            var node = _nodes[stack.Pop()];
            if (!RayBox(origin, inv, in node.Box, tMin, tMax)) continue;

            if (node.Left < 0)
            {
                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    int ti = _tris[i];
                    var (a, b, c) = _mesh.Triangle(ti);
                    // Both faces count because det is tested by magnitude. Negative t, behind the
                    // origin, is dropped by the tMin test.
                    if (RayTriangle(origin, dir, a, b, c, out double t) && t >= tMin && t <= tMax)
                    {
                        // The normal follows the triangle's winding, not the side the ray came
                        // from.
                        var n = Vec3.Cross(b - a, c - a).Normalized();
                        hits.Add(new Hit(t, ti, origin + dir * t, n));
                    }
                }
            }
            else { stack.Push(node.Left); stack.Push(node.Right); }
        }
        // Leaves are visited in stack order, so sorting is what gives near-to-far order. RayFirst
        // depends on it.
        hits.Sort((p, q) => p.T.CompareTo(q.T));
        return hits;
    }

    /// <summary>Nearest hit along a ray, or null if it escapes the mesh.</summary>
    public Hit? RayFirst(Vec3 origin, Vec3 dir, double tMin = 0, double tMax = double.MaxValue)
    {
        var hits = RayAll(origin, dir, tMin, tMax);
        return hits.Count > 0 ? hits[0] : null;
    }

    /// <summary>
    /// Closest point on the mesh and its triangle normal, within
    /// <paramref name="maxRadius"/>, or null beyond it. Box queries of doubling
    /// radius, starting at a sixteenth of <paramref name="maxRadius"/>.
    /// Use for nearest-surface only, not ray/pick hits.
    /// </summary>
    public (Vec3 Point, Vec3 Normal, double Distance)? Closest(Vec3 p, double maxRadius)
    {
        // This runs at r = maxRadius/16, /8, /4, /2 and 1×; with maxRadius 8 that is 0.5, 1, 2, 4,
        // 8. The 1.0001 factor keeps the last pass from being lost to rounding.
        for (double r = maxRadius / 16.0; r <= maxRadius * 1.0001; r = r > 0 ? r * 2.0 : double.PositiveInfinity)
        {
            var cand = Query(new Bounds(p, p).Inflate(r));
            if (cand.Count == 0) continue;
            double best = double.MaxValue; Vec3 bp = default, bn = default;
            foreach (int t in cand)
            {
                var (a, b, c) = _mesh.Triangle(t);
                var q = ClosestOnTriangle(p, a, b, c);
                double d2 = (q - p).LengthSquared;
                if (d2 < best) { best = d2; bp = q; bn = Vec3.Cross(b - a, c - a).Normalized(); }
            }
            // A hit within the box's half-size means nothing outside the box is closer;
            // otherwise the radius grows.
            if (Math.Sqrt(best) <= r) return (bp, bn, Math.Sqrt(best));
        }
        return null;
    }

    /// <summary>
    /// True nearest triangle to <paramref name="p"/> within
    /// <paramref name="maxDist"/>, with its triangle index. Unlike
    /// <see cref="Closest"/>, no doubling heuristic: descends the hierarchy with
    /// a shrinking d² bound, visiting children nearer the query first.
    /// </summary>
    public (Vec3 Point, Vec3 Normal, double Distance, int Triangle)? Nearest(Vec3 p, double maxDist)
        => Nearest(p, maxDist, null);

    /// <summary>
    /// As <see cref="Nearest(Vec3, double)"/>, considering only triangles that
    /// <paramref name="accept"/> admits. The first leaf reached bounds every later
    /// descent, and the traversal stack lives on the stack frame.
    /// </summary>
    public (Vec3 Point, Vec3 Normal, double Distance, int Triangle)? Nearest(
        Vec3 p, double maxDist, Func<int, bool>? accept)
    {
        if (_nodes.Count == 0) return null;
        // The comparison is strict, so a triangle at exactly maxDist is not returned.
        double best2 = maxDist * maxDist;
        int bt = -1;
        Vec3 bq = default;
        // Each pop pushes at most two entries, so the stack holds at most one pending sibling per
        // level plus one.
        Span<int> stk = stackalloc int[256];
        int sp = 0;
        stk[sp++] = 0;
        while (sp > 0)
        {
            var node = _nodes[stk[--sp]];
            if (BoxDistance2(p, in node.Box) > best2) continue;
            if (node.Left < 0)
            {
                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    var (a, b, c) = _mesh.Triangle(_tris[i]);
                    var q = ClosestOnTriangle(p, a, b, c);
                    double d2 = (q - p).LengthSquared;
                    // accept is called only for triangles that would improve the bound. A rejected
                    // triangle never tightens it.
                    if (d2 < best2 && (accept == null || accept(_tris[i])))
                        { best2 = d2; bt = _tris[i]; bq = q; }
                }
                continue;
            }
            double dl = BoxDistance2(p, _nodes[node.Left].Box), dr = BoxDistance2(p, _nodes[node.Right].Box);
            // The nearer child is pushed last so it pops first, and it shrinks best2 before the
            // farther box is tested.
            if (dl < dr) { stk[sp++] = node.Right; stk[sp++] = node.Left; }
            else { stk[sp++] = node.Left; stk[sp++] = node.Right; }
        }
        if (bt < 0) return null;
        var (ta, tb, tc) = _mesh.Triangle(bt);
        return (bq, Vec3.Cross(tb - ta, tc - ta).Normalized(), Math.Sqrt(best2), bt);
    }

    private static double BoxDistance2(Vec3 p, in Bounds b)
    {
        // Each axis contributes only the distance by which p lies outside the slab, so a point
        // inside the box gives 0.
        double dx = p.X < b.Min.X ? b.Min.X - p.X : (p.X > b.Max.X ? p.X - b.Max.X : 0);
        double dy = p.Y < b.Min.Y ? b.Min.Y - p.Y : (p.Y > b.Max.Y ? p.Y - b.Max.Y : 0);
        double dz = p.Z < b.Min.Z ? b.Min.Z - p.Z : (p.Z > b.Max.Z ? p.Z - b.Max.Z : 0);
        return dx * dx + dy * dy + dz * dz;
    }

    private static double NonZero(double v) => Math.Abs(v) < 1e-300 ? 1e-300 : v;

    private static bool RayBox(Vec3 o, Vec3 inv, in Bounds b, double tMin, double tMax)
    {
        double t1 = (b.Min.X - o.X) * inv.X, t2 = (b.Max.X - o.X) * inv.X;
        double tNear = Math.Min(t1, t2), tFar = Math.Max(t1, t2);
        t1 = (b.Min.Y - o.Y) * inv.Y; t2 = (b.Max.Y - o.Y) * inv.Y;
        tNear = Math.Max(tNear, Math.Min(t1, t2));
        tFar = Math.Min(tFar, Math.Max(t1, t2));
        t1 = (b.Min.Z - o.Z) * inv.Z; t2 = (b.Max.Z - o.Z) * inv.Z;
        tNear = Math.Max(tNear, Math.Min(t1, t2));
        tFar = Math.Min(tFar, Math.Max(t1, t2));
        return tFar >= Math.Max(tNear, tMin) && tNear <= tMax;
    }

    /// <summary>Möller–Trumbore. Returns t (units along <paramref name="d"/>, not necessarily unit length).</summary>
    public static bool RayTriangle(Vec3 o, Vec3 d, Vec3 a, Vec3 b, Vec3 c, out double t)
    {
        t = 0;
        var e1 = b - a;
        var e2 = c - a;
        var p = Vec3.Cross(d, e2);
        double det = Vec3.Dot(e1, p);
        // A near-zero det means the ray runs parallel to the triangle's plane.
        if (Math.Abs(det) < 1e-18) return false;
        double inv = 1.0 / det;

        var s = o - a;
        double u = Vec3.Dot(s, p) * inv;
        if (u < 0 || u > 1) return false;

        var qv = Vec3.Cross(s, e1);
        double v = Vec3.Dot(d, qv) * inv;
        // u ≥ 0, v ≥ 0 and u + v ≤ 1 are the barycentric bounds of the triangle.
        if (v < 0 || u + v > 1) return false;

        t = Vec3.Dot(e2, qv) * inv;
        return true;
    }

    // ─────────────────────────────────────────────────────────────────
    // Closest point — ericson region test (Real-Time Collision Detection §5.1.5)
    // ─────────────────────────────────────────────────────────────────

    public static Vec3 ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
    {
        var ab = b - a; var ac = c - a; var ap = p - a;
        double d1 = Vec3.Dot(ab, ap), d2 = Vec3.Dot(ac, ap);
        // Each early return is a Voronoi region, tested in this order: vertex a, vertex b, edge
        // ab, vertex c, edge ac, edge bc. What remains is the face interior.
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b; double d3 = Vec3.Dot(ab, bp), d4 = Vec3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c; double d5 = Vec3.Dot(ab, cp), d6 = Vec3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
        double den = 1.0 / (va + vb + vc);
        return a + ab * (vb * den) + ac * (vc * den);
    }

    public readonly record struct Hit(double T, int Triangle, Vec3 Point, Vec3 Normal);
}

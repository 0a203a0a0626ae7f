namespace JalneLor.Core.Geometry;

/// <summary>Mesh housekeeping: components, welding, open edges, small repairs, orientation, smoothing.</summary>
public static class MeshTools
{
    /// <summary>Vertex ids merged by position, so meshes whose triangles do not share indices still connect;
    /// a vertex on a joint plane keeps its own id, so pieces touching there stay apart.</summary>
    private static int[] PositionIds(Mesh m, IReadOnlyList<Plane>? joints = null)
    {
        var ids = new int[m.VertexCount];
        var seen = new Dictionary<Vec3, int>();
        for (int i = 0; i < ids.Length; i++)
        {
            if (joints is not null && joints.Any(pl => Math.Abs(pl.Distance(m.Vertices[i])) < Tolerance.Weld)) { ids[i] = i; continue; }
            if (!seen.TryGetValue(m.Vertices[i], out var id)) seen[m.Vertices[i]] = id = i;
            ids[i] = id;
        }
        return ids;
    }

    private static int Find(int[] parent, int x)
    {
        while (parent[x] != x) x = parent[x] = parent[parent[x]];
        return x;
    }

    /// <summary>The connected pieces of a mesh (triangles sharing a vertex), in the order of their first triangle;
    /// across <paramref name="joints"/> (applied cuts) only shared indices connect.</summary>
    public static List<Mesh> SplitComponents(Mesh m, IReadOnlyList<Plane>? joints = null)
    {
        var ids = PositionIds(m, joints);
        var parent = Enumerable.Range(0, m.VertexCount).ToArray();
        for (int t = 0; t < m.TriangleCount; t++)
        {
            int a = Find(parent, ids[m.Indices[3 * t]]);
            for (int k = 1; k < 3; k++)
            {
                int b = Find(parent, ids[m.Indices[3 * t + k]]);
                if (a != b) parent[b] = a;
            }
        }
        var byRoot = new Dictionary<int, (Mesh Mesh, Dictionary<int, int> Map)>();
        var result = new List<Mesh>();
        for (int t = 0; t < m.TriangleCount; t++)
        {
            int root = Find(parent, ids[m.Indices[3 * t]]);
            if (!byRoot.TryGetValue(root, out var part))
            {
                byRoot[root] = part = (new Mesh(), new Dictionary<int, int>());
                result.Add(part.Mesh);
            }
            for (int k = 0; k < 3; k++)
            {
                int v = m.Indices[3 * t + k];
                if (!part.Map.TryGetValue(v, out var nv)) part.Map[v] = nv = part.Mesh.AddVertex(m.Vertices[v]);
                part.Mesh.Indices.Add(nv);
            }
        }
        return result;
    }

    public static Mesh Merge(IEnumerable<Mesh> meshes)
    {
        var r = new Mesh();
        foreach (var m in meshes) r.Append(m);
        return r;
    }

    private static Dictionary<(int, int), int> EdgeUses(Mesh m, int[] ids)
    {
        var uses = new Dictionary<(int, int), int>();
        for (int t = 0; t < m.TriangleCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int a = ids[m.Indices[3 * t + k]], b = ids[m.Indices[3 * t + (k + 1) % 3]];
                if (a == b) continue;
                var key = a < b ? (a, b) : (b, a);
                uses[key] = uses.GetValueOrDefault(key) + 1;
            }
        return uses;
    }

    /// <summary>Edges that only one triangle uses: the border of a hole or a crack.</summary>
    public static int CountOpenEdges(Mesh m) => EdgeUses(m, PositionIds(m)).Values.Count(n => n == 1);

    /// <summary>A copy whose vertices closer than <paramref name="tol"/> are one; triangles that collapse are dropped.</summary>
    public static Mesh Weld(Mesh m, double tol)
    {
        var r = new Mesh();
        var map = new int[m.VertexCount];
        double cell = Math.Max(tol, 1e-300);
        var grid = new Dictionary<(long, long, long), List<int>>();
        for (int i = 0; i < m.VertexCount; i++)
        {
            var p = m.Vertices[i];
            var (cx, cy, cz) = ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));
            int found = -1;
            for (long dx = -1; dx <= 1 && found < 0; dx++)
                for (long dy = -1; dy <= 1 && found < 0; dy++)
                    for (long dz = -1; dz <= 1 && found < 0; dz++)
                        if (grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list))
                            foreach (var j in list)
                                if ((r.Vertices[j] - p).LengthSquared <= tol * tol) { found = j; break; }
            if (found < 0)
            {
                found = r.AddVertex(p);
                if (!grid.TryGetValue((cx, cy, cz), out var own)) grid[(cx, cy, cz)] = own = new List<int>();
                own.Add(found);
            }
            map[i] = found;
        }
        for (int t = 0; t < m.TriangleCount; t++)
        {
            int a = map[m.Indices[3 * t]], b = map[m.Indices[3 * t + 1]], c = map[m.Indices[3 * t + 2]];
            if (a != b && b != c && a != c) r.AddTriangle(a, b, c);
        }
        return r;
    }

    /// <summary>
    /// Removes, in place, triangles whose area is at most <paramref name="minArea"/>. A tiny one (all edges
    /// shorter than ten times the square root of the area limit) is collapsed to a point, which its neighbours
    /// share; a flat one whose corner lies on its long edge leaves that corner on the neighbour's edge, and the
    /// neighbour is split there. Either way the surface stays closed.
    /// </summary>
    public static void RemoveDegenerate(Mesh m, double minArea)
    {
        double small2 = 100 * Math.Max(minArea, 0);
        var parent = Enumerable.Range(0, m.VertexCount).ToArray();
        var removed = new bool[m.VertexCount];
        var flat = new bool[m.TriangleCount];
        bool anyFlat = false, anyTiny = false;
        for (int t = 0; t < m.TriangleCount; t++)
        {
            var (a, b, c) = m.Triangle(t);
            if (Vec3.Cross(b - a, c - a).Length * 0.5 > minArea) continue;
            flat[t] = true;
            if (Math.Max((b - a).LengthSquared, Math.Max((c - b).LengthSquared, (a - c).LengthSquared)) <= small2)
            {
                int r0 = Find(parent, m.Indices[3 * t]);
                for (int k = 1; k < 3; k++) { int r = Find(parent, m.Indices[3 * t + k]); if (r != r0) parent[r] = r0; }
                anyTiny = true;
            }
            else
            {
                for (int k = 0; k < 3; k++) removed[m.Indices[3 * t + k]] = true;
                anyFlat = true;
            }
        }
        if (anyTiny)
        {
            // Each collapsed cluster moves to its centre.
            var size = new int[m.VertexCount];
            for (int v = 0; v < m.VertexCount; v++) size[Find(parent, v)]++;
            var sum = new Dictionary<int, Vec3>();
            for (int v = 0; v < m.VertexCount; v++)
            {
                int r = Find(parent, v);
                if (size[r] > 1) sum[r] = sum.GetValueOrDefault(r) + m.Vertices[v];
            }
            foreach (var (r, p) in sum) m.Vertices[r] = p / size[r];
        }
        var keep = new List<int>(m.Indices.Count);
        for (int t = 0; t < m.TriangleCount; t++)
        {
            int a = Find(parent, m.Indices[3 * t]), b = Find(parent, m.Indices[3 * t + 1]), c = Find(parent, m.Indices[3 * t + 2]);
            if (a == b || b == c || a == c) continue;
            if (flat[t] && !anyTiny) continue;
            if (flat[t])
            {
                var (pa, pb, pc) = (m.Vertices[a], m.Vertices[b], m.Vertices[c]);
                if (Vec3.Cross(pb - pa, pc - pa).Length * 0.5 <= minArea) continue;
            }
            keep.Add(a); keep.Add(b); keep.Add(c);
        }
        m.Indices.Clear();
        m.Indices.AddRange(keep);
        if (anyFlat) RepairTJunctions(m, Tolerance.TJunction, 2, removed);
    }

    /// <summary>
    /// Closes T-junctions in place: an open edge with a border vertex lying on it (within <paramref name="tol"/>)
    /// is split there, so both sides share the vertex. With <paramref name="protectedVertices"/>, only the marked
    /// vertices are looked for on edges. Vertices are never moved.
    /// </summary>
    public static void RepairTJunctions(Mesh m, double tol, int passes = 2, bool[]? protectedVertices = null)
    {
        for (int pass = 0; pass < passes; pass++)
        {
            var ids = PositionIds(m);
            var uses = EdgeUses(m, ids);
            var border = new HashSet<int>();
            foreach (var (e, n) in uses) if (n == 1) { border.Add(e.Item1); border.Add(e.Item2); }
            var grid = new Dictionary<(long, long, long), List<int>>();
            // Cells about as large as the border edges, so an edge looks through a few cells only.
            double sum = 0; int borderEdges = 0;
            foreach (var (e, n) in uses) if (n == 1) { sum += (m.Vertices[e.Item1] - m.Vertices[e.Item2]).Length; borderEdges++; }
            double cell = Math.Max(tol * 4, borderEdges > 0 ? sum / borderEdges : tol * 4);
            (long, long, long) Cell(Vec3 p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));
            foreach (var v in border)
            {
                if (protectedVertices != null && (v >= protectedVertices.Length || !protectedVertices[v])) continue;
                var c = Cell(m.Vertices[v]);
                if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>();
                l.Add(v);
            }
            if (grid.Count == 0) return;
            bool changed = false;
            int count = m.TriangleCount;
            for (int t = 0; t < count; t++)
                for (int k = 0; k < 3; k++)
                {
                    int ia = m.Indices[3 * t + k], ib = m.Indices[3 * t + (k + 1) % 3], ic = m.Indices[3 * t + (k + 2) % 3];
                    int a = ids[ia], b = ids[ib];
                    if (a == b || uses.GetValueOrDefault(a < b ? (a, b) : (b, a)) != 1) continue;
                    var pa = m.Vertices[ia]; var pb = m.Vertices[ib]; var ab = pb - pa;
                    double l2 = ab.LengthSquared;
                    if (l2 <= tol * tol) continue;
                    var box = Bounds.Empty; box.Include(pa); box.Include(pb); box = box.Inflate(tol);
                    var (x0, y0, z0) = Cell(box.Min); var (x1, y1, z1) = Cell(box.Max);
                    var on = new List<(double T, int V)>();
                    for (long x = x0; x <= x1; x++)
                        for (long y = y0; y <= y1; y++)
                            for (long z = z0; z <= z1; z++)
                                if (grid.TryGetValue((x, y, z), out var l))
                                    foreach (var v in l)
                                    {
                                        if (v == a || v == b || ids[v] == a || ids[v] == b) continue;
                                        double s = Vec3.Dot(m.Vertices[v] - pa, ab) / l2;
                                        if (s <= 1e-9 || s >= 1 - 1e-9) continue;
                                        if ((pa + ab * s - m.Vertices[v]).LengthSquared <= tol * tol) on.Add((s, v));
                                    }
                    if (on.Count == 0) continue;
                    on.Sort();
                    // The triangle becomes a fan from its opposite corner over the split edge.
                    var chain = new List<int> { ia };
                    chain.AddRange(on.Select(o => o.V));
                    chain.Add(ib);
                    m.Indices[3 * t] = chain[0]; m.Indices[3 * t + 1] = chain[1]; m.Indices[3 * t + 2] = ic;
                    for (int i = 1; i + 1 < chain.Count; i++) m.AddTriangle(chain[i], chain[i + 1], ic);
                    changed = true;
                    break;
                }
            if (!changed) return;
        }
    }

    /// <summary>
    /// Closes, in place, the small open loops a boolean leaves: slits no wider on average than
    /// <paramref name="maxWidth"/> and no longer than <paramref name="maxLength"/>, filled as a fan.
    /// </summary>
    public static void RepairSmallDefects(Mesh m, double maxWidth = 3e-4, double maxLength = 2.5)
    {
        var ids = PositionIds(m);
        var uses = EdgeUses(m, ids);
        // Border edges reversed: walking them goes round each hole.
        var next = new Dictionary<int, int>();
        for (int t = 0; t < m.TriangleCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int ia = ids[m.Indices[3 * t + k]], ib = ids[m.Indices[3 * t + (k + 1) % 3]];
                if (ia != ib && uses.GetValueOrDefault(ia < ib ? (ia, ib) : (ib, ia)) == 1) next.TryAdd(ib, ia);
            }
        var done = new HashSet<int>();
        foreach (var start in next.Keys.ToList())
        {
            if (done.Contains(start)) continue;
            var loop = new List<int>();
            int at = start;
            while (!done.Contains(at) && next.TryGetValue(at, out var nb))
            {
                done.Add(at);
                loop.Add(at);
                at = nb;
            }
            if (at != start || loop.Count < 3) continue;
            double perimeter = 0;
            var area = Vec3.Zero;
            for (int i = 0; i < loop.Count; i++)
            {
                var p = m.Vertices[loop[i]]; var q = m.Vertices[loop[(i + 1) % loop.Count]];
                perimeter += (q - p).Length;
                area += Vec3.Cross(p, q);
            }
            double a2 = area.Length / 2;
            if (perimeter / 2 > maxLength || a2 > maxWidth * perimeter / 2) continue;
            for (int i = 1; i + 1 < loop.Count; i++) m.AddTriangle(loop[0], loop[i], loop[i + 1]);
        }
    }

    /// <summary>
    /// Makes each shell's winding consistent, then outward for a shell at even depth (not inside another)
    /// and inward for a cavity shell inside one. Works in place and returns the mesh.
    /// </summary>
    public static Mesh OrientShells(Mesh m)
    {
        var ids = PositionIds(m);
        var byEdge = new Dictionary<(int, int), List<int>>();
        for (int t = 0; t < m.TriangleCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int a = ids[m.Indices[3 * t + k]], b = ids[m.Indices[3 * t + (k + 1) % 3]];
                var key = a < b ? (a, b) : (b, a);
                if (!byEdge.TryGetValue(key, out var l)) byEdge[key] = l = new List<int>(2);
                l.Add(t);
            }
        bool Forward(int t, int a, int b)
        {
            for (int k = 0; k < 3; k++)
                if (ids[m.Indices[3 * t + k]] == a && ids[m.Indices[3 * t + (k + 1) % 3]] == b) return true;
            return false;
        }
        void Flip(int t) => (m.Indices[3 * t + 1], m.Indices[3 * t + 2]) = (m.Indices[3 * t + 2], m.Indices[3 * t + 1]);

        var shell = new int[m.TriangleCount];
        Array.Fill(shell, -1);
        var shells = new List<List<int>>();
        for (int seed = 0; seed < m.TriangleCount; seed++)
        {
            if (shell[seed] >= 0) continue;
            var list = new List<int> { seed };
            shell[seed] = shells.Count;
            for (int i = 0; i < list.Count; i++)
            {
                int t = list[i];
                for (int k = 0; k < 3; k++)
                {
                    int a = ids[m.Indices[3 * t + k]], b = ids[m.Indices[3 * t + (k + 1) % 3]];
                    var edge = byEdge[a < b ? (a, b) : (b, a)];
                    if (edge.Count != 2) continue;
                    int o = edge[0] == t ? edge[1] : edge[0];
                    if (shell[o] >= 0) continue;
                    // A neighbour must run the shared edge the other way.
                    if (Forward(o, a, b)) Flip(o);
                    shell[o] = shells.Count;
                    list.Add(o);
                }
            }
            shells.Add(list);
        }

        double Volume(List<int> tris) => tris.Sum(t => { var (a, b, c) = m.Triangle(t); return Vec3.Dot(a, Vec3.Cross(b, c)); }) / 6;
        bool Inside(Vec3 p, List<int> tris)
        {
            var d = new Vec3(0.5773, 0.5774, 0.5772).Normalized();
            int hits = 0;
            foreach (var t in tris)
            {
                var (a, b, c) = m.Triangle(t);
                if (Bvh.RayTriangle(p, d, a, b, c, out var dist) && dist > 0) hits++;
            }
            return hits % 2 == 1;
        }
        for (int s = 0; s < shells.Count; s++)
        {
            var probe = m.Vertices[m.Indices[3 * shells[s][0]]];
            int depth = 0;
            for (int o = 0; o < shells.Count; o++)
                if (o != s && shells[o].Count >= 4 && Inside(probe, shells[o])) depth++;
            bool outward = depth % 2 == 0;
            if (Volume(shells[s]) > 0 != outward) foreach (var t in shells[s]) Flip(t);
        }
        return m;
    }

    /// <summary>Taubin λ|μ smoothing in place: shrink-free Laplacian passes over the vertex neighbourhoods.</summary>
    public static void TaubinSmooth(Mesh m, int iterations)
    {
        var ids = PositionIds(m);
        var nb = new HashSet<int>[m.VertexCount];
        for (int t = 0; t < m.TriangleCount; t++)
            for (int k = 0; k < 3; k++)
            {
                int a = ids[m.Indices[3 * t + k]], b = ids[m.Indices[3 * t + (k + 1) % 3]];
                if (a == b) continue;
                (nb[a] ??= new()).Add(b);
                (nb[b] ??= new()).Add(a);
            }
        void Step(double f)
        {
            var moved = m.Vertices.ToArray();
            for (int v = 0; v < m.VertexCount; v++)
            {
                if (nb[v] is not { Count: > 0 } n) continue;
                var avg = Vec3.Zero;
                foreach (var o in n) avg += m.Vertices[o];
                moved[v] = m.Vertices[v] + (avg / n.Count - m.Vertices[v]) * f;
            }
            for (int v = 0; v < m.VertexCount; v++) m.Vertices[v] = moved[ids[v]];
        }
        for (int i = 0; i < iterations; i++) { Step(0.5); Step(-0.53); }
    }
}
